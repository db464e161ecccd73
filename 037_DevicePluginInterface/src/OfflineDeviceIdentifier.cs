using System;
using System.Linq;

namespace DevicePluginInterface
{
	/// <summary>
	/// Identifier that identifies a device plugin instead of an actual device (white-box device plugin). This identifier is only meant to be used 
	/// by Device Connector and contains a relevant set of properties from a device.
	/// <remarks>An offline device identifier can either be manually defined to address a specific set of devices or can be communicated by a
	/// device that supports the ExtendedDeviceConnector protocol - in such case the device is often referred to as a "black-box device" since
	/// it is not Device Connectors responsibility any more to support the device (the device itself provides the solutions).
	/// </remarks>
	/// </summary>
	public class OfflineDeviceIdentifier : DeviceIdentifier
	{
		/// <summary>
		/// Approximated USB vendor Id. When the vendor id is not defined, the this property may be set to Null and placed further down on the plugin
		/// settings.
		/// </summary>
		public int? VendorId { get; set; }

		/// <summary>
		/// Approximated USB product Id. When the vendor id is not defined, the this property may be set to Null and placed further down on the plugin
		/// settings.
		/// </summary>
		public int? ProductId { get; set; }

		/// <summary>
		/// Approximated major type specified in the ExtendedDeviceConnector protocol. When the major type is not defined, the this property may be set 
		/// to Null and placed further down on the plugin settings.
		/// </summary>
		public int? MajorType { get; set; }

		/// <summary>
		/// Sub type specified in the ExtendedDeviceConnector protocol. When the sub type is not defined, the this property may be set Null and placed 
		/// further down on the plugin settings.
		/// </summary>
		public int? SubType { get; set; }

		/// <summary>
		/// An approximated device name. This is only needed in case of VendorId, ProductId, MajorType and SubType are not defined in which this property
		/// can be used instead.
		/// </summary>
		public string ProductName { get; set; }

		/// <summary>
		/// An approximated serial number. This property is not mandatory when a device identifier is to address a specific set of devices.
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// Value indicating whether devices that matches the device identifier supports firmware version. 
		/// </summary>
		public bool SupportsFirmwareVersion { get; set; }

		/// <summary>
		/// The device firmware version initially reported by the device plugin (when <see cref="SupportsFirmwareVersion"/> is true).
		/// </summary>
		public Version FirmwareVersion { get; set; }

		/// <summary />
		public OfflineDeviceIdentifier() {}
	}
}
