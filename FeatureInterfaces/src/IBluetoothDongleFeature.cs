namespace BluetoothDongleFeatureInterface
{
	/// <summary>
	/// A Bluetooth dongle: pairing mode, pairing list and the link to its headset.
	/// </summary>
	public interface IBluetoothDongleFeature
	{
		bool SupportsEnterPairingMode { get; }

		bool CanEnterPairingMode { get; }

		void EnterPairingMode();

		bool SupportsClearPairingList { get; }

		bool CanClearPairingList { get; }

		void ClearPairingList();

		bool SupportsAutoPairing { get; }

		bool CanSetAutoPairing { get; }

		bool AutoPairing { get; set; }

		bool SupportsBluetoothConnect { get; }

		bool CanBluetoothConnect { get; }

		void BluetoothConnect();

		bool SupportsBluetoothDisconnect { get; }

		bool CanBluetoothDisconnect { get; }

		void BluetoothDisconnect();

		bool SupportsChildDevices { get; }

		bool IsChildConnected { get; }
	}
}
