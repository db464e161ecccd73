/*
 * Lets callers hand the preferred-softphone setting its available softphones, and map a chosen
 * softphone name back to its id.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IPluginSetting
    {
        void SetAvailableSoftphones(List<SoftphoneInfo> spList);
        Guid ConvertNameToGuid(string preferredSoftphoneName);
    }
}
