using System;
using DevicePluginInterface;

namespace DeviceFamilyFactoryPartInterface
{
	/// <summary>
	/// A device family part: Device Connector imports every export of this type and asks each one
	/// for a plugin for the device identifiers it finds.
	/// </summary>
	public interface IDeviceFamilyFactoryPart
	{
		/// <summary />
		Guid Id { get; }

		/// <summary />
		Version Version { get; }

		/// <summary>
		/// Tells whether this family serves the device.
		/// </summary>
		bool CanCreateInstance(DeviceIdentifier deviceId);

		/// <summary>
		/// Creates the plugin for the device, or null when none can be made.
		/// </summary>
		IDevicePlugin CreateInstance(DeviceIdentifier deviceId);
	}
}
