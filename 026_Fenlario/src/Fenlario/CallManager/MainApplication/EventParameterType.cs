using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.MainApplication
{
    /// <summary>
    /// The business-layer notifications the main window acts on, compared with
    /// NotifyEventArgs.ParameterType. Both are sent by the display controller with a bool.
    /// </summary>
    public static class EventParameterType
    {
        /// <summary>
        /// true shows and activates the window (a call started), false hides it (all idle).
        /// </summary>
        public const DeviceParameterID SystemTray = DeviceParameterID.JCM_RESTORE_FROM_TRAY_DURING_CALL;

        /// <summary>
        /// true restores a minimized window during a call.
        /// </summary>
        public const DeviceParameterID AlwaysOnTop = DeviceParameterID.JCM_SHRINK_AFTER_CALL;
    }
}
