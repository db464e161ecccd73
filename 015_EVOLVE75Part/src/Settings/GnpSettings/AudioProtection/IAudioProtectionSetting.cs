/*
 * Marker interface for the audio protection setting; it adds nothing to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AudioProtection
{
    public interface IAudioProtectionSetting : IPluginSetting
    {
    }
}
