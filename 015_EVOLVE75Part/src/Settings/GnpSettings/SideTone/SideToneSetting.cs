/*
 * Turns side tone on or off, as a boolean setting stored on the headset through GnpConfigSideTone.
 * Read takes the device value as lastReadOrWrittenValue and displays it. SetValue keeps
 * HasUnwrittenValue true only while the displayed value differs from that baseline. Write sends
 * the displayed value, adopts it as the baseline, clears the flag and raises the change event.
 * Only Read, SetValue and Write are overridden.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SideTone
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigSideTone).
    /// </summary>
    internal class SideToneSetting : GnpSetting, ISideToneSetting
    {
        /// <summary>
        /// Reference value for HasUnwrittenValue; false until the device is first read or written.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public SideToneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            this.DevicePluginSetting = new Setting(Guid.Parse("6C1D7E0A-4B2F-4F6B-9E52-1A7D3C8B5E41"), "Side tone",
                "When enabled, you hear your own voice in the headset during calls.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigSideTone.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: after reading true, setting false flags a pending write, and setting true
            // again clears it.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigSideTone.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
