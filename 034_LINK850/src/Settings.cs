/*
 * Exposes one device's settings as two groups: a read-only product information group and a
 * softphone group that holds the preferred softphone choice. The constructor reads the product
 * values once. The preferred softphone list is rebuilt whenever the host assigns
 * AvailableSoftphones or calls UpdateSettingsFromDevice, and both read the target softphone GUID
 * stored in the device. SetSetting replaces entries in deviceSettings and marks unsaved changes,
 * and ApplySettings writes the chosen softphone's GUID back and mirrors it into the plugin
 * device's SoftphoneInFocus. Each change to the dictionary is followed by UpdateSettingsGroups,
 * because the groups hold the Setting objects themselves rather than looking them up.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Collections.ObjectModel;
using System.Linq;
using DevicePluginInterface;
using DeviceApi;

namespace LINK850
{
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Source of every parameter read and target of the TARGET_SOFTPHONE_GUID writes.
        /// </summary>
        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Keyed by the setting GUIDs below. The constructor fills every key that
        /// UpdateSettingsGroups reads before its first call, so later code only replaces entries.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// Set by SetSetting, and cleared by UpdateSettingsFromDevice and by a successful
        /// ApplySettings; ApplySettings does nothing while it is false.
        /// </summary>
        private bool hasUnsavedChanges;
        /// <summary>
        /// Always starts with the standard softphone entry, so index 0 exists as a fallback name;
        /// the AvailableSoftphones setter appends the host's entries after it.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos; 

        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;
        /// <summary>
        /// Id of the built-in entry, and also the fallback target GUID when no other softphone
        /// fits.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("C34617AC-B4F5-43FD-BDFD-D55DB5C17FBD");

        private const string standardSoftphoneName = "Standard softphone";

        private readonly Guid productInfoGroupGuid = new Guid("BA0E5B44-927D-4887-B01A-AFCE24294E0A");
        private readonly Guid audioNameGuid = new Guid("3D95016C-9E72-4FD8-96B6-D610E983E6AA");
        private readonly Guid fwVersionGuid = new Guid("E99479E4-744A-464E-9E34-C3E72FB0D680");
        private readonly Guid lyncCompliantGuid = new Guid("A72CAC2A-3711-4423-A317-B23F6EBA20D8");
        private readonly Guid skuNoGuid = new Guid("918B7DD0-9DED-4DF8-9FBF-C2C2005A0FE6");
        private readonly Guid softphoneGroupGuid = new Guid("3EBBC47A-AC3C-4E11-8778-A1B041C19B7B");
        private readonly Guid preferredSoftphoneGuid = new Guid("23EF3136-7086-4F9B-9B97-28694E3D4C05");

        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        /// <summary>
        /// Stays false until UpdateSettingsFromDevice runs, so the preferred softphone setting
        /// built before then, by the constructor or the AvailableSoftphones setter, is shown
        /// disabled.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;

        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            // Shown when the device read fails; an empty SKU read also keeps this value.
            var skuNo = "N/A";
            var localName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();

            availableSoftphoneInfos = new List<SoftphoneInfo>() { new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };

            try
            {
                // If this read throws, the SKU read is skipped and both values stay "N/A". The
                // exception is only logged, so the constructor still completes.
                localName = device.GetStringParameter(Parameters.LOCALNAME_WIN);
                var skuNoString = device.GetStringParameter(Parameters.SKU_NO_ID);
                if (!string.IsNullOrEmpty(skuNoString))
                {
                    skuNo = skuNoString;
                }
            }
            catch (Exception exc)
            {
                Logger.Write("LINK850: Settings constructor exception: " + exc);
            }

            // The four product settings hold static text and are built with Enabled true and
            // IncludeInConfigurationFile false, using the argument order seen in SetSetting.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(localName));

            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));

            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            var list = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // At this point the list holds only the standard softphone, so list[0] is its name.
            // The enabled flag is still false, so the setting starts disabled. A copy of the name
            // list is passed on.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(list), list[0]));

            /* Create the initial setting groups */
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
        /// Builds a new read-only wrapper on each read, with the softphone group first. Neither
        /// group is null, because the constructor already called UpdateSettingsGroups.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { softphoneGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Reloads the preferred softphone from the GUID stored in the device and enables the
        /// setting. Pending edits are discarded: the unsaved flag is cleared before the read and
        /// stays cleared even if the read fails. Failures in the outer block are logged and
        /// rethrown, which skips the group rebuild.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK850: UpdateSettingsFromDevice");
            hasUnsavedChanges = false;

            try
            {
                var targetSoftphoneGuidString = device.GetStringParameter(Parameters.TARGET_SOFTPHONE_GUID);
                // A malformed or missing value is logged and leaves Guid.Empty, as in the
                // AvailableSoftphones setter, so the first entry is shown below.
                var targetSoftphoneGuid = Guid.Empty;
                try
                {
                    targetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                }
                catch (Exception exc)
                {
                    Logger.Write("LINK850: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exc);
                }
                preferredSoftphoneSettingEnabled = true;

                /* Softphone list */
                var list = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                // Example: if the device holds the GUID of the second entry, that entry's name
                // becomes the current value. With an unparsable or unknown GUID nothing matches,
                // and the standard softphone's name is used.
                var preferredSoftphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == targetSoftphoneGuid).FirstOrDefault();
                var currentPreferredSoftphoneName = preferredSoftphone != null ? preferredSoftphone.Name : availableSoftphoneInfos[0].Name;
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(list, currentPreferredSoftphoneName));

                // Update UI
                if (pluginDevice.SoftphoneInFocus != targetSoftphoneGuid)
                {
                    // SoftphoneInFocus takes the GUID exactly as read, even when it matched no
                    // entry. The property change is raised only when the value differs.
                    pluginDevice.SoftphoneInFocus = targetSoftphoneGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("LINK850: UpdateSettingsFromDevice exception: {0}", e));
                throw;
            }

            UpdateSettingsGroups();
        }

        public override bool HasUnsavedChanges()
        {
            return hasUnsavedChanges;
        }

        /// <summary>
        /// Does nothing, since every setting here is built with the CanInvoke argument false.
        /// </summary>
        public override void Invoke(Guid id)
        {

        }

        /// <summary>
        /// Writes the preferred softphone to the device only when something was edited. The flag is
        /// cleared only after the device write succeeds. A failure is logged and rethrown with the
        /// flag still set, so a later call tries again.
        /// </summary>
        public override void ApplySettings()
        {
            if (!hasUnsavedChanges)
            {
                return;
            }

            try
            {
                var softphoneListSetting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                // The choice is matched by display name. With duplicate names the first entry
                // wins, and no match falls back to the standard softphone.
                var selectedSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == softphoneListSetting.Value).FirstOrDefault();
                var sid = selectedSoftphoneInfo != null ? selectedSoftphoneInfo.Id : standardSoftphoneGuid;

                // Stored as text in the default hyphenated Guid form, the same form the readers
                // parse with new Guid.
                device.SetParameter(Parameters.TARGET_SOFTPHONE_GUID, sid.ToString());

                hasUnsavedChanges = false;
                // Update UI
                pluginDevice.SoftphoneInFocus = sid;
                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
            }
            catch (Exception exc)
            {
                Logger.Write(string.Format("LINK850: Applysettings exception: {0}", exc));
                throw;
            }
        }

        /// <summary>
        /// Accepts a new value for any existing id, including the read-only product settings, and
        /// keeps every other property of the old Setting. An id missing from the dictionary makes
        /// the indexer throw KeyNotFoundException, but by then the unsaved flag is already set.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            hasUnsavedChanges = true;

            /* For the settings we are responsible for, create a new Setting object with the new updated values
         * and save that in the dictionary. */
            var oldSettingsObject = deviceSettings[id];
            deviceSettings[id] = new Setting(oldSettingsObject.Id, oldSettingsObject.Name, oldSettingsObject.HelpText, oldSettingsObject.Enabled, oldSettingsObject.IsProtected, oldSettingsObject.CanInvoke, oldSettingsObject.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Replaces the softphone list with the standard entry followed by the host's entries in
        /// their given order. It then checks whether the target GUID stored in the device names one
        /// of them, and if not, chooses a new target and writes it to the device. The preferred
        /// softphone setting is then rebuilt, while the unsaved flag and SoftphoneInFocus are left
        /// untouched.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var softphoneList = value;

                // The list is refilled before the try, so the new list stays in place even if the
                // device access below fails.
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName }); // Make sure the standard softphone is always available.
                foreach (var item in softphoneList)
                {
                    availableSoftphoneInfos.Add(item);
                }

                /* Update the list of available softphones in the UI*/
                try
                {
                    var targetSoftphoneGuidString = device.GetStringParameter(Parameters.TARGET_SOFTPHONE_GUID);
                    var targetSoftphoneGuid = Guid.Empty;

                    try
                    {
                        targetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception exc)
                    {
                        Logger.Write("LINK850: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exc);
                    }

                    // The standard entry takes part in this match, so a device that already holds
                    // its GUID keeps it.
                    var availableFilteredInfos = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == targetSoftphoneGuid);

                    if (!availableFilteredInfos.Any())
                    {
                        /* No softphone in the list matches the current target softphone GUID value stored in the device - pick a new target softphone
                         * (the Lync softphone if Lync compliant, otherwise an SDK softphone or the first non-Lync softphone in the list) */

                        var lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.IsLyncSoftphone).FirstOrDefault();

                        // A Lync-compliant device gets the first Lync softphone, or the standard
                        // softphone if there is none.
                        if (device.IsLyncCompliant)
                        {
                            if (lyncSoftphoneInfo != null)
                            {
                                targetSoftphoneGuid = lyncSoftphoneInfo.Id;
                            }
                            else
                            {
                                targetSoftphoneGuid = standardSoftphoneGuid; // Just in case the Lync softphone is not available in the list for whatever reason
                            }
                        }
                        else
                        {
                            // Other devices prefer the first SDK softphone. Without one, Lync is
                            // chosen only when it is the host's sole entry.
                            var sdkSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                            if (sdkSoftphoneInfo != null)
                            {
                                targetSoftphoneGuid = sdkSoftphoneInfo.Id;
                            }
                            else if (lyncSoftphoneInfo != null && softphoneList.Count == 1) // only lync is available
                            {
                                targetSoftphoneGuid = lyncSoftphoneInfo.Id;
                            }
                            else if (softphoneList.Count > 0)
                            {
                                // Example: a host list of [Lync, A, B] with no SDK softphone gives
                                // A, the first entry that is not Lync. This loop walks the host's
                                // list rather than availableSoftphoneInfos, so it never picks the
                                // standard entry.
                                targetSoftphoneGuid = Guid.Empty;
                                foreach (var softphoneInfo in softphoneList)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        targetSoftphoneGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }

                                if (targetSoftphoneGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphoneInfo != null)
                                    {
                                        targetSoftphoneGuid = lyncSoftphoneInfo.Id;
                                    }
                                    else
                                    {
                                        targetSoftphoneGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // An empty host list leaves only the standard softphone.
                                targetSoftphoneGuid = standardSoftphoneGuid;
                            }
                        }

                        // Writing the choice back lets the next read in UpdateSettingsFromDevice
                        // find a match.
                        device.SetParameter(Parameters.TARGET_SOFTPHONE_GUID, targetSoftphoneGuid.ToString());
                    }

                    /* Update the UI with the new software list*/
                    var list = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var targetSoftphone = availableSoftphoneInfos.Where(softphoneInfo => targetSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // Index 0 is the standard entry added above, so the name falls back to it.
                    var currentTargetSoftphoneName = targetSoftphone != null ? targetSoftphone.Name : availableSoftphoneInfos[0].Name;
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(list, currentTargetSoftphoneName));
                    UpdateSettingsGroups();
                }
                catch (Exception exc)
                {
                    // Errors are logged and swallowed here, unlike in UpdateSettingsFromDevice and
                    // ApplySettings. The setting and groups may then still reflect the earlier
                    // list, while availableSoftphoneInfos already holds the new one.
                    Logger.Write("LINK850: Exception during initialization of preferred softphone: " + exc);
                }
            }
        }

        /// <summary>
        /// Rebuilds both groups from the current dictionary entries. It must follow any replacement
        /// in deviceSettings, because a group keeps the Setting objects it was built with. Product
        /// settings appear in the order audio name, firmware, Lync, part number.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, true,
                new List<Setting>() { 
                    deviceSettings[preferredSoftphoneGuid]
                });

            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false,
                new List<Setting>() { 
                    deviceSettings[audioNameGuid],
                    deviceSettings[fwVersionGuid],
                    deviceSettings[lyncCompliantGuid],
                    deviceSettings[skuNoGuid]
                });
        }
    }
}
