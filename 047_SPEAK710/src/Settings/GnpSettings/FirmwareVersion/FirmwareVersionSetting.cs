/*
 * A read-only setting whose static text is the firmware version read by GnpIdentVersion; it shows
 * "None" until the first Read.
 */
using System;
using GnProtocol;
using DevicePluginInterface.Settings;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.FirmwareVersion
{
    internal class FirmwareVersionSetting : GnpSetting, IFirmwareVersionSetting
    {
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            this.DevicePluginSetting = new Setting(
                Guid.Parse("66375628-B7F9-40F8-9047-087BD3639F3F"), "Speakerphone firmware version",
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
