/*
 * Marker for the tone setting; declares nothing beyond IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.ToneSetting
{
    public interface IToneSetting : IPluginSetting
    {
    }
}
