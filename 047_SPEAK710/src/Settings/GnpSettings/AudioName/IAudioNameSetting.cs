/*
 * Marker interface for the audio name setting, adding no members to IPluginSetting.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }
}
