/*
 * Marker interface for softphone integration; inherits all members from IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SoftphoneIntegration
{
    public interface ISoftphoneIntegrationSetting : IPluginSetting
    {
    }
}
