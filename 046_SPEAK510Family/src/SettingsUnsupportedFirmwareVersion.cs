/*
 * Builds the settings page for a device whose firmware gets only limited settings. It shows
 * read-only product information and, when the device also implements IDevice, a
 * preferred-softphone list. The constructor reads device parameters into deviceSettings, and
 * UpdateSettingsGroups rebuilds the exposed groups from that dictionary. The AvailableSoftphones
 * setter and UpdateSettingsFromDevice refresh the softphone choice from the stored
 * TARGETSOFTPHONEGUID parameter. SetSetting queues edits in unwrittenSettingIds, and ApplySettings
 * writes the softphone choice back and updates pluginDevice's focus. Any change to deviceSettings
 * must be followed by UpdateSettingsGroups, or the groups keep showing old Setting instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DeviceApi;

using GN.DeviceInterface;

using Microsoft.Practices.EnterpriseLibrary.Logging;

using DevicePluginInterface;
using DevicePluginInterface.Settings;

using CustomNameFeatureInterface;

namespace SPEAK510Family
{
    class SettingsUnsupportedFirmwareVersion : SettingsBase
    {
        private readonly IDeviceBase device;
        /// <summary>
        /// Non-null only when the device also implements IDevice; every USB-only setting, group and
        /// softphone step checks this field and is skipped when it is null.
        /// </summary>
        private readonly IDevice usbDevice;
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Holds the current Setting for each id. Entries are replaced rather than changed in
        /// place, so groups built earlier keep the old instance until UpdateSettingsGroups runs
        /// again.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// Holds ids edited through SetSetting but not yet written by ApplySettings.
        /// UpdateSettingsFromDevice clears it, which discards any pending edit.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Index 0 is always the standard softphone entry: the constructor adds it, and the
        /// AvailableSoftphones setter re-adds it first. The fallback lookups that take
        /// availableSoftphoneInfos[0] rely on this.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        #region Definition of Static Groups

        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");
        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        /// <summary>
        /// Written to the device when no other softphone can be chosen, and used by ApplySettings
        /// when the selected name matches no entry.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        const string standardSoftphoneName = "Standard softphone";

        const string productInfoGroupName = "Product Information";

        const string audioNameName = "Windows audio device name (USB)";
        const string audioNameHelp = "The speakerphone name used in Windows applications. Make sure your softphone is using " +
                                    "this speakerphone name.";

        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";

        const string lyncCompliantName = "Optimized for Microsoft Lync (USB)";
        const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";

        const string softphoneGroupName = "Softphone (PC)";

        const string preferredSoftphoneSettingName = "Preferred softphone (USB)";
        const string preferredSoftphoneSettingHelp = "The preferred softphone will be automatically used when a call is initiated " +
                                                    "using the Fenlario speakerphone. The speakerphone will still be usable with other " +
                                                    "softphones, and audio applications.";

        /// <summary>
        /// Both groups are rebuilt by UpdateSettingsGroups; softphoneGroup stays null for non-USB
        /// devices, for which SettingsGroups never returns it.
        /// </summary>
        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        private Boolean preferredSoftphoneSettingEnabled;

        #endregion // Definition of Static Groups

        #region Constructor to Populate the Device Settings

        public SettingsUnsupportedFirmwareVersion(IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;
            usbDevice = device as IDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            availableSoftphoneInfos = new List<SoftphoneInfo>();
            availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName});

            string skuNo = "N/A";
            string synopticOEMName = "N/A";

            try
            {
                // The persisted custom name may not be readable with unsupported firmware; in that case the exception is logged and the setting ignored.
                if (device.IsParameterSupported((int)IParameter.StringParameter.STRINGPARAMETERPERSISTEDCUSTOMNAME))
                {
                    synopticOEMName = device.GetStringParameter((int)IParameter.StringParameter.STRINGPARAMETERPERSISTEDCUSTOMNAME);
                }
                // This read shares the try block with the custom-name read, so if that read
                // throws, this line is skipped and the part number also stays "N/A".
                skuNo = device.GetStringParameter((int)IParameter.StringHiddenParameters.SKUNUMBER);
            }
            catch (Exception exception)
            {
                Logger.Write("SPEAK510: SettingsUnsupportedFirmwareVersion constructor exception: " + exception);
            }

            // The four flags are positional and match the order SetSetting copies them back:
            // Enabled, IsProtected, CanInvoke, IncludeInConfigurationFile.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, true,
                new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));

            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, true,
                new StaticTextSettingValue(skuNo));
            
            if (usbDevice != null)
            {
                deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, true,
                    new StaticTextSettingValue(synopticOEMName));

                // Shows "Yes" only when the USB product id equals MS_PID; the same comparison
                // chooses the selection branch in the AvailableSoftphones setter.
                deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, true,
                    new StaticTextSettingValue((usbDevice.ProductId == MS_PID) ? "Yes" : "No"));

                List<string> availableSoftphones =
                    (from preferredSoftphoneSettingGuidValue in availableSoftphoneInfos
                     select preferredSoftphoneSettingGuidValue.Name).ToList();

                // availableSoftphones[0] is the standard softphone name here because the list
                // holds only that entry until AvailableSoftphones is set.
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp, true, false, false, true,
                    new ListSettingValue(new List<string>(availableSoftphones), availableSoftphones[0]));
            }

            // Must run after every entry above exists: UpdateSettingsGroups indexes the dictionary
            // directly and would throw KeyNotFoundException for a missing key.
            UpdateSettingsGroups();
        }

        #endregion // Constructor to Populate the Device Setting

        #region Override Base Class

        /// <summary>
        /// Reports that settings for the current firmware are not supported, while HasSettings
        /// stays true so the product information group is still shown.
        /// </summary>
        public override Boolean SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public override Boolean HasSettings { get { return true; } }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                if (usbDevice != null)
                {
                    // The softphone group is listed before product information.
                    return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { softphoneGroup, productInfoGroup });
                }
                else
                {
                    return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { productInfoGroup });
                }
            }
        }

        /// <summary>
        /// Re-reads the stored target softphone guid, rebuilds the preferred-softphone setting with
        /// that entry selected, and syncs pluginDevice.SoftphoneInFocus. For non-USB devices only
        /// the clearing of pending edits happens.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            unwrittenSettingIds.Clear();

            // USB specific settings
            if (usbDevice == null)
            {
                return;
            }

            try
            {
                // Read the Softphone Guid from the Device.
                string guidString = usbDevice.GetStringParameter((int)IParameter.StringParameter.TARGETSOFTPHONEGUID);
                // As in the AvailableSoftphones setter, a malformed stored guid is logged and
                // falls back to Guid.Empty.
                Guid spGuid = Guid.Empty;
                try
                {
                    spGuid = new Guid(guidString);
                }
                catch (Exception exception)
                {
                    Logger.Write("SPEAK510: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                }

                // Update the setting
                List<string> availableSoftphones =
                    (from preferredSoftphoneSettingGuidValue in availableSoftphoneInfos
                     select preferredSoftphoneSettingGuidValue.Name).ToList();

                // Example: if the stored value cannot be parsed, spGuid stays Guid.Empty and no
                // entry matches, unless one has an empty Id. The standard name at index 0 is then
                // selected, while SoftphoneInFocus becomes Guid.Empty.
                SoftphoneInfo currentSoftphone = availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphoneInfo) { return spGuid.Equals(softphoneInfo.Id); }).FirstOrDefault();
                string selectedSoftphone = currentSoftphone != null ? currentSoftphone.Name : availableSoftphoneInfos[0].Name;

                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp, true, false, false, true,
                    new ListSettingValue(availableSoftphones, selectedSoftphone));

                // Update the softphone focus.
                if (pluginDevice.SoftphoneInFocus != spGuid)
                {
                    pluginDevice.SoftphoneInFocus = spGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }

                UpdateSettingsGroups();
                // Raised after the groups are rebuilt, so listeners that read SettingsGroups see
                // the new setting.
                pluginDevice.NotifyPropertyChanged("Settings");
            }
            catch (Exception exception)
            {
                Logger.Write(String.Format("SPEAK510: UpdateSettingsFromDevice exception: {0}", exception));

                // Rethrows after logging, so callers see the failure; the AvailableSoftphones
                // setter instead swallows its exceptions.
                throw;
            }
        }

        /// <summary>
        /// Setter only. It replaces the list with the standard entry followed by the given
        /// softphones, then checks whether the stored guid is still among them. If it is not, a
        /// replacement is chosen and written to the device before the setting is rebuilt.
        /// SoftphoneInFocus is not touched here.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set 
            {
                if (usbDevice == null)
                {
                    return;
                }

                List<SoftphoneInfo> softphoneList = value;

                // Clearing and then adding the standard entry first keeps it at index 0 whatever
                // the caller passes.
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphoneElem in softphoneList)
                {
                    availableSoftphoneInfos.Add(softphoneElem);
                }

                try
                {
                    string guidString = device.GetStringParameter((int)IParameter.StringParameter.TARGETSOFTPHONEGUID);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(guidString);
                    }
                    catch (Exception exception)
                    {
                        Logger.Write("SPEAK510: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                    }

                    // The stored guid is kept when any entry has that id, including the standard
                    // softphone.
                    Boolean softphoneStillAvailable =
                        availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphoneInfo)
                { return (softphoneInfo.Id == spGuid); }).Any();

                    //
                    //    The guid is unknown.
                    //
                    if (!(softphoneStillAvailable))
                    {
                        SoftphoneInfo defaultLyncSoftphone =
                            availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphone) { return softphone.IsLyncSoftphone; })
                            .FirstOrDefault();

                        // MS_PID devices take the first entry flagged IsLyncSoftphone, or the
                        // standard softphone if there is none.
                        if (usbDevice.ProductId == MS_PID)
                        {
                            if (defaultLyncSoftphone != null)
                            {
                                spGuid = defaultLyncSoftphone.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Other devices try these choices in order. First comes any entry
                            // flagged IsSdkSoftphone. A Lync-flagged entry wins only if the caller
                            // passed exactly one softphone. Next is the first passed softphone not
                            // flagged IsLyncSoftphone, then a Lync entry, then the standard one.
                            // Example: passed [A (Lync), B] with no SDK entry has count 2, so the
                            // second branch is skipped and the loop picks B. Passed [A] alone
                            // picks A.
                            SoftphoneInfo unboundSdkSoftphone = availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphone) { return softphone.IsSdkSoftphone; }).FirstOrDefault();
                            if (unboundSdkSoftphone != null)
                            {
                                spGuid = unboundSdkSoftphone.Id;
                            }
                            else if (defaultLyncSoftphone != null && softphoneList.Count == 1)
                            {
                                spGuid = defaultLyncSoftphone.Id;
                            }
                            else if (softphoneList.Count > 0)
                            {
                                spGuid = Guid.Empty;
                                // Iterates the caller's list rather than availableSoftphoneInfos,
                                // so the standard entry is never picked by this loop.
                                foreach (SoftphoneInfo softphoneInfo in softphoneList)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }

                                // Still empty only when every passed softphone is flagged
                                // IsLyncSoftphone.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (defaultLyncSoftphone != null)
                                    {
                                        spGuid = defaultLyncSoftphone.Id;
                                    }
                                    else
                                    {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // Reached when the caller passed an empty list, leaving only the
                                // standard softphone.
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        // The device is written only when a replacement was chosen; a stored guid
                        // that still matches is left as it is.
                        usbDevice.SetParameter((int)IParameter.StringParameter.TARGETSOFTPHONEGUID, spGuid.ToString());
                    }

                    //
                    //    Update the setting
                    //
                    List<string> availableSoftphones =
                        (from preferredSoftphoneSettingGuidValue in availableSoftphoneInfos
                         select preferredSoftphoneSettingGuidValue.Name).ToList();

                    SoftphoneInfo currentSoftphone = availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphoneInfo) { return spGuid.Equals(softphoneInfo.Id); }).FirstOrDefault();
                    // After a replacement this lookup finds the chosen entry, because every
                    // candidate comes from availableSoftphoneInfos or is the standard guid held at
                    // index 0.
                    string selectedSoftphone = currentSoftphone != null ? currentSoftphone.Name : availableSoftphoneInfos[0].Name;

                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName,
                        preferredSoftphoneSettingHelp, true, false, false, true,
                        new ListSettingValue(availableSoftphones, selectedSoftphone));

                    UpdateSettingsGroups();
                }
                catch (Exception exception)
                {
                    // Device read or write failures are logged and not rethrown.
                    // availableSoftphoneInfos has already been replaced, but the setting may still
                    // hold the previous list.
                    Logger.Write("SPEAK510: Exception during initialization of preferred softphone: " + exception);
                }
            }
        }

        /// <summary>
        /// True from any SetSetting call until ApplySettings removes the id or
        /// UpdateSettingsFromDevice clears the list.
        /// </summary>
        public override Boolean HasUnsavedChanges()
        {
            return (unwrittenSettingIds.Count > 0);
        }

        /// <summary>
        /// Only the preferred softphone id is acted on: its selected name is mapped back to a guid,
        /// written to the device, and made the plugin's focus.
        /// </summary>
        public override void ApplySettings()
        {
            if (!HasUnsavedChanges())
            {
                return;
            }

            try
            {
                Guid guid;

                if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                {
                    var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                    // Matched by display name, so the first entry with that name wins; if none
                    // matches, the standard softphone guid is written.
                    SoftphoneInfo selectedInfo = availableSoftphoneInfos.Where(delegate(SoftphoneInfo softphoneInfo) { return softphoneInfo.Name == setting.Value; })
                        .FirstOrDefault();
                    guid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                    device.SetParameter((int)IParameter.StringParameter.TARGETSOFTPHONEGUID, guid.ToString());

                    pluginDevice.SoftphoneInFocus = guid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                    // Removed only after the device write succeeds; if an exception occurs, the id
                    // stays pending and the exception is rethrown.
                    unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                }
            }
            catch (Exception exception)
            {
                Logger.Write(String.Format("SPEAK510: ApplySettings exception: {0}", exception));
                throw;
            }
        }

        /// <summary>
        /// Unknown ids are logged and ignored. A known id is queued once, with no duplicates. Its
        /// Setting is rebuilt with the same metadata and the new value, and the groups are rebuilt
        /// so SettingsGroups shows the edit before ApplySettings runs.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("SPEAK510: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting oldSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled,
                                                                oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile,
                                                                newValue);

            UpdateSettingsGroups();
        }

        #endregion // Override Base Class

        #region Additional Functions

        /// <summary>
        /// Creates new group objects from the current dictionary entries on every call. USB devices
        /// get the preferred-softphone group plus four product entries; otherwise only the firmware
        /// version and part number are grouped.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // USB specific settings
            if (usbDevice != null)
            {
                softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, true,
                                                    new List<Setting>() { deviceSettings[preferredSoftphoneGuid] });


                productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, new List<Setting>()
                                                {
                                                    deviceSettings[audioNameGuid],
                                                    deviceSettings[fwVersionGuid],
                                                    deviceSettings[lyncCompliantGuid],
                                                    deviceSettings[skuNoGuid]
                                                });
            }
            else
            {
                productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, new List<Setting>()
                                                {
                                                    deviceSettings[fwVersionGuid],
                                                    deviceSettings[skuNoGuid]
                                                });
            }
        }

        #endregion // Additional Functions
    }
}
