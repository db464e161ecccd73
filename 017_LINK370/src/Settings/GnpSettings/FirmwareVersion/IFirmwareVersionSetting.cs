/*
 * An IPluginSetting with no members of its own, typing the firmware-version setting.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IPluginSetting
    {
    }
}
