/*
 * Maps the headset ringer configuration to a boolean setting, following the same read, compare and
 * write cycle as the other boolean device settings, with lastReadOrWrittenValue as the baseline
 * for HasUnwrittenValue. The device holds the flag as a byte, so Read and Write translate between
 * byte and bool.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using LINK370.GnProtocolCommands;
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.RingtoneInHeadset
{
    internal class RingtoneInHeadsetSetting : GnpSetting, IRingtoneInHeadsetSetting
    {
        private bool lastReadOrWrittenValue;

        public RingtoneInHeadsetSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // 5061 appears in SettingsProtectionHelper's password-protected list.
            this.ParameterId = 5061;

            this.DevicePluginSetting = new Setting(Guid.Parse("4057F337-4F46-4FFF-B45A-F276B3AEC4B0"), "Ringtone in headset (Bluetooth)",
                "When enabled, a ringtone will be played by the Fenlario device for incoming calls. Enable this if your softphone does not play a ringtone.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // Only the second byte of the reply is used; any non-zero byte, such as 0x01 or 0x02,
            // reads as enabled.
            lastReadOrWrittenValue = GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, 0)[1] != 0x00;

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue) newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue) this.DevicePluginSetting.Value;
            var value = setting.Value;

            // Writes 1 for enabled and 0 for disabled, so a device byte of 0x02 read earlier is
            // written back as 0x01 on the next Write.
            GnpConfigHsRinger.Write(GnProtocol, GnpDestinationAddress, GnpEhookTarget.Headset, (byte)(value ? 1 : 0));
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
