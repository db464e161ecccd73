/*
 * Marks the speed dial number setting as a plug-in setting and adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SpeedDialNumber
{
    public interface ISpeedDialNumberSetting : IPluginSetting
    {
    }
}
