/*
 * Marks the proprietary telephony setting as a plug-in setting with no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IPluginSetting
    {
    }
}
