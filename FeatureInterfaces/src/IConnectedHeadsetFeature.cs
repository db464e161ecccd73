namespace ConnectedHeadsetFeatureInterface
{
	/// <summary>
	/// A base that tells whether its headset is connected.
	/// </summary>
	public interface IConnectedHeadsetFeature
	{
		bool IsHeadsetConnected { get; }
	}
}
