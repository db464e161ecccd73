/*
 * Turns the name read by GnpIdentAudioName into the static text of a read-only plug-in setting.
 * The text is "None" until the first Read, and no Write is defined here.
 */
using System;
using GnProtocol;
using DevicePluginInterface.Settings;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.AudioName
{
    /// <summary>
    /// Read-only; shows the name the speakerphone reports as its Windows audio device.
    /// </summary>
    internal class AudioNameSetting : GnpSetting, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            this.DevicePluginSetting = new Setting(
                Guid.Parse("8733E1F8-96F1-437C-A787-0744A894C4BA"), "Windows audio device name (USB)",
                "The device name used in Windows applications. Make sure your softphone is using this device name.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var audioName = GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);
            // GnpIdentAudioName returns null for a missing or empty name, and that null is passed
            // on as the shown text.
            SetValue(new StaticTextSettingValue(audioName));

            return this.DevicePluginSetting.Value;
        }
    }
}
