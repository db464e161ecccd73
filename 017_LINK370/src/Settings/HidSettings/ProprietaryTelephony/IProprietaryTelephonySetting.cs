/*
 * Gives the proprietary telephony setting its own type, adding no members.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IPluginSetting
    {
    }
}
