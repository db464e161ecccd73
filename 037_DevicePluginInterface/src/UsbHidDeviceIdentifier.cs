using System;

namespace DevicePluginInterface
{
	/// <summary>
	/// An identifier that identifies a USB HID device that is connected over USB.
	/// </summary>
	public class UsbHidDeviceIdentifier : UsbDeviceIdentifier
	{
		/// <summary>
		/// The product name of the USB device is it is specified in the USB protocol. (This is not the same as a device plugin name since a single
		/// device plugin can support multiple products).
		/// </summary>
		public string ProductName { get; set; }

		/// <summary>
		/// The device firmware version (or Null if the connected device doesn't support firmware version).
		/// </summary>
		public Version FirmwareVersion { get; set; }

		/// <summary>
		/// The serial number (or Null if the connected device doesn't support serial number).
		/// </summary>
		public string SerialNumber { get; set; }

		/// <summary>
		/// The USB device path. Every device has their unique USB device path which can be derived and is used by Device Connector.
		/// </summary>
		public string DevicePath { get; set; }

		/// <summary />
		public UsbHidDeviceIdentifier() {}
	}
}
