/*
 * Marker interface for the firmware version setting, with no members of its own.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }
}
