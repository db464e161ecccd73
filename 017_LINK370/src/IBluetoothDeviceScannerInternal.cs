using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace LINK370
{
    /// <summary>
    /// Extension to the regular IBluetoothDeviceScanner with some internal access methods.
    /// </summary>
    public interface IBluetoothDeviceScannerInternal
    {
        /// <summary>
        /// Both indexes are passed as byte arrays.
        /// </summary>
        BluetoothDeviceInfo ReadPairingListRecord(byte[] index, byte[] nextIndex);
    }
}
