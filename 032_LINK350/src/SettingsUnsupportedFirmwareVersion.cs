using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using DeviceApi;
using DevicePluginInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DevicePluginInterface.Settings;

namespace LINK350
{
    internal class SettingsUnsupportedFirmwareVersion : SettingsBase
    {
        // Guids for settings scenarios
        private readonly Guid standardSoftphoneGuid = new Guid("D4C7BBAB-D159-4DF5-B808-6E22A1F69156");
        private readonly Guid noneSoftphoneGuid = new Guid("30454D2A-26FA-48DF-A9AB-1C2853E8A5A8");
        private readonly Guid productInfoGroupGuid = new Guid("E8FEEA05-F6CC-41C8-838D-9F982526992B");
        private readonly Guid audioNameGuid = new Guid("C6E65B3D-03FA-4FFE-AB18-3F7478CFD256");
        private readonly Guid fwVersionGuid = new Guid("43EAF628-85B1-451D-9855-3B18D70CAD03");
        private readonly Guid lyncCompliantGuid = new Guid("D15AF8AE-0A9F-42D8-A913-51A98F45F71F");
        private readonly Guid skuNoGuid = new Guid("978D4FFF-4B67-4E02-ABF6-EB5214B5E147");
        private readonly Guid softphoneGroupGuid = new Guid("E0E1FD70-DC43-4371-9C4E-767CF70E0284");
        private readonly Guid preferredSoftphoneGuid = new Guid("5228FB96-19D2-406E-8443-C69F8E53C271");

        // Settings group names
        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName = "None (Audio only)";
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "Version of the software running in the device.";

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private const string softphoneGroupName = "Softphone (PC)";

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        // Device parameter ids
        private const int lineIdParameter = 4;
        private const int skuNumberParameter = 5050;
        private const int servicePackParameter = 3500;
        private const int preferredSoftphoneGuidParameter = 10005;

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        // This dictionary holds the device settings of the plugin.
        // Changing settings should be done through the use of the dictionary function.
        // It's is also changed in UpdateSettingsFromDevice(), which is called when the plugin is started, or the settings are refreshed.
        private readonly Dictionary<Guid, Setting> deviceSettings;

        // These settings are changed during runtime, and should be written to the device when the user applies the changes to them.
        private readonly List<Guid> unwrittenSettingIds;

        // This list contains the softphones the HeadsetConnector can interact with.
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;

        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        public SettingsUnsupportedFirmwareVersion(IDevice device, PluginDevice pluginDevice)
        {
            // "N/A" stays visible if reading the device fails; fwVersion stays empty, which shows
            // as "x.y.z ()".
            string skuNo = "N/A";
            string fwVersion = string.Empty;
            string audioName = "N/A";
            this.device = device;
            this.pluginDevice = pluginDevice;
            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();
            this.availableSoftphoneInfos = new List<SoftphoneInfo>
                                    {
                                        new SoftphoneInfo() { Id = this.standardSoftphoneGuid, Name = standardSoftphoneName }
                                    };
            // All three reads share one try, so a failure leaves later values at their defaults
            // while earlier ones are kept.
            try
            {
                audioName = device.GetStringParameter(lineIdParameter);
                skuNo = device.GetStringParameter(skuNumberParameter);
                fwVersion = Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(servicePackParameter));
            }
            catch (Exception ex)
            {
                Logger.Write("LINK350: SettingsUnsupportedFirmwareVersion constructor exception: " + ex);
            }

            // Fill dictionary of all available settings
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            // ToString(3) shows only major.minor.build; the service pack string from parameter
            // servicePackParameter follows in parentheses.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(String.Format("{0} ({1})", device.FirmwareVersion.ToString(3), fwVersion)));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.ProductId == MS_PID ? "Yes" : "No"));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            List<string> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // Before AvailableSoftphones is set the list holds only the standard softphone, so
            // index 0 is always valid here.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(new List<string>(softphoneNames), softphoneNames[0]));

            // Must run last, since the groups read every deviceSettings entry by key and a missing
            // one would throw.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Always false: this class stands in for devices whose firmware is too old for full
        /// settings.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // The softphone group is listed first so it appears above product information.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { this.softphoneGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Update the settings set in the device.
        /// This may for instance be done in case the user have changed the settings via the industrial design.
        /// The new settings are sent to the UC layer using the device.NotifyPropertyChanged() method.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK350: UpdateSettingsFromDevice");

            // Update the unwritten settings.
            this.unwrittenSettingIds.Clear();

