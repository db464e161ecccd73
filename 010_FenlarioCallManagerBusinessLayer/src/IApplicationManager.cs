using System;
using Fenlario.CallManager.InfrastructureLayer;

namespace Fenlario.CallManager.BusinessLayer
{
    /// <summary>
    /// Contract for the top-level coordinator; callers work through this interface, so members
    /// added here must be implemented by every manager class.
    /// </summary>
    public interface IApplicationManager
    {
        // Sends event e.g. 'Language changed'
        event EventHandler<NotifyEventArgs> StartupCallManagerNotifyEvent;

        // Get/set language used for UI.
        string LanguageSelected { get; set; }

        // Communicate to fenlario device service
        void ConnectToFenlarioDeviceService();
        
        // Disconnect from the device service
        void DisconnectFromFenlarioDeviceService();

        /// <summary>
        /// Declared separately from DisconnectFromFenlarioDeviceService, so a caller may need to
        /// call both.
        /// </summary>
        void CleanUp();

        // Get current language. 
        string GetCurrentLanguage();

        // Update menu settings e.g. after a language change, changing show option, surface top option
        void UpdateMenuSettings(string fLanguage, bool fShowWindowDuringCall, bool fTopmost);

        /// <summary>
        /// Takes an untyped object, so callers get no compile-time check of the argument's type.
        /// </summary>
        void InitDisplayController(object fEventArgs);

        // Request an update of a specific device.
        bool UpdateDisplayStatusForDevice(int fDeviceHandle);
    }
}
