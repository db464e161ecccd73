/*
 * Marker interface for busy light; adds nothing to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.BusyLight
{
    public interface IBusyLightSetting : IPluginSetting
    {
    }
}
