/*
 * Marks the compliance setting as a plug-in setting and adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IPluginSetting
    {
    }
}
