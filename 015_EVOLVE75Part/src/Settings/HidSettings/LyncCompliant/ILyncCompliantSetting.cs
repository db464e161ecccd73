/*
 * Marker interface with no members beyond IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IPluginSetting
    {
    }
}
