/*
 * Exposes the headset tone preference as a list setting whose choices are the Values array; the
 * device stores only the position of the chosen entry in that array. Read maps the device index to
 * its string and takes that string as the baseline. SetValue flags HasUnwrittenValue when the
 * chosen string differs. Write maps the string back to its index and sends it.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.ToneSetting
{
    /// <summary>
    /// One of a fixed list, kept on the headset as the chosen entry's index (GnpConfigTone).
    /// </summary>
    internal class ToneSetting : GnpSetting, IToneSetting
    {
        /// <summary>
        /// Order matters: positions 0, 1 and 2 are the numbers the device reads and writes, so
        /// reordering changes what is stored.
        /// </summary>
        private static readonly string[] Values = { "Normal", "Bass", "Treble" };

        /// <summary>
        /// Starts at "Normal", so picking "Normal" before any Read counts as no change.
        /// </summary>
        private string lastReadOrWrittenValue = Values[0];

        public ToneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5069;

            this.DevicePluginSetting = new Setting(Guid.Parse("7F0AA969-3EE9-41E9-BD4E-D6ED7E23E75B"), "Tone setting",
                "Select an audio preference for all sounds.",
                true, false, false, true, new ListSettingValue(new List<string>(Values), Values[0]));
        }

        public override IBaseSettingValue Read()
        {
            // An index outside the list throws; the setting is then disabled by the caller.
            lastReadOrWrittenValue = Values[GnpConfigTone.Read(GnProtocol, GnpDestinationAddress)];

            // A fresh list copy is passed each time, so changes to the list never reach the shared
            // static array.
            SetValue(new ListSettingValue(new List<string>(Values), lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (ListSettingValue)this.DevicePluginSetting.Value;

            // A string missing from Values gives IndexOf -1, which the unchecked byte cast turns
            // into 255.
            GnpConfigTone.Write(GnProtocol, GnpDestinationAddress, (byte)Array.IndexOf(Values, setting.Value));
            lastReadOrWrittenValue = setting.Value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
