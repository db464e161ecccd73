using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace LINK370.Helpers
{
    internal static class ScannerHelper
    {
        /// <summary>
        /// The connection state of a paired device from the state the dongle reports. A report
        /// without a state (None) keeps the current one.
        /// </summary>
        public static BluetoothConnectionState ConvertGnpDeviceStatusToConnectionState(
            BluetoothConnectionState currentState,
            GnpConnectionState gnpConnectionState,
            byte gnpAddress)
        {
            switch (gnpConnectionState)
            {
                case GnpConnectionState.None:
                    return currentState;
                case GnpConnectionState.Connected:
                    return BluetoothConnectionState.Connected;
                default:
                    return BluetoothConnectionState.Disconnected;
            }
        }
    }
}
