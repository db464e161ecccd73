/*
 * Gives the softphone integration setting a type of its own, memberless.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.SoftphoneIntegration
{
    public interface ISoftphoneIntegrationSetting : IPluginSetting
    {
    }
}
