/*
 * Marker interface for the Smart button setting; it adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.ButtonConfiguration
{
    public interface IButtonConfigurationSetting : IPluginSetting
    {
    }
}
