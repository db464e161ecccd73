/*
 * Exposes the device's audio name as a read-only text setting; Read fetches the name over the
 * protocol and stores it as the setting value, replacing the placeholder "None" given at
 * construction.
 */
using System;
using GnProtocol;
using DevicePluginInterface.Settings;
using LINK370.GnProtocolCommands;
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.AudioName
{
    internal class AudioNameSetting : GnpSetting, IAudioNameSetting
    {
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // Read-only makes SetProtected and SetEnabled in PluginSetting return without changes;
            // Write is not overridden, so the base no-op applies.
            IsReadOnly = true;

            this.DevicePluginSetting = new Setting(
                Guid.Parse("8733E1F8-96F1-437C-A787-0744A894C4BA"), "Windows audio device name (Bluetooth)",
                "The device name used in Windows applications. Make sure your softphone is using this device name.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var audioName = GnpIdentAudioName.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new StaticTextSettingValue(audioName));

            return this.DevicePluginSetting.Value;
        }
    }
}
