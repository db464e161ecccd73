/*
 * Presents settings for a device whose current firmware the plugin does not fully support: five
 * read-only product-information texts and one editable preferred-softphone list. The constructor
 * reads device parameters once and fills deviceSettings. UpdateSettingsGroups rebuilds both groups
 * from that dictionary after every change, so SettingsGroups always reflects the latest Setting
 * objects. The AvailableSoftphones setter rebuilds the softphone list and, when the stored
 * preferred softphone is not in it, chooses one and writes it to the device.
 * UpdateSettingsFromDevice re-reads that value, while SetSetting and ApplySettings carry a user
 * edit back to the device and to pluginDevice.SoftphoneInFocus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace PRO94X0Family
{
    /// <summary>
    /// SettingsUnsupportedFirmwareVersion class
    /// </summary>
    class SettingsUnsupportedFirmwareVersion : SettingsBase
    {
        /// <summary>
        /// Device parameter ids passed to IDevice getters and setters; TARGET_SOFTPHONE_GUID is
        /// both read and written, the others are only read.
        /// </summary>
        private const int TARGET_SOFTPHONE_NAME = 4;
        private const int SERIAL_NUMBER = 5050;
        private const int PREFERRED_DECT_REGION = 5046;
        private const int PRODUCT_ID = 3500;
        private const int TARGET_SOFTPHONE_GUID = 10005;

        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Holds every Setting shown by this class, keyed by its setting id; UpdateSettingsGroups
        /// indexes it directly, so all six ids must be present before it runs.
        /// </summary>
        private readonly Dictionary<System.Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids changed through SetSetting and not yet written; each id appears at most once, and
        /// HasUnsavedChanges is true while the list is non-empty.
        /// </summary>
        private readonly List<System.Guid> unwrittenSettingIds;

        //Audio
        private const string standardSoftphoneName = "Standard softphone";
        /// <summary>
        /// The standard entry is always placed first in availableSoftphoneInfos, so First()
        /// fallbacks elsewhere resolve to it.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        /// <summary>
        /// List of available softphones profiles
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        private const string noneSoftphoneName = "None (Audio only)";
        /// <summary>
        /// Added as the last entry of the list only by the AvailableSoftphones setter, not by the
        /// constructor.
        /// </summary>
        private Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        /// <summary>
        /// Product information
        /// </summary>
        private const string productInfoGroupName = "Product Information";
        /// <summary>
        /// Rebuilt as a new object by UpdateSettingsGroups rather than edited in place.
        /// </summary>
        private SettingsGroup productInfoGroup;

        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");

        private const string dectRegionName = "DECT region";
        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        /// <summary>
        /// Softphone Group
        /// </summary>
        private const string softphoneGroupName = "Softphone (PC)";
        private SettingsGroup softphoneGroup;
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        public SettingsUnsupportedFirmwareVersion(IDevice device, PluginDevice pluginDevice)
        {
            // Defaults that stay visible if the try block below throws before assigning them.
            String serialNumber = "N/A";
            String valueAndServicePackString = String.Empty;
            String dectRegionValue = String.Empty;
            String audioNameValue = "No audio (softphone disabled)";

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            // Initialize all softphones
            availableSoftphoneInfos = new List<SoftphoneInfo>();
            // At this point the list holds only the standard softphone; the setter adds the real
            // entries later.
            availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });

            // Reads run in order, so one failure skips the rest. For example, if the serial number
            // read throws, the DECT region and the text in parentheses after the firmware version
            // stay empty, while a name already read is kept.
            try
            {
                // Without support for this parameter, the default text saying audio is disabled is
                // shown.
                if (device.IsParameterSupported(TARGET_SOFTPHONE_NAME))
                {
                    audioNameValue = device.GetStringParameter(TARGET_SOFTPHONE_NAME);
                }
                serialNumber = device.GetStringParameter(SERIAL_NUMBER);
                dectRegionValue = Utilities.GetDectRegionName(device.GetIntegerParameter(PREFERRED_DECT_REGION));
                valueAndServicePackString = Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(PRODUCT_ID));
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: SettingsUnsupportedFirmwareVersion constructor exception: " + e);
            }
            // Judging by the argument order SetSetting uses, the four flags are Enabled,
            // IsProtected, CanInvoke and IncludeInConfigurationFile. These product texts are
            // enabled, unprotected, not invokable and left out of the configuration file.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioNameValue));

            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(String.Format("{0} ({1})", device.FirmwareVersion.ToString(3), valueAndServicePackString)));

            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            deviceSettings[dectRegionGuid] = new Setting(dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false, new StaticTextSettingValue(dectRegionValue));

            // The Part number entry shows the value read from SERIAL_NUMBER.
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(serialNumber));

            List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // Only the standard name is in the list yet, so it becomes the initial selection. This
            // setting is the only one flagged for the configuration file.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(new List<String>(softphoneNames), softphoneNames.First()));

            // Must run after all six dictionary entries exist, otherwise the indexer throws
            // KeyNotFoundException.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Don't write plugin settings to the queues.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Query if the device has any settings to be temporary loaded to the plugin settings queue.
        /// </summary>
        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Wraps the current group objects in a new collection on each call, softphone
                // group first.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>(new SettingsGroup[] { softphoneGroup, productInfoGroup }));
            }
        }

        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("PRO 94X0: UpdateSettingsFromDevice");
            // Pending user edits are discarded, since the device value now replaces the shown
            // setting.
            unwrittenSettingIds.Clear();
            try
            {
                // Get the preferred softphone stored on the device
                string preferredSoftphoneGuidString = device.GetStringParameter(TARGET_SOFTPHONE_GUID);
                // As in the AvailableSoftphones setter, a malformed stored value is logged and
                // leaves Guid.Empty, so the standard softphone is shown.
                System.Guid preferredSoftphoneGuid = System.Guid.Empty;
                try
                {
                    preferredSoftphoneGuid = new Guid(preferredSoftphoneGuidString);
                }
                catch (Exception ex)
                {
                    Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                }

                // Names are taken in list order, so the choices keep standard first and, after the
                // setter has run, None last.
                List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                // Find the softphone name to appear in the settings UI
                SoftphoneInfo preferredSoftphone = availableSoftphoneInfos.Where(softphoneInfo => preferredSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                // An id not in the list, including one that failed to parse, shows the first
                // entry, the standard softphone.
                String preferredSoftphoneName = preferredSoftphone != null ? preferredSoftphone.Name : availableSoftphoneInfos.First().Name;

                // Update settings
                deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(softphoneNames, preferredSoftphoneName));

                // Update SoftphoneInFocus
                if (pluginDevice.SoftphoneInFocus != preferredSoftphoneGuid)
                {
                    // The focus is set to the parsed id even when it matched no listed entry, and
                    // the event is raised only when the value actually changes.
                    pluginDevice.SoftphoneInFocus = preferredSoftphoneGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }

                UpdateSettingsGroups();
                // Raised after the groups are rebuilt so that listeners read the new
                // preferred-softphone value.
                pluginDevice.NotifyPropertyChanged("Settings");

                Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
            }
            catch (Exception e)
            {
                Logger.Write(String.Format("PRO 94X0: UpdateSettingsFromDevice exception: {0}", e));
                // Rethrown after logging, unlike the AvailableSoftphones setter, which swallows
                // its exceptions.
                throw;
            }
        }

        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> softphoneInfos = value;

                // Rebuilds the list as standard, then the supplied entries in their order, then
                // None; the choice logic and the ListSettingValue names depend on this order.
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                {
                    availableSoftphoneInfos.Add(softphoneInfo);
                }
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                // Check if the preferred softphone has been initialized - any softphone which was initialized by this plugin should not be initialized again
                try
                {
                    // Get the stored preferred softphone
                    string preferredSoftphoneGuidString = device.GetStringParameter(TARGET_SOFTPHONE_GUID);
                    // A value that fails to parse keeps Guid.Empty and goes through the same
                    // membership check below.
                    System.Guid preferredSoftphoneGuid = System.Guid.Empty;
                    try
                    {
                        preferredSoftphoneGuid = new Guid(preferredSoftphoneGuidString);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // The device value is replaced only when it is missing from the new list, so a
                    // softphone that is still listed is never chosen again.
                    if (availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == preferredSoftphoneGuid).Any() == false)
                    {
                        // Stored preferred softphone not present - find a softphone to use
                        SoftphoneInfo lyncOtherInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        // When IsLyncCompliant is true, the first entry flagged IsLyncSoftphone
                        // wins; otherwise the standard softphone is used.
                        if (device.IsLyncCompliant)
                        {
                            if (lyncOtherInfo != null)
                            {
                                preferredSoftphoneGuid = lyncOtherInfo.Id;
                            }
                            else
                            {
                                preferredSoftphoneGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // For a non-compliant device the order is: first SDK softphone, then
                            // the Lync entry if exactly one softphone was supplied, then the first
                            // supplied non-Lync entry, then standard.
                            SoftphoneInfo sdkSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (sdkSoftphoneInfo != null)
                            {
                                // Use found SDK softphone
                                preferredSoftphoneGuid = sdkSoftphoneInfo.Id;
                            }
                            else if (lyncOtherInfo != null &&  softphoneInfos.Count == 1)
                            {
                                // Use required by other Lync application
                                preferredSoftphoneGuid = lyncOtherInfo.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                // Use required by application integration plugin
                                preferredSoftphoneGuid = System.Guid.Empty;
                                // Example: with supplied entries [A (Lync), B (not Lync)] and no
                                // SDK entry, the count is 2, so this loop picks B; with only [A],
                                // the previous branch already chose A.
                                foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        preferredSoftphoneGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }

                                // Guid.Empty here means the loop found no non-Lync entry among the
                                // supplied softphones.
                                if (preferredSoftphoneGuid.Equals(System.Guid.Empty))
                                {
                                    if (lyncOtherInfo != null)
                                    {
                                        preferredSoftphoneGuid = lyncOtherInfo.Id;
                                    }
                                    else
                                    {
                                        preferredSoftphoneGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // Use standard default
                                preferredSoftphoneGuid = standardSoftphoneGuid;
                            }
                        }
                        // Persists the choice so later reads of TARGET_SOFTPHONE_GUID find a
                        // listed id.
                        device.SetParameter(TARGET_SOFTPHONE_GUID, preferredSoftphoneGuid.ToString());
                    }

                    List<String> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    // Get name of stored preferred softphone
                    SoftphoneInfo preferredSoftphone = availableSoftphoneInfos.Where(softphoneInfo => preferredSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // Shows the stored or newly chosen softphone by name, falling back to the
                    // first entry (standard) when no id matches.
                    String preferredSoftphoneName = preferredSoftphone != null ? preferredSoftphone.Name : availableSoftphoneInfos.First().Name;

                    // Update settings
                    deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(softphoneNames, preferredSoftphoneName));

                    // Failures anywhere in this block are logged only, which leaves the list
                    // rebuilt but the preferred setting possibly unchanged.
                    UpdateSettingsGroups();
                }
                catch (Exception e)
                {
                    Logger.Write("PRO 94X0: Exception during initialization of preferred softphone: " + e);
                }
            }
        }

        /// <summary>
        /// Returns whether the temporary loaded settings have been changed since initial load.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return (unwrittenSettingIds.Count > 0);
        }

        /// <summary>
        /// Write the settings of the temporary plugin settings queue to device.
        /// </summary>
        public override void ApplySettings()
        {
            // Only the preferred softphone id is acted on below.
            Logger.Write(String.Format("PRO 94X0: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            if (HasUnsavedChanges() == false)
            {
                return;
            }

            try
            {
                if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                {
                    // Handle preferred softphone
                    ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                    // Maps the selected name back to an id by name; the first entry with that name
                    // wins, and a name matching nothing stores the standard softphone.
                    SoftphoneInfo selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                    System.Guid selectedSoftphoneGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                    // Store value to device
                    device.SetParameter(TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());

                    // Update SoftphoneInFocus
                    pluginDevice.SoftphoneInFocus = selectedSoftphoneGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                    // Removed only after the device write and focus update succeed, so a throw
                    // leaves the change pending.
                    unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                }
            }
            catch (Exception e)
            {
                Logger.Write(String.Format("PRO 94X0: ApplySettings exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Set a setting identified by its id to a value in the temporary plugin settings queue.
        /// This must be propagated to the settings UI by this plugin instance.
        /// </summary>
        /// <param name="id">The id of the setting to be changed.</param>
        /// <param name="newValue">The new value the setting.</param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("PRO 94X0: Change setting {0}", id));

            // Unknown ids are logged and ignored, so they never enter unwrittenSettingIds.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("PRO 94X0: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting oldSetting = deviceSettings[id];
            // Keeps the old id, name, help text and flags, and replaces only the value.
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);

            // Needed because the groups hold the replaced Setting object, not a reference into the
            // dictionary.
            UpdateSettingsGroups();
        }

        private void UpdateSettingsGroups()
        {
            // Both groups are created anew from deviceSettings; the product group lists audio
            // name, firmware, compliance, part number and region in that order.
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, true, new List<Setting>(new Setting[] { deviceSettings[preferredSoftphoneGuid] }));
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>(
                new Setting[]
                {
                    deviceSettings[audioNameGuid],
                    deviceSettings[fwVersionGuid],
                    deviceSettings[lyncCompliantGuid],
                    deviceSettings[skuNoGuid],
                    deviceSettings[dectRegionGuid],
                }));
        }
    }
}
