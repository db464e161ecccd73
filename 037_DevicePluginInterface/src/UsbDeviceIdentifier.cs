namespace DevicePluginInterface
{
	/// <summary>
	/// An identifier that identifies a device that is connected over USB.
	/// </summary>
	public class UsbDeviceIdentifier : DeviceIdentifier
	{
		/// <summary />
		public int VendorId { get; set; }

		/// <summary />
		public int ProductId { get; set; }

		/// <summary />
		public UsbDeviceIdentifier() {}
	}
}
