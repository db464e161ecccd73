/*
 * Presents a headset's settings as two groups: read-only product information (audio device name,
 * firmware version, Lync compliance) and an editable preferred-softphone list. Every setting lives
 * in deviceSettings under a fixed GUID. Each change replaces the affected Setting and then
 * rebuilds both groups through UpdateSettingsGroups. The host supplies softphones through
 * AvailableSoftphones, which also picks and writes a target softphone when the device's stored one
 * is not listed. UpdateSettingsFromDevice reloads the choice from the device, SetSetting records a
 * user edit, and ApplySettings writes that edit back and updates the plugin device's softphone in
 * focus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DevicePluginInterface;
using DevicePluginInterface.Settings;

using DeviceApi;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace UCVoiceFamily
{
    internal class SettingsInitialVersion : SettingsBase
    {
        private readonly IDevice device;
        /// <summary>
        /// Plugin-side device whose SoftphoneInFocus is kept in step with the device's target
        /// softphone, with changes announced through NotifyPropertyChanged.
        /// </summary>
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Display name of the built-in entry that always sits first in availableSoftphoneInfos and
        /// serves as the fallback when nothing else matches.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        /// <summary>
        /// Fixed keys into deviceSettings and also the ids of the Settings themselves, so callers
        /// of SetSetting address settings by these GUIDs.
        /// </summary>
        private readonly Guid audioNameGuid = new Guid("B4F0C2CA-5CCC-43DA-9A40-23FC61F57273");
        private readonly Guid fwVersionGuid = new Guid("9EB5F2B2-4BDE-4550-BA88-A02796253972");
        private readonly Guid lyncCompliantGuid = new Guid("853A4B94-AAD9-426E-8B39-F74D5EDEAC77");
        private readonly Guid preferredSoftphoneGuid = new Guid("2B2E5455-3AE3-49EE-87C9-921E3A0FAF4E");

        /// <summary>
        /// Id written to the device whenever the standard softphone is chosen.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        /// <summary>
        /// Current Setting per key. Entries are replaced rather than edited, and both groups are
        /// rebuilt from this dictionary.
        /// </summary>
        private Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Set by SetSetting and cleared by UpdateSettingsFromDevice or by a successful
        /// ApplySettings. ApplySettings does nothing while it is false.
        /// </summary>
        private bool hasUnsavedChanges = false;
        /// <summary>
        /// Holds the standard entry first, then the host-supplied softphones in their given order.
        /// Both the names shown in the list and the ids written to the device come from here.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        private SettingsGroup productInfoGroup;

        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        private SettingsGroup softphoneGroup;

        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        /// <summary>
        /// Starts false, so the preferred-softphone setting built by the constructor stays disabled
        /// until UpdateSettingsFromDevice reads the device.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;

        /// <summary>
        /// Builds all four settings up front, because UpdateSettingsGroups indexes every key. Only
        /// the standard softphone is listed until AvailableSoftphones is set.
        /// </summary>
        public SettingsInitialVersion(IDevice device, PluginDevice pluginDevice)
        {
            string audioDeviceName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();

            availableSoftphoneInfos = new List<SoftphoneInfo>() { 
                                            new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName },
                                        };

            // A failed audio-name read is swallowed, and the text "N/A" is shown instead of
            // construction failing.
            try
            {
                audioDeviceName = device.GetStringParameter(ParameterNames.AudioName);
            }
            catch (Exception) { }

            // Product-information entries are enabled, not protected, not invokable and left out
            // of the configuration file. Each holds static text read once here.
            deviceSettings[this.audioNameGuid] = new Setting(this.audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioDeviceName));
            deviceSettings[this.fwVersionGuid] = new Setting(this.fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(2))));
            deviceSettings[this.lyncCompliantGuid] = new Setting(this.lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            // The list starts with its single standard entry selected. The true flag before the
            // value marks this setting for inclusion in the configuration file.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(availableSoftphoneNames), availableSoftphoneNames[0]));

            UpdateSettingsGroups();
        }

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds a new collection on each read, with the softphone group first. The groups
        /// themselves are replaced on every change, so a caller holding an older result keeps
        /// seeing old values.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { softphoneGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Clears the unsaved flag before reading, so a pending user edit is discarded even if the
        /// read then fails.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("UCVoiceFamily: UpdateSettingsFromDevice");
            hasUnsavedChanges = false;

            try
            {
                
                // A stored value that is not a GUID string makes the Guid constructor throw. The
                // catch logs and rethrows, so the groups are not rebuilt in that case.
                var preferredSoftphoneString =    device.GetStringParameter    (BaseParameterNames.TargetSoftPhoneGuid);
                var spGuid                  =    new Guid                     (preferredSoftphoneString);
                preferredSoftphoneSettingEnabled = true;

                var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                // If the stored id is not listed, the first entry is selected. That entry is the
                // standard softphone, since the list always starts with it.
                var preferredSoftphone      =    availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                var preferredSoftphoneName  =    preferredSoftphone != null ? preferredSoftphone.Name : availableSoftphoneInfos[0].Name;
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphoneNames, preferredSoftphoneName));

                // Raises the property-changed event only when the focus actually changes.
                if (pluginDevice.SoftphoneInFocus != spGuid)
                {
                    pluginDevice.SoftphoneInFocus = spGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("UCVoiceFamily: UpdateSettingsFromDevice exception: {0}", e));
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
            // Ingen settings i denne plugin, der kan gøre noget ved det her
        }

        /// <summary>
        /// Writes the selected softphone's id to the device and mirrors it into SoftphoneInFocus. A
        /// failure is logged and rethrown, and the unsaved flag stays set.
        /// </summary>
        public override void ApplySettings()
        {
            if (!hasUnsavedChanges)
            {
                return;
            }

            Guid guid;

            try
            {
                var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;

                // Maps the selected name back to an id by comparing names. With duplicate names
                // the first match wins, and a name with no match falls back to the standard
                // softphone id.
                var selectedInfo = (from softphoneInfo in availableSoftphoneInfos where softphoneInfo.Name == setting.Value select softphoneInfo).FirstOrDefault();
                guid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                
                device.SetParameter(BaseParameterNames.TargetSoftPhoneGuid, guid.ToString());

                // Cleared only after SetParameter returns, so a failed write leaves the change
                // pending.
                hasUnsavedChanges = false;

                // Here focus is set and announced unconditionally, unlike in
                // UpdateSettingsFromDevice.
                pluginDevice.SoftphoneInFocus = guid;
                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("UCVoiceFamily: Applysettings exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Keeps all of the old setting's metadata and swaps in only the value. The id must be one
        /// of the four keys in deviceSettings.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            hasUnsavedChanges = true;
            Setting oldSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Replaces the list with the standard entry plus the given softphones, then checks that
        /// the device's stored target is among them, choosing and writing a new target if it is
        /// not. The value must not be null, because the copying loop runs outside the try.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> softphoneInfos = value;

                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });

                foreach (var item in softphoneInfos)
                {
                    availableSoftphoneInfos.Add(item);
                }

                // Any failure from here on is logged and swallowed. The new list stays in place,
                // but the preferred-softphone setting keeps its previous state.
                try
                {
                    var targetSoftphoneGuidString   =     device.GetStringParameter      (ParameterNames.TargetSoftPhoneGuid);

                    var targetSoftphoneGuid = Guid.Empty;
                    // An unparsable stored value is logged and left as Guid.Empty, which then
                    // drives the selection below unless some entry carries that id.
                    try
                    {
                        targetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("UCVoiceFamily: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }


                    var targetSoftphoneInfoExists   =     availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == targetSoftphoneGuid).Any();
                    // Picks a replacement target only when the stored id matches no listed
                    // softphone.
                    if (!targetSoftphoneInfoExists)
                    {
                        var lyncSoftphone     =    availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        // On a Lync-compliant device the first Lync softphone wins, and the
                        // standard softphone is used if there is none.
                        if (device.IsLyncCompliant)
                        {
                            if (lyncSoftphone != null)
                            {
                                targetSoftphoneGuid = lyncSoftphone.Id;
                            }
                            else
                            {
                                targetSoftphoneGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Other devices prefer the first SDK softphone, then a Lync softphone
                            // if it is the only one supplied, then the first supplied non-Lync
                            // softphone.
                            var sdkSoftphone   =    availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                            if (sdkSoftphone != null)
                            {
                                targetSoftphoneGuid = sdkSoftphone.Id;
                            }
                            else if (lyncSoftphone != null && softphoneInfos.Count == 1)
                            {
                                targetSoftphoneGuid = lyncSoftphone.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                // Scans only the supplied list, so the standard entry cannot be
                                // picked here. For example, supplied [Lync client A, plain client
                                // B] with no SDK softphone fails the single-entry test and selects
                                // B.
                                targetSoftphoneGuid = Guid.Empty;
                                foreach (var item in softphoneInfos)
                                {
                                    if (item.IsLyncSoftphone == false)
                                    {
                                        targetSoftphoneGuid = item.Id;
                                        break;
                                    }
                                }

                                // Reached when every supplied softphone is a Lync one. The first
                                // Lync softphone from the full list is used, or the standard
                                // softphone if there is none.
                                if (targetSoftphoneGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphone != null)
                                    {
                                        targetSoftphoneGuid = lyncSoftphone.Id;
                                    }
                                    else
                                    {
                                        targetSoftphoneGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // No softphones were supplied, so the standard softphone is the
                                // target.
                                targetSoftphoneGuid = standardSoftphoneGuid;
                            }
                        }

                        // Written to the device only when the stored target was missing from the
                        // list. A listed stored target is left untouched.
                        device.SetParameter(ParameterNames.TargetSoftPhoneGuid, targetSoftphoneGuid.ToString());
                    }

                    var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    var preferredSoftphone      =    availableSoftphoneInfos.Where(softphoneInfo => targetSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var preferredSoftphoneName  =    preferredSoftphone != null ? preferredSoftphone.Name : availableSoftphoneInfos[0].Name;
                    // Unlike in the constructor, the rebuilt setting is always enabled here.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(availableSoftphoneNames, preferredSoftphoneName));

                    UpdateSettingsGroups();
                }
                catch (Exception e)
                {
                    Logger.Write("UCVoiceFamily: Exception during initialization of preferred softphone: " + e);
                }
            }
        }

        /// <summary>
        /// Recreates both groups from deviceSettings. The softphone group keeps the shared id
        /// SettingsGroup.SharedGroupId1, while product information gets a new random id on every
        /// rebuild.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, true, new List<Setting>() { deviceSettings[preferredSoftphoneGuid] });
            productInfoGroup = new SettingsGroup(Guid.NewGuid(), productInfoGroupName, null, false, new List<Setting>() { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid] });
        }
    }
}
