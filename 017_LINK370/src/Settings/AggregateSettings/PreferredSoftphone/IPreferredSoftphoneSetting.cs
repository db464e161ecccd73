/*
 * Preferred-softphone setting that is given the list of available softphones and maps a softphone
 * name to its Guid.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> spList);
        Guid ConvertNameToGuid(string preferredSoftphoneName);
    }
}
