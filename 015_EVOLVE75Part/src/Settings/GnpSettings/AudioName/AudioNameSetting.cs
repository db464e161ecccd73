/*
 * Fills a static-text setting with the name GnpIdentAudioName reports; the value is fetched again
 * from the headset on each Read.
 */
using System;
using GnProtocol;
using DevicePluginInterface.Settings;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AudioName
{
    /// <summary>
    /// Read-only; shows the name the headset reports as its Windows audio device.
    /// </summary>
    internal class AudioNameSetting : GnpSetting, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            // Shows "None" until the first Read replaces it.
            this.DevicePluginSetting = new Setting(
                Guid.Parse("EE9993AA-CC8F-4685-B7CA-E7B9ED854F26"), "Windows audio device name (USB)",
                "The headset name used in Windows applications. Make sure your softphone is using this headset name.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var audioName = GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);
            // When the device reports no name, GnpIdentAudioName returns null, and that null is
            // stored as the text.
            SetValue(new StaticTextSettingValue(audioName));

            return this.DevicePluginSetting.Value;
        }
    }
}
