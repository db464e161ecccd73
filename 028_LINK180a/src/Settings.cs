/*
 * Exposes a device's settings as two groups, a read-only product information group and an editable
 * preferred-softphone list. The constructor reads device parameters once and fills a cache of
 * Setting objects keyed by Guid. UpdateSettingsFromDevice, SetSetting and the AvailableSoftphones
 * setter replace entries in that cache, and each then calls UpdateSettingsGroups so that
 * SettingsGroups reflects the latest entries. SetSetting only marks edits as pending;
 * ApplySettings writes the selected softphone to the device as both a Guid string and a numeric
 * id, and updates pluginDevice.SoftphoneInFocus. The softphone list always starts with a built-in
 * standard entry, which is also the fallback selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Collections.ObjectModel;

namespace LINK180a
{
    /// <summary>
    /// Holds no lock of its own; only the AvailableSoftphones setter takes
    /// pluginDevice.deviceAccessLock around its device access.
    /// </summary>
    internal class Settings : SettingsBase
    {
         // Strings
        private const string standardSoftphoneName = "Standard softphone";

        // Settings names
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        // Device parameters
        private const int VersionReleaseIdParameter = 4;
        /// <summary>
        /// Read once in the constructor as a length-prefixed byte array: the first byte is a count
        /// and the following bytes are the ids.
        /// </summary>
        private const int SupportedSoftphoneIdsParameter = 5059;
        /// <summary>
        /// Holds the numeric softphone id produced by ConvertSoftphoneGuidToPreferredSoftphoneId;
        /// written by ApplySettings and the AvailableSoftphones setter.
        /// </summary>
        private const int PreferredSoftphoneParameter = 5057;
        /// <summary>
        /// Holds the preferred softphone as a Guid string, read back and parsed with new Guid on
        /// each refresh.
        /// </summary>
        private const int TargetSoftphoneGuidParameter = 10005;
        /// <summary>
        /// Passed as the instance argument to every parameter read and write in this class.
        /// </summary>
        private const int DefaultInstance = -1;
        private const int FirmwareVersionDigits = 3;
        /// <summary>
        /// Numeric id for the standard softphone and for unknown Guids; still subject to the
        /// supported-id check in ConvertSoftphoneGuidToPreferredSoftphoneId.
        /// </summary>
        private const int PreferredSoftphoneNone = 255;

        // Guids
        private readonly Guid standardSoftphoneGuid = new Guid("1B623F9B-1318-468E-A0A8-63DA7BA0B29E");

        /// <summary>
        /// Fixed ids for the groups and settings; the four setting ids are the keys of
        /// deviceSettings.
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("003AFFD2-E3EB-4DBB-A268-9A309C591B60");
        private readonly Guid audioNameGuid = new Guid("B9568525-BCF6-426D-B72C-EA4DE04827F3");
        private readonly Guid fwVersionGuid = new Guid("859C7FE9-A4C7-435E-A02B-57C4045A86BA");
        private readonly Guid lyncCompliantGuid = new Guid("853A4B94-AAD9-426E-8B39-F74D5EDEAC77");

        private readonly Guid softphoneGroupGuid = new Guid("52A90A2F-BDDD-4DED-BFC8-EC209C49BD84");
        private readonly Guid preferredSoftphoneGuid = new Guid("29FB7485-A816-43D6-A7A5-499EC82A68F7");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Setting objects are replaced here, never modified, and UpdateSettingsGroups requires all
        /// four keys, which the constructor stores before its first call.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Empty if the device read failed, in which case every conversion yields 7.
        /// </summary>
        private readonly List<int> supportedSoftphoneIds;
        /// <summary>
        /// Set by SetSetting; cleared by UpdateSettingsFromDevice and by a successful
        /// ApplySettings.
        /// </summary>
        private bool hasUnsavedChanges;
        /// <summary>
        /// Index 0 is always the standard softphone entry, which the name lookups use as their
        /// fallback.
        /// </summary>
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;

        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        /// <summary>
        /// Starts false so the list setting is disabled until UpdateSettingsFromDevice reads the
        /// target softphone parameter; the AvailableSoftphones setter reuses the current value.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled = false;

        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            // Kept as the displayed text if the parameter read below throws.
            String fwVersionText = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            supportedSoftphoneIds = new List<int>();

            availableSoftphoneInfos = new List<SoftphoneInfo>()
            {
                new SoftphoneInfo
                    {
                        Id = standardSoftphoneGuid,
                        Name = standardSoftphoneName,
                    }
            };

            // Failures are logged and swallowed so the settings are still built; a failure in the
            // byte-array read keeps the text already read.
            try
            {
                fwVersionText = device.GetStringParameter(VersionReleaseIdParameter, DefaultInstance);

                var supportedSoftphoneIdsResult = device.GetByteArrayParameter(SupportedSoftphoneIdsParameter, DefaultInstance);
                if (supportedSoftphoneIdsResult != null && supportedSoftphoneIdsResult.Length > 0)
                {
                    // Example: bytes {2, 5, 7} add ids 5 and 7. If the count exceeds the remaining
                    // bytes, the index exception is caught below and the ids added so far are
                    // kept.
                    var nbrBytes = (int) supportedSoftphoneIdsResult[0];
                    for (var i = 0; i < nbrBytes; i++)
                    {
                        // Each id is widened from a byte, so ids range from 0 to 255.
                        supportedSoftphoneIds.Add(supportedSoftphoneIdsResult[1 + i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK180a_Part: Settings constructor exception: " + ex);
            }

            // Shows the text read from VersionReleaseIdParameter. The three product entries are
            // enabled, not protected, not invokable and not included in the configuration file.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false,
                    false, new StaticTextSettingValue(fwVersionText));
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false,
                    false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(FirmwareVersionDigits))));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false,
                    false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            
            // At construction only the standard entry exists, so the list holds one name, which is
            // also selected.
            var availableSoftphonesNamesList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // The only entry included in the configuration file, and disabled until a device
            // refresh.
            deviceSettings[preferredSoftphoneGuid] = new Setting(
                    preferredSoftphoneGuid, preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled,
                    false, false, true,
                    new ListSettingValue(new List<string>(availableSoftphonesNamesList), availableSoftphonesNamesList[0]));

            UpdateSettingsGroups();
        }


        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new collection on each access, softphone group first, from the groups built by
        /// the last UpdateSettingsGroups call.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                var settingsGroups = new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup>
                    {
                        softphoneGroup,
                        productInfoGroup
                    });
                return settingsGroups;
            }
        }

        /// <summary>
        /// Discards pending edits by clearing the flag, reloads the stored Guid, rebuilds the list
        /// setting with that softphone selected, and pushes the Guid to SoftphoneInFocus. A device
        /// read failure is logged and rethrown, which skips the group refresh.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK180a_Part: UpdateSettingsFromDevice");
            hasUnsavedChanges = false;

            try
            {
                var preferredSoftphone = device.GetStringParameter(TargetSoftphoneGuidParameter, DefaultInstance);
                // A malformed string is logged and leaves Guid.Empty, which shows the standard
                // softphone's name below.
                var spGuid = Guid.Empty;
                try
                {
                    spGuid = new Guid(preferredSoftphone);
                }
                catch (Exception e)
                {
                    Logger.Write("LINK180a_Part: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                }
                // Enabled even when the Guid string was malformed, since only a failed device read
                // skips this line.
                preferredSoftphoneSettingEnabled = true;

                var availableSoftphonesNamesList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                // Example: a stored Guid not in the list gives null here, so the name at index 0,
                // the standard softphone, is selected.
                var  softphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                var softphoneName = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;

                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                                               preferredSoftphoneSettingName,
                                               preferredSoftphoneSettingHelp,
                                               preferredSoftphoneSettingEnabled, false, false, true,
                                               new ListSettingValue(availableSoftphonesNamesList, softphoneName));
                // Notifies only on a real change; a malformed string pushes Guid.Empty, not the
                // standard softphone Guid.
                if (pluginDevice.SoftphoneInFocus != spGuid)
                {
                    pluginDevice.SoftphoneInFocus = spGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }

            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("LINK180a_Part: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }

            UpdateSettingsGroups();
        }

        public override bool HasUnsavedChanges()
        {
            return hasUnsavedChanges;
        }

        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Does nothing without pending edits. Maps the selected name back to a Guid, writes the
        /// numeric id and then the Guid string, and only then clears the flag, so a failing write
        /// rethrows and leaves the edits pending.
        /// </summary>
        public override void ApplySettings()
        {
            if (!hasUnsavedChanges)
                return;

            Guid spGuid;
            try
            {
                var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                // Matches by display name: with duplicate names the first entry wins, and an
                // unknown name falls back to the standard softphone Guid.
                var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                device.SetParameter(PreferredSoftphoneParameter, ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid), DefaultInstance);
                device.SetParameter(TargetSoftphoneGuidParameter, spGuid.ToString(), DefaultInstance);
                hasUnsavedChanges = false;

                pluginDevice.SoftphoneInFocus = spGuid;
                // Unlike UpdateSettingsFromDevice, this notifies even when the value did not
                // change.
                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("LINK180a_Part: ApplySettings exception: {0}", ex));
                throw;
            }

        }

        /// <summary>
        /// Replaces the entry with a copy that keeps every property except the value. The flag is
        /// set before the lookup, so an unknown id throws KeyNotFoundException with the flag
        /// already true.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            hasUnsavedChanges = true;

            var currentSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(currentSetting.Id, currentSetting.Name, currentSetting.HelpText, currentSetting.Enabled,
                    currentSetting.IsProtected, currentSetting.CanInvoke,
                    currentSetting.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Rebuilds the list from value with the standard entry first, then reconciles the device's
        /// stored choice with it. If the stored Guid is not listed, a replacement is chosen and
        /// written back. Returns without changes when pluginDevice.device is null, and logs device
        /// failures without rethrowing.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                // Serializes with other holders of pluginDevice.deviceAccessLock while the list is
                // rebuilt and the device parameters are read and written.
                lock (pluginDevice.deviceAccessLock)
                {
                    var softphoneInfos = value;
                    availableSoftphoneInfos.Clear();
                    availableSoftphoneInfos.Add(
                        new SoftphoneInfo
                            {
                                Id = standardSoftphoneGuid,
                                Name = standardSoftphoneName,
                            }
                        );
                    foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                    {
                        availableSoftphoneInfos.Add(softphoneInfo);
                    }

                    try
                    {
                        var preferredSoftphone = device.GetStringParameter(TargetSoftphoneGuidParameter, DefaultInstance);
                        // Kept so the numeric id is rewritten only when the new mapping differs.
                        var oldPreferredSoftphoneId = device.GetIntegerParameter(PreferredSoftphoneParameter, DefaultInstance);

                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(preferredSoftphone);
                        }
                        catch (Exception e)
                        {
                            Logger.Write("LINK180a_Part: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                        }

                        // Guid.Empty from a malformed string takes the fallback branch unless an
                        // entry has an empty Id.
                        bool storedPreferredSoftphoneAvailable = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                        if (!storedPreferredSoftphoneAvailable)
                        {
                            var lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                            // When IsLyncCompliant is set, the first entry flagged IsLyncSoftphone
                            // is chosen, and otherwise the standard softphone.
                            if (device.IsLyncCompliant)
                            {
                                if (lyncSoftphone != null)
                                    spGuid = lyncSoftphone.Id;
                                else
                                    spGuid = standardSoftphoneGuid;
                            }
                            else
                            {
                                // Otherwise the order is: the first IsSdkSoftphone entry; the
                                // IsLyncSoftphone entry if exactly one softphone was supplied; the
                                // first supplied unflagged entry; the flagged entry; the standard
                                // softphone.
                                var sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                                if (sdkSoftphone != null)
                                    spGuid = sdkSoftphone.Id;
                                else if (lyncSoftphone != null && softphoneInfos.Count == 1)
                                    spGuid = lyncSoftphone.Id;
                                else if (softphoneInfos.Count > 0)
                                {
                                    spGuid = Guid.Empty;
                                    foreach (SoftphoneInfo nonLyncSoftphone in softphoneInfos)
                                    {
                                        if (!nonLyncSoftphone.IsLyncSoftphone)
                                        {
                                            spGuid = nonLyncSoftphone.Id;
                                            break;
                                        }
                                    }

                                    // Reached when every supplied entry is flagged
                                    // IsLyncSoftphone, or when the first unflagged one has an
                                    // empty Id.
                                    if (spGuid.Equals(Guid.Empty))
                                    {
                                        if (lyncSoftphone != null)
                                            spGuid = lyncSoftphone.Id;
                                        else
                                            spGuid = standardSoftphoneGuid;
                                    }
                                }
                                else 
                                    spGuid = standardSoftphoneGuid;
                            }

                            // Only the Guid parameter is written here; the numeric id is
                            // reconciled separately below.
                            device.SetParameter(TargetSoftphoneGuidParameter, spGuid.ToString(), DefaultInstance);
                        }

                        var availableSoftphonesNamesList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        var softphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        var softphoneName = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;

                        // Keeps the current enabled state, so the list stays disabled until
                        // UpdateSettingsFromDevice has run.
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                                                       preferredSoftphoneSettingName,
                                                       preferredSoftphoneSettingHelp,
                                                       preferredSoftphoneSettingEnabled, false, false, true,
                                                       new ListSettingValue(availableSoftphonesNamesList, softphoneName));

                        UpdateSettingsGroups();

                        // Can differ even when the stored Guid was still listed, because the
                        // mapping depends on the new list; a failed write is logged on its own, so
                        // the rebuilt setting stays in place.
                        var newPreferredSoftphoneId = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                        if (newPreferredSoftphoneId != oldPreferredSoftphoneId)
                        {
                            Logger.Write(String.Format("LINK180a_Part: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", oldPreferredSoftphoneId, newPreferredSoftphoneId));
                            try
                            {
                                device.SetParameter(PreferredSoftphoneParameter, newPreferredSoftphoneId, DefaultInstance);
                            }
                            catch (Exception e2)
                            {
                                Logger.Write("LINK180a_Part: Exception setting PREFERRED_SOFTPHONE: " + e2);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("LINK180a_Part: Exception during initialization of preferred softphone: " + e);
                    }
                }
            }
        }

        /// <summary>
        /// Standard and unlisted Guids give PreferredSoftphoneNone, and a listed Guid gives its
        /// GnpPreferredSoftphoneId. Any result the device did not report becomes 7. Example: a
        /// listed softphone with id 3 and supported ids {3, 255} gives 3, while supported ids {255}
        /// give 7.
        /// </summary>
        private Int32 ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            var availableSoftphoneInformation = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            Int32 preferredSoftphoneValue = PreferredSoftphoneNone;

            if (spGuid.Equals(standardSoftphoneGuid))
            {
                preferredSoftphoneValue = PreferredSoftphoneNone;
            } else if (availableSoftphoneInformation != null)
            {
                preferredSoftphoneValue = availableSoftphoneInformation.GnpPreferredSoftphoneId;
            }

            if (!supportedSoftphoneIds.Contains(preferredSoftphoneValue))
            {
                preferredSoftphoneValue = 7;
            }

            return preferredSoftphoneValue;
        }

        /// <summary>
        /// Builds new group objects from deviceSettings, so a replaced entry becomes visible
        /// through SettingsGroups only after this runs.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName,
                    null, true, new List<Setting>
            {
                deviceSettings[preferredSoftphoneGuid]
            });

            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName,
                    null, false, new List<Setting>
            {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid]
            });

        }
    }
}
