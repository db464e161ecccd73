/*
 * Exposes the headset's audio-protection choice as a two-entry list, translating between the entry
 * text and the index byte that GnpConfigAudioProtection reads and writes. Read takes the index
 * from the device and marks the setting clean. SetValue flags an unwritten change whenever the
 * text differs from the last one read or written. Write sends the index and raises the change
 * event.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AudioProtection
{
    /// <summary>
    /// One of a fixed list, kept on the headset as the chosen entry's index (GnpConfigAudioProtection).
    /// </summary>
    internal class AudioProtectionSetting : GnpSetting, IAudioProtectionSetting
    {
        /// <summary>
        /// Order matters: entry 0 is sent as byte 0 and entry 1 as byte 1.
        /// </summary>
        private static readonly string[] Values = { "Basic protection against sound spikes. No auto volume", "Auto adjust volume for 8 hours average daily exposure" };

        /// <summary>
        /// Baseline for HasUnwrittenValue; it starts at entry 0 to match the initial list value.
        /// </summary>
        private string lastReadOrWrittenValue = Values[0];

        public AudioProtectionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            this.DevicePluginSetting = new Setting(Guid.Parse("99778215-9A35-4E36-B6A2-CF7D6F2D4737"), "Audio protection (SafeTone)",
                "The headset will always use PeakStop to protect you against sound spikes. You can select to also enable SafeTone to let the headset auto adjust the volume level, to limit your daily exposure to audio.",
                true, false, false, true, new ListSettingValue(new List<string>(Values), Values[0]));
        }

        public override IBaseSettingValue Read()
        {
            // An index outside the list throws; the setting is then disabled by the caller.
            lastReadOrWrittenValue = Values[GnpConfigAudioProtection.Read(GnProtocol, GnpDestinationAddress)];

            // Because the field was updated first, SetValue computes no pending change here.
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

            // Text that is not in Values gives IndexOf -1, which the byte cast turns into 255.
            GnpConfigAudioProtection.Write(GnProtocol, GnpDestinationAddress, (byte)Array.IndexOf(Values, setting.Value));
            lastReadOrWrittenValue = setting.Value;
            HasUnwrittenValue = false;

            // Raised only after the device write returns; if the write throws, the change stays
            // unwritten.
            OnSettingValueChanged(this, setting);
        }
    }
}
