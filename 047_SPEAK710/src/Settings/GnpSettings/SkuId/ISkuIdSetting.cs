/*
 * Marks the SKU id setting as a plug-in setting and adds no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SkuId
{
    public interface ISkuIdSetting : IPluginSetting
    {
    }
}
