/*
 * Gives the audio name setting its own type, adding no members.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IPluginSetting
    {
    }
}
