/*
 * Declares a dongle's operations by Bluetooth address, each action paired with a Supports property
 * and a Can property, and exposes device search through a separate scanner feature.
 */
namespace BluetoothLowEnergyDongleFeatureInterface
{
	/// <summary>
	/// A dongle that pairs, connects and forgets devices by Bluetooth address, and searches for them.
	/// </summary>
	public interface IBluetoothLowEnergyDongleFeature
	{
		bool SupportsPairAddress { get; }

		bool CanPairAddress { get; }

		void PairAddress(string targetBluetoothAddress, bool blePairing);

		bool SupportsDeletePairingListRecord { get; }

		bool CanDeletePairingListRecord { get; }

		void DeletePairingListRecord(string bluetoothAddress);

		bool SupportsConnectAddress { get; }

		bool CanConnectAddress { get; }

		void ConnectAddress(string bluetoothAddress, bool bleConnection);

		bool SupportsDisconnectAddress { get; }

		bool CanDisconnectAddress { get; }

		/// <summary>
		/// Unlike pairing and connecting, disconnecting also takes a GNP address, a byte like the
		/// one BluetoothConnectionInfo.GnpAddress holds.
		/// </summary>
		void DisconnectAddress(string bluetoothAddress, bool bleConnection, byte gnpAddress);

		bool SupportsBluetoothDeviceScanner { get; }

		IBluetoothDeviceScannerFeature BluetoothDeviceScanner { get; }
	}
}
