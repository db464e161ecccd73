using System;

namespace FirmwareUpdateFeatureInterface
{
	/// <summary>
	/// A device whose firmware Device Connector can check for updates and update.
	/// </summary>
	public interface IFirmwareUpdateFeature
	{
		bool SupportsFirmwareUpdateCheckUrl { get; }

		Uri FirmwareUpdateCheckUrl { get; }

		bool CanStartFirmwareUpdate { get; }

		bool IsInFirmwareUpdateMode { get; }
	}
}
