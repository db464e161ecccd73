namespace DockableHeadsetFeatureInterface
{
	/// <summary>
	/// A base whose headset can sit in its dock.
	/// </summary>
	public interface IDockableHeadsetFeature
	{
		bool IsHeadsetDocked { get; }
	}
}
