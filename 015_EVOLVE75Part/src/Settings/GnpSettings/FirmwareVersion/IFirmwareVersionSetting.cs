/*
 * Marker interface for firmware version; IPluginSetting supplies every member.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }
}
