namespace DevicePluginInterface
{
	/// <summary>
	/// An identifier that identifies a sub-device that is connected over USB via a parent device.
	/// </summary>
	public class ChildDeviceIdentifier : DeviceIdentifier
	{
		/// <summary>
		/// The name of the sub-device.
		/// </summary>
		public string ChildDeviceName { get; set; }

		/// <summary>
		/// The major type of the sub-device.
		/// </summary>
		public int? ChildDeviceMajorType { get; set; }

		/// <summary>
		/// The sub type of the sub-device.
		/// </summary>
		public int? ChildDeviceSubType { get; set; }

		/// <summary>
		/// The serial number of the child device (or Null if the child device does not support a serial number).
		/// </summary>
		public string ChildDeviceSerialNumber { get; set; }

		/// <summary>
		/// The name of the parent device.
		/// </summary>
		public string ParentDeviceName { get; set; }

		/// <summary>
		/// USB device product id for the parent device.
		/// </summary>
		public int ParentDeviceProductId { get; set; }

		/// <summary>
		/// The serial number of the parent device.
		/// </summary>
		public string ParentDeviceSerialNumber { get; set; }

		/// <summary>
		/// The USB device path of the parent device. 
		/// </summary>
		public string ParentDeviceUsbDevicePath { get; set; }
	}
}
