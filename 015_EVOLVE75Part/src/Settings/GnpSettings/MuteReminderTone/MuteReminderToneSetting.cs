/*
 * Turns the periodic mute reminder tone on or off, as a boolean setting kept on the headset
 * through GnpConfigMuteReminderTone. Each Read makes the device state the baseline and displays
 * it. SetValue then marks HasUnwrittenValue only while the shown value and the baseline disagree.
 * Write sends the shown value, makes it the new baseline, clears the flag and notifies listeners
 * through OnSettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.MuteReminderTone
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigMuteReminderTone).
    /// </summary>
    internal class MuteReminderToneSetting : GnpSetting, IMuteReminderToneSetting
    {
        /// <summary>
        /// Value last exchanged with the headset; false before the first Read or Write.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public MuteReminderToneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5051;

            this.DevicePluginSetting = new Setting(Guid.Parse("75C2E4B7-64E6-465B-93DE-6BA05FA860F7"), "Mute reminder tone",
                "When enabled, a reminder tone will be played periodically when the microphone is muted.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigMuteReminderTone.Read(GnProtocol, GnpDestinationAddress);

            // The baseline is updated before SetValue, so the comparison inside it sees equal
            // values and reports no pending change.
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
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            // If this device call throws, the baseline, the flag and the event all stay as they
            // were.
            GnpConfigMuteReminderTone.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
