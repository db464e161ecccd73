/*
 * Memberless IPluginSetting that gives the wireless range setting its own type.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.WirelessRange
{
    public interface IWirelessRangeSetting : IPluginSetting
    {
    }
}
