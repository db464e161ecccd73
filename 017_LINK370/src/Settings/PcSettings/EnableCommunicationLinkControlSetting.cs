/*
 * Stores a PC-side boolean option in the settings persister rather than on the device. Read loads
 * the text under one key, SetValue compares the new value with the last loaded or saved one to set
 * HasUnwrittenValue, and Write stores and saves the text before notifying listeners;
 * ResetToDefaultValue chains SetValue and Write to persist false.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using LINK370.Settings.PluginSettingFramework;
using SettingsPersister;

namespace LINK370.Settings.PcSettings
{
    internal class EnableCommunicationLinkControlSetting : PcSetting, IEnableCommunicationLinkControlSetting
    {
        private bool lastReadOrWrittenValue;

        public EnableCommunicationLinkControlSetting(ISettingsPersister settingsPersister) 
            : base(settingsPersister)
        {
            // Enables the reset path; PluginSetting's default ResetToDefaultValue does nothing.
            SupportsResetSetting = true;
                this.DevicePluginSetting = new Setting(Guid.Parse("FE23CD72-B85F-4080-9593-71E820993EFC"), 
                    "Manual control of PC audio from Direct Dashboard", 
                    "Add two buttons to Direct Dashboard that enable manual control of audio from the PC. " +
                    "The 'PC audio link' button will allow you to open an audio link between the PC and the headset. " +
                    "The 'PC communication link' button will allow you to open a communication link between the PC and the headset " +
                    "that will not be interrupted when an incoming call from another connected phone is received.",
                    true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // A missing key yields the default "False"; the comparison is exact, so only the text
            // "True" reads as enabled and "true" reads as disabled.
            lastReadOrWrittenValue = this.SettingsPersister.GetValue<string>(new List<string> { "enableCommunicationLinkControl" }, "False") == "True";         

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue) this.DevicePluginSetting.Value;
            var value = setting.Value;
            this.SettingsPersister.SetValue(new List<string> {"enableCommunicationLinkControl"}, value ? "True" : "False");
            this.SettingsPersister.Save();
            lastReadOrWrittenValue = value;
            // Listeners run before HasUnwrittenValue is cleared, so during the event it still
            // holds what SetValue computed.
            OnSettingValueChanged(this, this.DevicePluginSetting.Value);
            HasUnwrittenValue = false;
        }

        public override void ResetToDefaultValue()
        {
            // Setting false then writing always saves, even when false was already stored, because
            // Write does not check HasUnwrittenValue.
            SetValue(new BoolSettingValue(false));
            Write();
        }
    }
}
