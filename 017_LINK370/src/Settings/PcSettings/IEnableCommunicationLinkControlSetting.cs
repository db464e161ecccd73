/*
 * Memberless IPluginSetting giving this PC setting a separate type.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.PcSettings
{
    public interface IEnableCommunicationLinkControlSetting : IPluginSetting
    {
    }
}
