/*
 * Reports as read-only text whether the attached USB HID device has one particular product ID,
 * answering "Yes" for that ID and "No" for any other.
 */
using System;
using DevicePluginInterface.Settings;
using LINK370.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace LINK370.Settings.HidSettings.LyncCompliant
{
    internal class LyncCompliantSetting : HidSetting, ILyncCompliantSetting
    {
        public LyncCompliantSetting(IUsbHidDevice usbHidDevice)
            : base(usbHidDevice)
        {
            IsReadOnly = true;

            this.DevicePluginSetting = new Setting(Guid.Parse("378BB411-E807-4D66-BC16-3DD450AEFF30"),
                "Certified for Skype for Business (Bluetooth)", "Shows if your device is certified for Skype for Business.",
                true, false, false, false, new StaticTextSettingValue("No"));
        }

        public override IBaseSettingValue Read()
        {
            // A null UsbHidDevice throws NullReferenceException here; the comparison is an exact
            // match on the numeric product ID.
            var value = UsbHidDevice.ProductId == 0x245E ? "Yes" : "No";

            SetValue(new StaticTextSettingValue(value));

            return this.DevicePluginSetting.Value;
        }
    }
}
