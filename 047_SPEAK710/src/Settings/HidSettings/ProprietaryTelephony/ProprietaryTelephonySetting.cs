/*
 * Reads and writes one HID button feature on a vendor top-level collection as a boolean setting.
 * The collection with main usage page 0xFF00 is picked once, in the constructor. Read and Write
 * each first check that this collection exposes the feature usage, and if it does not, they leave
 * the device alone. SetValue marks the value as unwritten on every call, and Read raises
 * SettingValueChanged just as Write does.
 */
using DevicePluginInterface.Settings;
using System;
using System.Linq;
using SPEAK710.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace SPEAK710.Settings.HidSettings.ProprietaryTelephony
{
    class ProprietaryTelephonySetting : HidSetting, IProprietaryTelephonySetting
    {
        #region Private members
        
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF20; // GN telephony
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF; // GN telephony button

        /// <summary>
        /// The top level collection containing all USB HID usage pages.
        /// </summary>
        private readonly ITopLevelCollection topLevelCollection;

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="ProprietaryTelephonySetting"/> class.
        /// </summary>
        /// <param name="usbHidDevice">Usb HID device.</param>
        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice) : base(usbHidDevice)
        {
            DevicePluginSetting = new Setting(
                new Guid("0A72098D-330F-44B6-BD7D-FFAC4CE03A15"),
                "Proprietary telephony",
                "When proprietary telephony is enabled the device uses GN HID telephony, otherwise it uses standard HID telephony.",
                true,
                false,
                false,
                false,
                new BoolSettingValue(false));

            // Null when usbHidDevice is null or no collection has main usage page 0xFF00. In that
            // case Read returns the default false, and Write leaves the value pending.
            topLevelCollection = usbHidDevice?.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00);
        }

        /// <summary>
        /// Reads value from device.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            // The == true comparison is needed because the null-conditional call yields a nullable
            // bool, which is null when there is no collection.
            if (topLevelCollection?.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, UsageType.None, ReportType.Feature) == true)
            {
                bool value = topLevelCollection.GetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL);
                // base.SetValue bypasses the override below, which would otherwise mark the
                // freshly read value as unwritten.
                base.SetValue(new BoolSettingValue(value));
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }

            return DevicePluginSetting.Value;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        public override void SetValue(IBaseSettingValue value)
        {
            // Every call marks a pending write, even when the new value equals the one on the
            // device.
            HasUnwrittenValue = true;
            base.SetValue(value);
        }

        /// <summary>
        /// Writes the proprietary telephony.
        /// </summary>
        public override void Write()
        {
            bool newProprietaryTelephonyValue = ((BoolSettingValue)DevicePluginSetting.Value).Value;
            // When the usage is missing, nothing is sent, HasUnwrittenValue stays true and no
            // event is raised.
            if (topLevelCollection?.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, UsageType.None, ReportType.Feature) == true)
            {
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, newProprietaryTelephonyValue);
                HasUnwrittenValue = false;
                OnSettingValueChanged(this, DevicePluginSetting.Value);
            }
        }
        #endregion
    }
}
