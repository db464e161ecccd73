using DevicePluginInterface.Settings;
using UsbHidDeviceInterface;

namespace SPEAK710.Settings.PluginSettingFramework
{
    /// <summary>
    /// Base for settings read and written through USB HID feature reports. Subclasses share the
    /// UsbHidDevice given at construction.
    /// </summary>
    public abstract class HidSetting : PluginSetting
    {
        #region Protected Members

        protected IUsbHidDevice UsbHidDevice;

        #endregion

        #region Protected constructores

        /// <summary>
        /// Initializes a new instance of the <see cref="HidSetting"/> class.
        /// </summary>
        /// <param name="usbHidDevice">USB HID device.</param>
        protected HidSetting(IUsbHidDevice usbHidDevice)
        {
            this.UsbHidDevice = usbHidDevice;
        }

        #endregion
    }
}
