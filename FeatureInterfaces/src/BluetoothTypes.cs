using System;

namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
	public delegate void BluetoothDeviceEventHandler(object sender, BluetoothDeviceInfo deviceInfo);

	public delegate void BluetoothDeviceSearchResultEventHandler(object sender, SearchResultInfo searchResult);

	/// <summary>
	/// What a search looks for; the value is sent to the dongle as its search flags byte.
	/// </summary>
	[Flags]
	public enum SearchType
	{
		None = 0,
		Classic = 1,
		LowEnergy = 2
	}

	public enum BluetoothConnectionState
	{
		Disconnected,
		Connected,
		ConnectionActive
	}

	public enum BluetoothConnectionType
	{
		Classic,
		LowEnergy
	}

	public class BluetoothConnectionInfo
	{
		public BluetoothConnectionState ConnectionState { get; set; }

		public BluetoothConnectionType ConnectionType { get; set; }

		public byte GnpAddress { get; set; }
	}

	/// <summary>
	/// The dongle a device was found or paired through.
	/// </summary>
	public class ParentDongleInfo
	{
		public string Name { get; set; }

		public string SerialNumber { get; set; }
	}

	/// <summary>
	/// One record of a dongle's pairing list.
	/// </summary>
	public class BluetoothDeviceInfo : ICloneable
	{
		public BluetoothDeviceInfo()
		{
			ConnectionInfo = new BluetoothConnectionInfo();
		}

		public string BluetoothAddress { get; set; }

		public string BluetoothName { get; set; }

		public string ParentName { get; set; }

		public string ParentSerialNumber { get; set; }

		/// <summary>
		/// The dongle's USB HID device information, as the dongle's plugin describes it.
		/// </summary>
		public object ParentUsbHidDeviceInfo { get; set; }

		public int MajorType { get; set; }

		public int Identifier { get; set; }

		public BluetoothConnectionInfo ConnectionInfo { get; private set; }

		public object Clone()
		{
			var clone = (BluetoothDeviceInfo)MemberwiseClone();
			clone.ConnectionInfo = new BluetoothConnectionInfo { ConnectionState = ConnectionInfo.ConnectionState, ConnectionType = ConnectionInfo.ConnectionType, GnpAddress = ConnectionInfo.GnpAddress };
			return clone;
		}
	}

	/// <summary>
	/// One device found by a search.
	/// </summary>
	public class SearchResultInfo : ICloneable
	{
		public string BluetoothAddress { get; set; }

		public string BluetoothName { get; set; }

		public string ParentName { get; set; }

		public string ParentSerialNumber { get; set; }

		public int Rssi { get; set; }

		public int MajorType { get; set; }

		public int Identifier { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
