/*
 * Decides whether a plug-in setting is protected, either from a supplied parameter-id list or from
 * the device's password state.
 */
using System.Collections.Generic;
using EVOLVE75_Part.Helpers;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.SettingsProtection
{
    public interface ISettingsProtectionHelper
    {
        List<int> XpressProtectedParameters { set; }
        bool IsDevicePasswordProtected { get; }
        bool IsSettingProtected(IPluginSetting setting);
        void CheckForPassword();
    }
}
