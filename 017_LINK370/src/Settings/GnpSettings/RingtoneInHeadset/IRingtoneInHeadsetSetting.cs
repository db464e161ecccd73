/*
 * Distinct type for the ringtone-in-headset setting; adds nothing to IPluginSetting.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.RingtoneInHeadset
{
    public interface IRingtoneInHeadsetSetting : IPluginSetting
    {
    }
}
