using System;

namespace FirmwareUpdateOtaFeatureInterface
{
	/// <summary>
	/// A device whose firmware is also updated over the air.
	/// </summary>
	public interface IFirmwareUpdateOtaFeature
	{
		bool SupportsFirmwareUpdateOtaCheckUrl { get; }

		Uri FirmwareUpdateOtaCheckUrl { get; }
	}
}
