/*
 * Switches the headset's USB audio on or off, as a boolean setting kept on the device through
 * GnpConfigUsbAudio. Read copies the device state into lastReadOrWrittenValue and displays it.
 * SetValue compares each new value with that copy to set HasUnwrittenValue. Write sends the
 * displayed value, makes it the copy, clears the flag and raises OnSettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.UsbAudio
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigUsbAudio).
    /// </summary>
    internal class UsbAudioSetting : GnpSetting, IUsbAudioSetting
    {
        /// <summary>
        /// Copy of the device state from the last Read or Write; false at first.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public UsbAudioSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            this.DevicePluginSetting = new Setting(Guid.Parse("B5E2A8C3-7D14-4E9A-8F60-2C3B9D1E7A52"), "USB audio",
                "When enabled, the headset plays and records audio over its USB connection, as the Windows audio device shown under Product Information.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigUsbAudio.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: with a stored false, choosing true flags a pending write, and choosing
            // false again clears it.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigUsbAudio.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
