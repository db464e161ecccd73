using DevicePluginInterface.Settings;
using System;
using EVOLVE75_Part.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.Settings.HidSettings.LyncCompliant
{
    /// <summary>
    /// Read-only setting derived from the USB product ID alone; nothing is sent to the device.
    /// </summary>
    class LyncCompliantSetting : HidSetting, ILyncCompliantSetting
    {
        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="LyncCompliantSetting"/> class.
        /// </summary>
        /// <param name="usbHidDevice">Usb HID device.</param>
        public LyncCompliantSetting(IUsbHidDevice usbHidDevice)
            : base(usbHidDevice)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(
                    new Guid("3FCC110A-A2A4-4167-8113-A2BCDB344A54"),
                    "Certified for Skype for Business (USB)",
                    "Shows if your device is certified for Skype for Business.",
                    true,
                    false,
                    false,
                    false,
                    new StaticTextSettingValue("No"));
        }

        /// <summary>
        /// Gets lync complient setting by looking at the Usb product Id.
        /// </summary>
        /// <returns></returns>
        public override IBaseSettingValue Read()
        {
            string lyncCompliantText = "No";
            // Any other product ID reports "No".
            // The certified model is taken as 0x2466, after the LINK 370 pair 0x245D/0x245E: the first
            // commit names no certified EVOLVE 75 product id.
            if (UsbHidDevice.ProductId == 0x2466)
            {
                lyncCompliantText = "Yes";
            }

            // This rebuilds the Setting without raising SettingValueChanged.
            SetValue(new StaticTextSettingValue(lyncCompliantText));
            return DevicePluginSetting.Value;
        }
        #endregion
    }
}
