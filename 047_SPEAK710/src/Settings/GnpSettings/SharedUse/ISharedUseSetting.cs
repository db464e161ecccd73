/*
 * Marks the shared-use setting as a plug-in setting and adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SharedUse
{
    public interface ISharedUseSetting : IPluginSetting
    {
    }
}
