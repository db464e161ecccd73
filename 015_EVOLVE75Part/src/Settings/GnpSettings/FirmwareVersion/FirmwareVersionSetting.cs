/*
 * Shows the headset firmware version as read-only text. The constructor starts the display at
 * "None". Read queries GnpIdentVersion and replaces that text with the version's ToString(3)
 * result. The class overrides only Read, and Read leaves HasUnwrittenValue alone, so everything
 * else comes from GnpSetting.
 */
using System;
using GnProtocol;
using DevicePluginInterface.Settings;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.FirmwareVersion
{
    internal class FirmwareVersionSetting : GnpSetting, IFirmwareVersionSetting
    {
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            this.DevicePluginSetting = new Setting(
                Guid.Parse("CF595847-7C42-4A80-9479-68F17521050E"), "Firmware version",
                "The current firmware version in this device.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public override IBaseSettingValue Read()
        {
            var version = GnpIdentVersion.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new StaticTextSettingValue(version.ToString(3)));

            return this.DevicePluginSetting.Value;
        }
    }
}
