namespace CommunicationLinkFeatureInterface
{
	/// <summary>
	/// A device whose communication link (the line to the phone) Device Connector can open and close.
	/// </summary>
	public interface ICommunicationLinkFeature
	{
		bool ShowCommunicationLinkControl { get; }

		bool CanSetCommunicationLink { get; }

		bool CommunicationLink { get; set; }
	}
}
