namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// Device values the view models compare with as numbers.
    /// </summary>
    public static class Enumerators
    {
        /// <summary>
        /// The dock state (JCM_CNFG_DOCKED_STATUS); 0xFF is the display's "dock module disabled".
        /// </summary>
        public enum DockedType
        {
            CM_DOCK_UNDOCK = 0,
            CM_DOCK_PRIMARY = 1,
            CM_DOCK_SECONDARY = 2,
            CM_DOCK_NEW = 3,
            CM_DOCK_INCOMPATIBLE = 4,
            CM_DOCK_NOT_SUPPORTED = 0xFF
        }

        /// <summary>
        /// Bits of the plugged status (JCM_CNFG_PLUGGED_STATUS), one per target.
        /// </summary>
        public enum HandleForPrimaryDeviceStatus
        {
            HANDLE_FOR_PRIMARY_DEVICE_STANDARD_TARGET = 1,
            HANDLE_FOR_PRIMARY_DEVICE_HIGH_TARGET = 2,
            HANDLE_FOR_PRIMARY_DEVICE_MID_TARGET = 4
        }
    }
}
