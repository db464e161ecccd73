/*
 * Marker interface for side tone; it adds nothing to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SideTone
{
    public interface ISideToneSetting : IPluginSetting
    {
    }
}
