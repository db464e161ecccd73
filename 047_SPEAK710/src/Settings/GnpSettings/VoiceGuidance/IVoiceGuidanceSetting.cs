/*
 * Marks the voice guidance setting as a plug-in setting and adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.VoiceGuidance
{
    public interface IVoiceGuidanceSetting : IPluginSetting
    {
    }
}
