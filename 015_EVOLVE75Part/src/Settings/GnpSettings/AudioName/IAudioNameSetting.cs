/*
 * Marker interface for the audio name setting; it adds nothing to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }
}
