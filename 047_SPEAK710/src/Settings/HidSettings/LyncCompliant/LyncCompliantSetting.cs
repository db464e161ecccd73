using DevicePluginInterface.Settings;
using System;
using SPEAK710.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK710.Settings.HidSettings.LyncCompliant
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
            if (UsbHidDevice.ProductId == 0x2476) // Coresponds to LyncCompliantProductId = 9334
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
