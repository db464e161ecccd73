namespace AudioLinkFeatureInterface
{
	/// <summary>
	/// A device whose audio link Device Connector can open and close.
	/// </summary>
	public interface IAudioLinkFeature
	{
		bool ShowAudioLinkControl { get; }

		bool CanSetAudioLink { get; }

		bool AudioLink { get; set; }
	}
}
