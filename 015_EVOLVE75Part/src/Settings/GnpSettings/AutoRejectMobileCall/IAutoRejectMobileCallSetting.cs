/*
 * Marker interface for the auto-reject call setting; it adds nothing to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AutoRejectMobileCall
{
    public interface IAutoRejectMobileCallSetting : IPluginSetting
    {
    }
}
