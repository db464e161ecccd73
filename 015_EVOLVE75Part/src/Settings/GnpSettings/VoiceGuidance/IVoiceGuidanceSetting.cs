/*
 * Marker for voice guidance; every member comes from IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.VoiceGuidance
{
    public interface IVoiceGuidanceSetting : IPluginSetting
    {
    }
}
