/*
 * Maps a device on/off parameter to a boolean setting: Read fetches the flag over the protocol,
 * SetValue records whether the new value differs from the device's last known state, and Write
 * sends the value and raises SettingValueChanged. The lastReadOrWrittenValue field is the shared
 * reference point that decides HasUnwrittenValue.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using LINK370.GnProtocolCommands;
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.PcAudio
{
    internal class PcAudioSetting : GnpSetting, IPcAudioSetting
    {
        /// <summary>
        /// Last value confirmed by a device read or write; starts false, matching the default
        /// setting value.
        /// </summary>
        private bool lastReadOrWrittenValue;
        public PcAudioSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // 4006 is one of the ids SettingsProtectionHelper treats as password protected.
            ParameterId = 4006;

            this.DevicePluginSetting = new Setting(
                Guid.Parse("8F5708E3-4B37-4B5B-9410-A1948BE82442"), "PC audio",
                "When enabled, the Fenlario Link 370 automatically creates an audio link to your Fenlario device when audio is played on the PC. " +
                "There will be a short delay before the audio starts playing in the Fenlario device.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpDeviceAutoAudioDetection.Read(this.GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // The cast throws InvalidCastException for any non-boolean value; e.g. with
            // lastReadOrWrittenValue false, setting true marks the value unwritten and setting
            // false clears the mark.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue) newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue) this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpDeviceAutoAudioDetection.Write(this.GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
