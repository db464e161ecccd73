/*
 * Shows whether the headset plays a ringtone for softphone calls, as a boolean setting backed by
 * GnpConfigHsRinger for the GNP_PHONE_TARGET_SOFT target. Read turns the reply into a bool, stores
 * it as the baseline and displays it. SetValue flags HasUnwrittenValue whenever the displayed
 * value differs from that baseline. Write sends the displayed value as a byte, adopts it as the
 * baseline and raises the change event.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    /// <summary>
    /// The headset ringer for softphone calls: the ringer of the softphone phone target (GnpConfigHsRinger).
    /// </summary>
    internal class EnableRingtoneInSoftphoneSetting : GnpSetting, IEnableRingtoneInSoftphoneSetting
    {
        /// <summary>
        /// Last value read from or written to the ringer; every SetValue compares against it.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public EnableRingtoneInSoftphoneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5061;

            this.DevicePluginSetting = new Setting(Guid.Parse("263CE130-6DF6-4A66-9111-297D1E301661"), "Ringtone in headset",
                "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // Only byte 1 of the reply counts, and any nonzero value there means on: 0x02 gives
            // true and 0x00 gives false.
            lastReadOrWrittenValue = GnpConfigHsRinger.Read(GnProtocol, GnpDestinationAddress, GnpEhookTarget.GNP_PHONE_TARGET_SOFT)[1] != 0x00;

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

            // The flag goes out as byte 1 for on and 0 for off.
            GnpConfigHsRinger.Write(GnProtocol, GnpDestinationAddress, GnpEhookTarget.GNP_PHONE_TARGET_SOFT, (byte)(value ? 1 : 0));
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
