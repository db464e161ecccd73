/*
 * Exposes the headset's button-sounds on/off flag as a boolean plugin setting, read and written
 * through GnpConfigButtonSounds. lastReadOrWrittenValue holds the value last read from or sent to
 * the device. SetValue compares each new value with it, so HasUnwrittenValue is true only while
 * the shown value differs. Read refreshes that baseline from the headset; Write pushes the shown
 * value, moves the baseline, clears the flag and raises the change event.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.ButtonSounds
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigButtonSounds).
    /// </summary>
    internal class ButtonSoundsSetting : GnpSetting, IButtonSoundsSetting
    {
        /// <summary>
        /// Dirty-tracking baseline; false until the first Read or Write.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public ButtonSoundsSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5086;

            this.DevicePluginSetting = new Setting(Guid.Parse("35AB47CE-1D9E-4006-B404-BB0925FC2225"), "Button sounds",
                "When enabled, sounds will be played for headset actions and status.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigButtonSounds.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: with a baseline of false, a new value of true sets the flag and false again
            // clears it; a value that is not a BoolSettingValue throws InvalidCastException.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigButtonSounds.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