            try
            {
                // Preferred softphone
                var preferredSoftphoneGuidString = device.GetStringParameter(preferredSoftphoneGuidParameter);
                // A malformed string is logged and leaves Guid.Empty, as in AvailableSoftphones,
                // so the first entry (the standard softphone) is shown below.
                var preferredSoftphoneGuid = Guid.Empty;
                try
                {
                    preferredSoftphoneGuid = new Guid(preferredSoftphoneGuidString);
                }
                catch (Exception ex)
                {
                    Logger.Write("LINK350: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                }

                var softphoneNames = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                var softphoneName = availableSoftphoneInfos.Where(softphoneInfo => preferredSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                // An unknown stored Guid is shown as the first entry (the standard softphone) but
                // is still pushed to SoftphoneInFocus below unchanged.
                var selectedName = softphoneName != null ? softphoneName.Name : this.availableSoftphoneInfos[0].Name;
                this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(softphoneNames, selectedName));

                // Notifies only on a real change so listeners are not triggered on every refresh.
                if (this.pluginDevice.SoftphoneInFocus != preferredSoftphoneGuid)
                {
                    // This config file value is the value that tells the Headset Connector feature plugin which softphone to track.
                    this.pluginDevice.SoftphoneInFocus = preferredSoftphoneGuid;
                    this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                }

                // We could have added or removed items to the settings not only for the potential state changed, so update.
                UpdateSettingsGroups();

                this.pluginDevice.NotifyPropertyChanged("Settings");

                Logger.Write("LINK350: UpdateSettingsFromDevice done");
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("LINK350: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }
        }

        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // Update list of softphones
                List<SoftphoneInfo> availableSoftphones = value;
                // The list is rebuilt on every assignment in the fixed order standard, supplied
                // softphones, then "None"; index 0 is always the standard softphone, which other
                // methods rely on as their fallback.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = this.standardSoftphoneGuid, Name = SettingsUnsupportedFirmwareVersion.standardSoftphoneName });
                foreach (var softphone in availableSoftphones)
                {
                    this.availableSoftphoneInfos.Add(softphone);
                }
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = this.noneSoftphoneGuid, Name = noneSoftphoneName });

                // Failures here are only logged, so the softphone list above stays updated even
                // when the device cannot be read or written.
                try
                {
                    //
                    // Begin of special handling of MS_PID.
                    //
                    // Why is this done here? In firmware 2.9.3.0, when the preferred softphone guid parameter is set to
                    // 00000000-0000-0000-0000-000000000000, the HeadsetConnector assigns the first available softphone.
                    // But firmware 2.9.5.1 has a new heurestics, which means that HeadsetConnector will never assign a softphone
                    // based on us setting the preferred softphone guid parameter to 00000000-0000-0000-0000-000000000000. We must
                    // therefore explicitly set one.
                    //
                    // But the HeadsetConnector will assign a softphone only if it is an SDK softphone. A direct connect softphone
                    // will not suffice. If we do not set an initial assigned softphone, a headset will turn off (headsetOnline =
                    // false) as soon as the user connects to, for instance, using Skype with a SKYPE_PID headset.
                    //
                    // The HeadsetConnector heuristics assigns the first softphone from its list. Since we (in the plugin) has
                    // control over that list, we could have arrange it so that we assign the indended softphone - to the same
                    // effect as when we explicitly assign one.
                    //
                    // In this settings class, we do not control the HeadsetConnector's softphone list. Since HeadsetConnector
                    // assigns a certain softphone, we must do the same because we must be in control. At any one time, there
                    // must be one and only one softphone that is marked by the device as being highlighted.
                    //
                    Guid spGuid = Guid.Empty;
                    // Starts as Guid.Empty so that an unreadable or malformed stored value falls
                    // through to the reassignment below instead of aborting the whole softphone
                    // setup.
                    var spGuidString = this.device.GetStringParameter(preferredSoftphoneGuidParameter);
                    try
                    {
                        spGuid = new Guid(spGuidString);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("LINK350: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }
                    // Reassign only when the device's stored preference names none of the
                    // softphones now listed, including the standard and "None" entries added
                    // above, so a valid user choice is never overwritten.
                    if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                    {
                        var lyncSoftphoneFound = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        // For MS_PID devices the Lync softphone wins, falling back to the standard
                        // softphone; SDK and other softphones are not considered on this path.
                        if (device.ProductId == MS_PID)
                        {
                            // For 2.9.5.1: By setting the preferred softphone guid parameter to 00000000-0000-0000-0000-000000000000, we get Skype when Skype for Business is started.
                            // Switching back to Skype for Business once Skype is stopped, requires more code if we are to support Skype.
                            // If we set the preferred softphone guid parameter to standardSoftphoneGuid, then make the Settings class aware, we
                            // will not get Skype when starting Lync - although the device still receives the change notification about Skype starting.
                            //
                            // For other firmware versions and currently supported headsets, there will be some undesired softphone change when Lync is starting.
                            // This is remedied in other firmware releases.
                            spGuid = lyncSoftphoneFound != null ? lyncSoftphoneFound.Id : this.standardSoftphoneGuid;
                        }
                        else
                        {
                            // Outside MS_PID the first SDK softphone is preferred, since only an
                            // SDK softphone is assigned by the HeadsetConnector and a direct
                            // connect one would leave the headset offline.
                            var sdkSoftphoneFound = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (sdkSoftphoneFound != null)
                            {
                                spGuid = sdkSoftphoneFound.Id;
                            }
                            else if (lyncSoftphoneFound != null && availableSoftphones.Count == 1)
                            {
                                // This scenario is for instance when only Skype is present at first activation after powered off period
                                spGuid = lyncSoftphoneFound.Id;
                            }
                            else if (availableSoftphones.Count > 0)
                            {
                                // Assign first found preferred softphone, in order to mimic the HeadsetConnector heuristic.
                                spGuid = Guid.Empty;
                                foreach (var softphoneInfo in availableSoftphones)
                                {
                                    // Skips Lync softphones so the first non-Lync entry is chosen;
                                    // Lync is used only if every supplied softphone is Lync.
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }
                                // Still empty means every supplied softphone was Lync, or the only
                                // non-Lync ones carry an empty Id.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphoneFound != null)
                                    {
                                        spGuid = lyncSoftphoneFound.Id;
                                    }
                                    else
                                    {
                                        spGuid = this.standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                spGuid = this.standardSoftphoneGuid;
                            }
                        }
                        // Written back so that the device highlights exactly one softphone;
                        // without this the device could keep a preference that matches nothing in
                        // the list.
                        this.device.SetParameter(preferredSoftphoneGuidParameter, spGuid.ToString());
                    }
                    //
                    // End of special handling of MS_PID.
                    //

                    // Initialize preferred softphone
                    var softphoneNames = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    // Builds the list from the rebuilt softphones so new entries show up; if
                    // spGuid matches nothing, the standard softphone at index 0 is shown as
                    // selected.
                    var softphoneName = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var selectedName = softphoneName != null ? softphoneName.Name : availableSoftphoneInfos[0].Name;
                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(softphoneNames, selectedName));
                    UpdateSettingsGroups();
                }
                catch (Exception ex)
                {
                    Logger.Write("LINK350: Exception during initialization of preferred softphone: " + ex);
                }
            }
        }

        /// <summary>
        /// Determine whether there are un-saved overrides.
        /// </summary>
        /// <returns>True if there are unsaved changes.</returns>
        public override bool HasUnsavedChanges()
        {
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Apply the settings, using the device.SetParameter() method.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("LINK350: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));

            if (!this.HasUnsavedChanges())
            {
                return;
            }

            try
            {
                // Transmit settings changes to device
                if (this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                {
                    // Preferred softphone
                    var setting = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;
                    // Matches by display name, so two softphones with the same name resolve to the
                    // first one in the list.
                    var selectedSoftphoneInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                    Guid preferredSoftphoneGuid = selectedSoftphoneInfo != null ? selectedSoftphoneInfo.Id : this.standardSoftphoneGuid;
                    // The device is written before SoftphoneInFocus and the pending flag are
                    // updated; if the write throws, the setting stays pending and can be applied
                    // again.
                    this.device.SetParameter(preferredSoftphoneGuidParameter, preferredSoftphoneGuid.ToString());

                    this.pluginDevice.SoftphoneInFocus = preferredSoftphoneGuid;
                    this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    this.unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("LINK350: ApplySettings exception: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Set a single setting, using an Id from this class (the full collection of available settings).
        /// </summary>
        /// <param name="id">The unique GUID identifying a setting.</param>
        /// <param name="newValue">The new value to assign to the setting.</param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("LINK350: Change setting {0}", id));

            if (!this.deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("LINK350: Setting '{0}' does not exist in the plugin", id));
                // Unknown ids are ignored without marking anything pending, so they never cause a
                // device write.
                return;
            }

            // Kept free of duplicates so HasUnsavedChanges counts each changed setting once.
            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            Setting oldSetting = this.deviceSettings[id];
            // Only the value changes; all flags are copied from the old setting because Setting is
            // rebuilt rather than modified.
            this.deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);
            // Groups hold Setting references taken at build time, so they must be rebuilt after
            // every replacement in deviceSettings or they show stale values.
            UpdateSettingsGroups();
        }

        private void UpdateSettingsGroups()
        {
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, SettingsUnsupportedFirmwareVersion.softphoneGroupName, null, true, new List<Setting>() { this.deviceSettings[this.preferredSoftphoneGuid] });
            // The product information group is built with false where the softphone group uses
            // true; its four entries are the read-only texts filled in the constructor.
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, SettingsUnsupportedFirmwareVersion.productInfoGroupName, null, false, new List<Setting>() { this.deviceSettings[this.audioNameGuid], this.deviceSettings[this.fwVersionGuid], this.deviceSettings[this.lyncCompliantGuid], this.deviceSettings[this.skuNoGuid] });
        }
    }
}
