/*
 * Distinct, memberless IPluginSetting type for the Lync compliant setting.
 */
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IPluginSetting
    {
    }
}
