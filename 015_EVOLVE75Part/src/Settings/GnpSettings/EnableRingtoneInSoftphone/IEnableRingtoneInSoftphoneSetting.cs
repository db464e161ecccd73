/*
 * Distinct type for the softphone ringtone setting, with no added members.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    public interface IEnableRingtoneInSoftphoneSetting : IPluginSetting
    {
    }
}
