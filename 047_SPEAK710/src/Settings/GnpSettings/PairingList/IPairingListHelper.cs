using System.Collections.ObjectModel;

namespace SPEAK710.Settings.GnpSettings.PairingList
{
    /// <summary>
    /// Receives a copy of the Bluetooth device that was paired or deleted.
    /// </summary>
    public delegate void BluetoothDeviceEventHandler(object sender, BluetoothDeviceInfo bluetoothDevice);

    public interface IPairingListHelper
    {
        event BluetoothDeviceEventHandler DevicePaired;
        event BluetoothDeviceEventHandler DeviceDeleted;

        ReadOnlyCollection<BluetoothDeviceInfo> PairingList { get; }
        void ReadPairingList();
        void DeletePairingListRecord(string bluetoothAddress);
    }
}
