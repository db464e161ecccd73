/*
 * Base for settings backed by a USB HID device, keeping the device for subclasses to query; the
 * constructor accepts null without checking.
 */
using UsbHidDeviceInterface;

namespace LINK370.Settings.PluginSettingFramework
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
