/*
 * Marks the softphone integration setting as a plug-in setting with no members of its own.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SoftphoneIntegration
{
    public interface ISoftphoneIntegrationSetting : IPluginSetting
    {
    }
}
