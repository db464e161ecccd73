/*
 * Marks the PC audio setting as a distinct IPluginSetting; no added members.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.PcAudio
{
    public interface IPcAudioSetting : IPluginSetting
    {
    }
}
