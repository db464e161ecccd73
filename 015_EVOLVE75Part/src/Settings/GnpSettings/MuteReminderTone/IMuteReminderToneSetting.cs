/*
 * Marker for the mute reminder tone setting; adds no members.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.MuteReminderTone
{
    public interface IMuteReminderToneSetting : IPluginSetting
    {
    }
}
