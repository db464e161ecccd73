using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace UCVoiceAFamily_Part
{
    // Use internal here so that plugin device is the only place that can use settings. This hides our SettingsBase extension.
    internal class Settings : SettingsBase
    {
        #region name and help text
        // just a few named constants for the static text fields. the friendly name is displayed in the Program client.
        private const string standardSoftphoneName = "Standard softphone";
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
        #endregion

        // A Guid uniquely identifies a setting, and should not change. Use guidgen.exe or uuidgen.exe to produce new guids.
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        private readonly Guid audioNameGuid = new Guid("F4EA0306-B4A4-45F9-AC8F-043C96A08655");
        private readonly Guid fwVersionGuid = new Guid("5DB1FF50-4CC2-43C6-87AC-E520144339D3");
        private readonly Guid lyncCompliantGuid = new Guid("FB47915C-B9B9-4728-BBDD-E0657EB1278F");
        private readonly Guid preferredSoftphoneGuid = new Guid("52837DAD-A1E4-4EAE-A249-234119B34B71");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        // List of settings for use by the settings GUI
        private readonly Dictionary<Guid, Setting> deviceSettings;

        // true if the GUI has made changes that hasn't been pushed to the device
        private bool hasUnsavedChanges;

        // A list of all the softphones that the supported applications expose through the Device Service
        private List<SoftphoneInfo> availableSoftphoneInfos;

        // groups that the settings will belong to
        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        // Constructor
        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            string asName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            // Remember to update ApplySettings when adding new settings that have values that need to be written to the
            // device, and UpdateSettingsFromDevice for values that are read from the device.

            // Initialize our list of settings
            deviceSettings = new Dictionary<Guid, Setting>();

            // Protected parameters are those that cannot be set from a config file because they have dependencies
            // or compatibility issues
            ProtectedParameterIds = new List<int>();

            // Update the available control point options
            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName },
            };

            // Initialize settings that *never* change
            try
            {
                // Only this read is guarded. A failure falls back to the product name, while the
                // firmware and Lync reads below throw out of the constructor.
                asName = device.GetStringParameter(ParameterId.PRODUCT_AS_NAME);
            }
            catch (Exception)
            {
                Logger.Write("UCVoiceAFamily: Error in reading audio device name.");
                asName = pluginDevice.ProductName;
            }

            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(asName));

            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(FirmwareVersionStringParts.ExludeUnitTest))));

            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            // Initialize settings that *can* change
            var softphoneNames = availableSoftphoneInfos.Select((preferredSoftphoneSettingGuidValue) => preferredSoftphoneSettingGuidValue.Name).ToList();
            // The first entry is Standard, the only one at construction. The setting starts
            // disabled and becomes enabled once a value is read from the device or the softphone
            // list arrives. Its last flag includes it in the configuration file, unlike the three
            // static texts.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, false, false, false, true, new ListSettingValue(new List<string>(softphoneNames), softphoneNames[0]));
            // Must run after all four settings exist, because UpdateSettingsGroups indexes every
            // key and throws on a missing one.
            UpdateSettingsGroups();
        }


        public override bool SupportsSettingsForCurrentFirmwareVersion {
            get {
                return true;
            }
        }

        public override bool HasSettings {
            get {
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups {
            get {
                // The softphone group is listed before product information.
                return new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup>(){
                        softphoneGroup,
                        productInfoGroup
                    });
            }
        }

        /// <summary>
        /// Update our settings based on what we recieved from the device
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("UCVoiceAFamily: UpdateSettingsFromDevice");

            // Reading from the device discards any pending GUI edits: the flag is cleared, and the
            // setting is rebuilt from the device value.
            hasUnsavedChanges = false;

            try
            {
                var targetSoftphoneSetting = device.GetStringParameter(ParameterId.TARGET_SOFTPHONE_GUID);
                // A malformed string is logged and leaves softphoneGuid as Guid.Empty, which
                // shows Standard below.
                Guid softphoneGuid = Guid.Empty;
                try
                {
                    softphoneGuid = new Guid(targetSoftphoneSetting);
                }
                catch (Exception e)
                {
                    Logger.Write("UCVoiceAFamily: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                }

                var spNames = availableSoftphoneInfos.Select(m => m.Name).ToList();
                var targetSoftphoneInfo = availableSoftphoneInfos.Where(spInfo => softphoneGuid.Equals(spInfo.Id)).FirstOrDefault();
                // Falls back to entry 0, which is always Standard, when the device target is not
                // among the current softphones.
                var spName = targetSoftphoneInfo != null ? targetSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;

                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(spNames, spName));

                // The focus is set to the GUID read from the device even when no listed softphone
                // matches it. In that case the list shows Standard while SoftphoneInFocus keeps
                // the device value. A notification is raised only on an actual change.
                if (pluginDevice.SoftphoneInFocus != softphoneGuid)
                {
                    pluginDevice.SoftphoneInFocus = softphoneGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("UCVoiceAFamily: UpdateSettingsFromDevice exception: {0}", e));
                throw;
            }

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Check if there are any settings that are not updated in the device.
        /// </summary>
        /// <returns>**True** if there are settings to be updated</returns>
        public override bool HasUnsavedChanges()
        {
            return hasUnsavedChanges;
        }

        /// <summary>
        /// Handle anything that requires an invoke call
        /// </summary>
        /// <param name="id">the ID of the setting to invoke</param>
        public override void Invoke(Guid id)
        {
            // Nothing to invoke in this plugin
        }

        /// <summary>
        /// Send any settings that need to be applied to the device.
        /// 
        /// This is currently only called a single time after all changes are made for a device.
        /// </summary>
        public override void ApplySettings()
        {
            // Changes exist only when SetSetting was called after the last device read or apply.
            if (!hasUnsavedChanges)
            {
                // Early out: We're already done because there were no changes
                return;
            }

            Guid spGuid;
            try
            {
                var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                spGuid = selectedInfo != null ? selectedInfo.Id : availableSoftphoneInfos[0].Id;

                // Both writes must succeed before hasUnsavedChanges is cleared. If either one
                // throws, the flag stays true and the exception is rethrown, so a later
                // ApplySettings retries both writes.
                device.SetParameter(ParameterId.PREFERRED_SOFTPHONE, ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid));
                device.SetParameter(ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                hasUnsavedChanges = false;

                // Unlike UpdateSettingsFromDevice, this notifies even when the focus did not
                // change.
                pluginDevice.SoftphoneInFocus = spGuid;
                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("UCVoiceAFamily: Applysettings exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Update an individual setting in the local collection. Must call ApplySettings before changes will take effect.
        /// </summary>
        /// <param name="id">Id for the to-be-edited setting</param>
        /// <param name="newValue">new value for the setting</param>
        /// <remarks>This is used for settings that are *not* dependent on other settings</remarks>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Any call marks changes, even one that sets the current value again.
            hasUnsavedChanges = true;
            // To be able to update the settings UI we need a local copy of the setting
            Setting s = deviceSettings[id];
            // Only the value is replaced. Every other field of the existing setting is copied
            // unchanged.
            deviceSettings[id] = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Update our list of connected softphones and their settings
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // value must not be null. The foreach below runs outside the try, after the list
                // has already been cleared.
                List<SoftphoneInfo> softphoneInfos = value;

                // When the control points change, we must update the UI, which is sent down via the settings.
                availableSoftphoneInfos.Clear();
                // Standard is always re-added first, so the availableSoftphoneInfos[0] fallbacks
                // always name Standard.
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphone in softphoneInfos)
                {
                    availableSoftphoneInfos.Add(softphone);
                }

                try
                {
                    string targetSoftphoneSetting = device.GetStringParameter(ParameterId.TARGET_SOFTPHONE_GUID);
                    // Both values are read before any decision. If either read fails, control goes
                    // to the outer catch: the softphone list is already replaced, but the
                    // preferred-softphone setting keeps its old names.
                    int preferredSoftphoneSetting = device.GetIntegerParameter(ParameterId.PREFERRED_SOFTPHONE);

                    Guid spGuid = Guid.Empty;

                    // Handle the transition from fw 1.x where the GUID was an integer
                    try
                    {
                        // Firmware 1.x stored this value as an integer, so parsing can throw.
                        // spGuid then stays Guid.Empty, is treated as unavailable below, and a
                        // proper GUID string gets written back to the device.
                        spGuid = new Guid(targetSoftphoneSetting);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("UCVoiceAFamily: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                        // Just keep going, the Guid will be reinitialized and the TARGET_SOFTPHONE_GUID will be updated.
                    }

                    // If we have a target softphone that is no longer there - select another.
                    bool spAvailable = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    // A target that is still connected is left alone on the device. Only
                    // PREFERRED_SOFTPHONE may still be corrected further down.
                    if (!spAvailable)
                    {
                        var lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        // For Lync-compliant devices the choice is only Lync or Standard. SDK
                        // softphones are not considered on this branch.
                        if (device.IsLyncCompliant)
                        {
                            // Goal: Make an educated guess on what softphone to select as target.

                            // Select Lync, if available
                            if (lyncSoftphoneInfo != null)
                            {
                                spGuid = lyncSoftphoneInfo.Id;
                            }
                            else
                            {
                                // Arbitrarily select the Standard softphone - root cause is that there's no Lync mode to choose.
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else // here we know Lync is not available
                        {
                            // Goal: Make an educated guess on what softphone to select as target, excluding Lync from the list
                            // of possible target softphones.

                            var sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                            // Select SDK softphone
                            if (sdkSoftphone != null)
                            {
                                // For non-compliant devices, an SDK softphone takes precedence
                                // over everything else.
                                spGuid = sdkSoftphone.Id;
                            }
                            else if (lyncSoftphoneInfo != null && softphoneInfos.Count == 1)
                            {
                                // Select Lync, if available and the only other softphone from the options.
                                spGuid = lyncSoftphoneInfo.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                // Takes the first non-Lync softphone in the order given. If every
                                // connected softphone is Lync, spGuid stays Guid.Empty and the
                                // fallback below applies.
                                spGuid = Guid.Empty;
                                foreach (var softphoneInfo in softphoneInfos)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }

                                // We didn't find any other softphones that seemed reasonable.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    // Reached when every connected softphone is Lync, in which
                                    // case a Lync entry exists.
                                    if (lyncSoftphoneInfo != null)
                                    {
                                        // We still select Lync just in Case it comes back again - not guaranteed to succeed in setting it as a target though.
                                        spGuid = lyncSoftphoneInfo.Id;
                                    }
                                    else
                                    {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else // If nothing else works -> Standard
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }

                        // Writing the target softphone back to the device will trigger a Ptt event, which triggers the target guid
                        // to be written as a string to the cache file. We want this file to be long-lasting, and therefore we need to update it to reflect
                        // the most recent login.
                        device.SetParameter(ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                    }

                    // The Softphone settings need to be updated
                    var spNames = availableSoftphoneInfos.Select((preferredSoftphoneSettingGuidValue) => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var spInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id))
                        .FirstOrDefault();
                    var spName = spInfo != null ? spInfo.Name : availableSoftphoneInfos[0].Name;

                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                        preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(spNames, spName));
                    // The UI setting is rebuilt before the PREFERRED_SOFTPHONE write, so it shows
                    // the chosen softphone even if that write fails.
                    UpdateSettingsGroups();

                    // Update the PREFERRED_SOFTPHONE setting on target softphone logins
                    // Lync mode has value of 0
                    // SDK has value of 7
                    // Standard has value of 255
                    int localPreferredSoftphone = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);

                    // Compares against the value read at the start, so the device is written only
                    // when the mapped code differs. For example, a stored 255 with a newly chosen
                    // SDK softphone (7) triggers a write.
                    if (localPreferredSoftphone != preferredSoftphoneSetting)
                    {
                        Logger.Write(string.Format("UCVoiceAFamily: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", preferredSoftphoneSetting, localPreferredSoftphone));
                        try
                        {
                            device.SetParameter(ParameterId.PREFERRED_SOFTPHONE, localPreferredSoftphone);
                        }
                        catch (Exception e)
                        {
                            Logger.Write("UCVoiceAFamily: Exception setting PREFERRED_SOFTPHONE: " + e);
                            // Harmless to go on
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure here is logged and swallowed, so an unreachable device does not
                    // stop the softphone list from updating.
                    Logger.Write("UCVoiceAFamily: Exception during initialization of preferred softphone: " + e);
                    // Harmless to go on
                }
            }
        }

        /// <summary>
        /// Update the setting collections with the new settings
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // The softphone group uses a fixed shared id. The product information group gets a
            // fresh Guid on every rebuild.
            softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, true,
                new List<Setting>() { deviceSettings[preferredSoftphoneGuid] });
            productInfoGroup = new SettingsGroup(Guid.NewGuid(), productInfoGroupName, null, false,
                new List<Setting>() { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid] });
        }

        /// <summary>
        /// Maps a softphone GUID to the PREFERRED_SOFTPHONE code: Standard gives 255, the first
        /// Lync entry in the current list gives 0, and anything else gives 7. A Lync GUID that is
        /// no longer listed therefore maps to 7, not 0.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            var lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

            int spPrefId;
            
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                spPrefId = 255;
            }
            else if (lyncSoftphoneInfo != null && spGuid.Equals(lyncSoftphoneInfo.Id))
            {
                spPrefId = 0;
            }
            else
            {
                spPrefId = 7;
            }

            return spPrefId;
        }
    }


    // Empty implementation of offline settings, which is needed to retrieve the current firmware version,
    // to determine which settings file is the correct one to load.
    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// No settings and an empty group list are reported offline. Only the firmware-version
        /// support check answers true.
        /// </summary>
        public override bool HasSettings
        {
            get
            {
                return false;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup>());
            }
        }
    }
}
