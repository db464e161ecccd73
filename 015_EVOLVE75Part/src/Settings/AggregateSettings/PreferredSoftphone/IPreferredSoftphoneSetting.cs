/*
 * A plug-in setting that also takes the list of available softphones and maps a softphone's name
 * to its Guid.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> spList);
        Guid ConvertNameToGuid(string preferredSoftphoneName);
    }
}
