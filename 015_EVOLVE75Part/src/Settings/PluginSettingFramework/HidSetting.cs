/*
 * Base for settings reached over a USB HID device, kept for subclasses to use.
 */
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.Settings.PluginSettingFramework
{
    public abstract class HidSetting : PluginSetting
    {
        protected IUsbHidDevice UsbHidDevice;

        protected HidSetting(IUsbHidDevice usbHidDevice)
        {
            UsbHidDevice = usbHidDevice;
        }
    }
}
