/*
 * Marker interface for the part number setting; no extra members.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SkuId
{
    public interface ISkuIdSetting : IPluginSetting
    {
    }
}
