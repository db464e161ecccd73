/*
 * Switches the device between proprietary and standard HID telephony by reading and setting a HID
 * button feature, not through the GNP protocol. The constructor picks the first top-level
 * collection on usage page 0xFF00, once. Read and Write each check that this collection exists and
 * offers the telephony usage, and leave the device alone otherwise. Unlike the GNP settings, Read
 * raises the change event after refreshing the value.
 */
using System;
using System.Linq;
using DevicePluginInterface.Settings;
using EVOLVE75_Part.Settings.PluginSettingFramework;
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.Settings.HidSettings.ProprietaryTelephony
{
    internal class ProprietaryTelephonySetting : HidSetting, IProprietaryTelephonySetting
    {
        private const int USAGE_PAGE_GN_TELEPHONY = 0xFF10;
        private const int USAGE_GN_TELEPHONY_CONTROL = 0xFFFF;

        private bool lastReadOrWrittenValue;
        /// <summary>
        /// Null when no device was given or no collection has main usage page 0xFF00; every Read
        /// and Write then skips the device.
        /// </summary>
        private ITopLevelCollection topLevelCollection;

        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice) 
            : base(usbHidDevice)
        {
            this.DevicePluginSetting = new Setting(Guid.Parse("0A72098D-330F-44B6-BD7D-FFAC4CE03A15"), "Proprietary telephony",
                "When proprietary telephony is enabled the device uses GN HID telephony, otherwise it uses standard HID telephony.",
                true, false, false, false, new BoolSettingValue(false));

            topLevelCollection = usbHidDevice != null 
                ? usbHidDevice.TopLevelCollections.FirstOrDefault(x => x.MainUsagePage == 0xFF00) 
                : null;
        }

        public override IBaseSettingValue Read()
        {
            // Support is checked on every call, not cached, so it follows the collection's current
            // HasUsage answer.
            if (topLevelCollection != null && topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL))
            {
                lastReadOrWrittenValue = topLevelCollection.GetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL);
                SetValue(new BoolSettingValue(lastReadOrWrittenValue));
                HasUnwrittenValue = false;

                OnSettingValueChanged(this, this.DevicePluginSetting.Value);
            }

            // Without support, the value shown is whatever was last set, which starts as false.
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            // When the usage is missing, nothing is sent, so the baseline and HasUnwrittenValue
            // keep their earlier state and no event fires.
            if (topLevelCollection != null && topLevelCollection.HasUsage(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL))
            {
                topLevelCollection.SetHidButtonFeature(USAGE_PAGE_GN_TELEPHONY, USAGE_GN_TELEPHONY_CONTROL, value);

                lastReadOrWrittenValue = value;
                HasUnwrittenValue = false;

                OnSettingValueChanged(this, this.DevicePluginSetting.Value);
            }
        }
    }
}
