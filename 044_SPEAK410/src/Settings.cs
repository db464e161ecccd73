/*
 * Exposes a device's settings as two groups: read-only product information text and a single
 * preferred-softphone list. The constructor reads device strings and seeds the softphone list with
 * a fixed standard entry. The AvailableSoftphones setter merges in the host's softphones, picks a
 * target when the stored one is unknown and writes it back. UpdateSettingsFromDevice reloads the
 * stored target, SetSetting records edits as pending, and ApplySettings writes the pending
 * softphone choice to two device parameters. Each change to deviceSettings is followed by
 * UpdateSettingsGroups, because Setting objects are replaced rather than edited and the groups
 * still hold the old ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace SPEAK410
{
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Compared with device.ProductId to choose the "Yes"/"No" text and which fallback rules
        /// the AvailableSoftphones setter uses.
        /// </summary>
        private const int MS_PID = 1040;

        /// <summary>
        /// Parameter id that holds the target softphone id as a Guid string; it is read and written
        /// as text.
        /// </summary>
        private const int TARGET_SOFTPHONE_GUID = 10005;
        /// <summary>
        /// Parameter id written with the bool from
        /// ConvertSoftphoneGuidToProprietaryTelephonyControl. Its presence in ProtectedParameterIds
        /// marks the preferred-softphone setting as protected.
        /// </summary>
        private const int PROPRIETARY_TELEPHONY_CONTROL = 2404;
        
        private const String standardSoftphoneName = "Standard softphone";

        /// <summary>
        /// Setting group names.
        /// </summary>
        private const String productInfoGroupName = "Product Information";
        private const String audioNameName = "Windows audio device name";
        private const String audioNameHelp = "The speakerphone name used in Windows applications. Make sure your softphone is using this speakerphone name.";
        private const String fwVersionName = "Firmware version";
        private const String fwVersionHelp = "The current firmware version in this device.";
        private const String lyncCompliantName = "Optimized for Microsoft Lync";
        private const String lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const String skuNoName = "Part number";
        private const String skuNoHelp = "Stock keeping unit number.";

        private const String softphoneGroupName = "Softphone (PC)";

        private const String preferredSoftphoneSettingName = "Preferred softphone";
        private const String preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the speakerphone. Other softphones and audio applications are still usable with the speakerphone.";

        /// <summary>
        /// Id of the standard entry, which is kept at index 0 of availableSoftphoneInfos and used
        /// as the target when no other choice applies.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("26CCB411-88ED-4D74-A573-87B14A907323");
        
        /// <summary>
        /// Group guids for product information settings.
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("173846D6-33FA-48F3-BB12-7840F8410F81");
        private readonly Guid audioNameGuid = new Guid("5C792F8E-617F-43BA-9531-0221C2D1046A");
        private readonly Guid fwVersionGuid = new Guid("B77028A7-02EF-4D46-81FC-415890482828");
        private readonly Guid lyncCompliantGuid = new Guid("A3C9D7B0-A019-4E44-844A-C7D08ACEA907");
        private readonly Guid skuNoGuid = new Guid("BB12877B-A704-43E3-B5A9-8137AB14B0D4");

        private readonly Guid softphoneGroupGuid = new Guid("C93010EF-5E1A-4C24-A8EA-BBC94790F48E");
        
        private readonly Guid preferredSoftphoneGuid = new Guid("33C1A093-EBE1-43E3-8E1E-A2BDFC8A02E5");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Current Setting per id. It must hold all five ids before UpdateSettingsGroups runs,
        /// since that method indexes them directly.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// Ids passed to SetSetting since the last UpdateSettingsFromDevice, each stored once. A
        /// non-empty list makes HasUnsavedChanges true.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// The standard entry comes first, then the host-supplied softphones in their given order.
        /// The index 0 fallbacks for the selected name rely on this order.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        /// <summary>
        /// False until UpdateSettingsFromDevice sets it from ProtectedParameterIds, so settings
        /// built before that call are disabled.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;

        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            // Starts empty; a caller may replace it. UpdateSettingsFromDevice and the
            // AvailableSoftphones setter read it.
            this.ProtectedParameterIds = new List<int>();

            String audioName = "N/A";
            String skuNoValue = "N/A";
            // Both reads share one try. If the first succeeds and the second throws, the audio
            // name keeps its value while the part number stays "N/A". An empty part number also
            // leaves "N/A".
            try
            {
                audioName = this.device.GetStringParameter(4);
                var skuNoFromDevice = device.GetStringParameter(5050);
                if (!String.IsNullOrEmpty(skuNoFromDevice))
                {
                    skuNoValue = skuNoFromDevice;
                }
            }
            catch (Exception exception)
            {
                Logger.Write("SPEAK410: Exception reading audio name: " + exception);
            }

            // Holds only the standard entry until the AvailableSoftphones setter runs, so the
            // first list offers one choice.
            availableSoftphoneInfos = new List<SoftphoneInfo>()
                                          {
                                              new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName }
                                          };

            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(this.device.ProductId == MS_PID ? "Yes" : "No"));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNoValue));

            // Element 0 is the standard name, so the initial selection is the standard softphone.
            var preferredSoftphoneSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(preferredSoftphoneSettingValues), preferredSoftphoneSettingValues[0]));

            // All five entries exist at this point, so the group build can index them.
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

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // Built on each call from the current group objects, with the softphone group first.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { this.softphoneGroup, this.productInfoGroup }); }
        }

        public override List<int> ProtectedParameterIds { get; set; }

        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var availableSoftphones = value;

                // The list is rebuilt from scratch, so repeated calls don't pile up entries. The
                // foreach runs outside the try, so a null value throws to the caller after the
                // list has been reset to the standard entry alone.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (var availableSoftphone in availableSoftphones)
                {
                    this.availableSoftphoneInfos.Add(availableSoftphone);
                }

                try
                {
                    // Read softphone identifier from device
                    String spGuidString = this.device.GetStringParameter(TARGET_SOFTPHONE_GUID);
                    // A missing or unparsable stored id is logged and leaves Guid.Empty. That
                    // matches no entry and so triggers the fallback below.
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(spGuidString);
                    }
                    catch (Exception exception)
                    {
                        Logger.Write("SPEAK410: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                    }

                    // The fallback runs only when the stored id is not in the merged list. A found
                    // id is kept and not rewritten.
                    bool softphoneInTheAvailableList = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    if (!softphoneInTheAvailableList)
                    {
                        // Read softphone identifier was not in the softphone list (because a new or not supported softphone might take the role as the softphone in focus)

                        var ucSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        // For the matching product id, the first IsLyncSoftphone entry wins, or
                        // else the standard entry. For other product ids, the first
                        // IsLyncSoftphone entry is taken when there is one.
                        if (this.device.ProductId == MS_PID)
                        {
                            // SPEAK410 speakerphone

                            if (ucSoftphoneInfo != null)
                            {
                                // UC softphone  available
                                spGuid = ucSoftphoneInfo.Id;
                            }
                            else
                            {
                                // No UC softphone - use standard
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Non SPEAK410 speakerphone

                            var miscLyncSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                            if (miscLyncSoftphoneInfo != null)
                            {
                                spGuid = miscLyncSoftphoneInfo.Id;
                            }
                            else if (ucSoftphoneInfo != null && availableSoftphones.Count == 1)
                            {
                                // UC softphone  available
                                spGuid = ucSoftphoneInfo.Id;
                            }
                            else if (availableSoftphones.Count > 0)
                            {
                                // Misc softphone  available 
                                foreach (SoftphoneInfo currentSoftphoneInfo in availableSoftphones)
                                {
                                    // This loop scans the host's list, not the merged one, so the
                                    // standard entry is never picked here. Example: host supplies
                                    // [A, B], neither flagged, stored id unknown: no flagged
                                    // entry, count 2 > 0, so A is chosen. An empty host list gives
                                    // the standard entry.
                                    if (!currentSoftphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = currentSoftphoneInfo.Id;
                                        break;
                                    }
                                }

                                // Default to UC softphone id if no non-UC softphone is installed
                                if (spGuid.Equals(Guid.Empty) && ucSoftphoneInfo != null)
                                {
                                    spGuid = ucSoftphoneInfo.Id;
                                }
                            }
                            else
                            {
                                // No softphones available - use standard
                                spGuid = standardSoftphoneGuid;
                            }
                        }

                        // Save new or default softphone to device
                        this.device.SetParameter(TARGET_SOFTPHONE_GUID, spGuid.ToString());
                    }

                    // The list setting offers every merged name. A target that is not in the list,
                    // such as Guid.Empty, shows the name at index 0, which is the standard entry.
                    var preferredSoftphoneSettingValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var spInFocus = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    String spInFocusName = spInFocus != null ? spInFocus.Name : this.availableSoftphoneInfos[0].Name;
                    // Protection here depends only on PROPRIETARY_TELEPHONY_CONTROL, while
                    // UpdateSettingsFromDevice also checks TARGET_SOFTPHONE_GUID. Enabled uses
                    // whatever preferredSoftphoneSettingEnabled holds at this point.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, ProtectedParameterIds.Contains(PROPRIETARY_TELEPHONY_CONTROL), false, true, new ListSettingValue(preferredSoftphoneSettingValues, spInFocusName));
                    this.UpdateSettingsGroups();
                    // Example: a target A that is neither standard nor flagged writes true; the
                    // standard id or the first flagged entry writes false. Any exception from the
                    // read onward is logged and swallowed, so the later steps are skipped but the
                    // merged list stays.
                    this.device.SetParameter(PROPRIETARY_TELEPHONY_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                }
                catch (Exception exception)
                {
                    Logger.Write("SPEAK410: Exception during initialization of HID interface: " + exception);
                }
            }
        }

        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("SPEAK410: UpdateSettingsFromDevice");
            // Pending edits are dropped before the read, so HasUnsavedChanges is false afterwards
            // even if the read fails.
            this.unwrittenSettingIds.Clear();

            try
            {
                // Device access is serialized on the plugin's lock. The null check is on
                // pluginDevice.device, while the calls go through the IDevice given to the
                // constructor.
                lock (this.pluginDevice.deviceAccessLock)
                {
                    if ((this.pluginDevice.device != null))
                    {
                        // When this parameter is unsupported, the preferred-softphone setting is
                        // left as it was.
                        if (this.device.IsParameterSupported(TARGET_SOFTPHONE_GUID))
                        {
                            // As in the AvailableSoftphones setter, an unparsable stored id is
                            // logged and leaves spGuid as Guid.Empty.
                            String spGuidString = this.device.GetStringParameter(TARGET_SOFTPHONE_GUID);
                            Guid spGuid = Guid.Empty;
                            try
                            {
                                spGuid = new Guid(spGuidString);
                            }
                            catch (Exception exception)
                            {
                                Logger.Write("SPEAK410: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                            }
                            // Protecting either parameter both disables the setting and marks it
                            // protected.
                            var protectedSettingValue = (ProtectedParameterIds.Contains(PROPRIETARY_TELEPHONY_CONTROL) || ProtectedParameterIds.Contains(TARGET_SOFTPHONE_GUID));
                            preferredSoftphoneSettingEnabled = !protectedSettingValue;
                            var preferredSoftphoneSettingValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                            var spInFocus = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                            String spInFocusName = spInFocus != null ? spInFocus.Name : this.availableSoftphoneInfos[0].Name;
                            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, protectedSettingValue, false, true, new ListSettingValue(preferredSoftphoneSettingValues, spInFocusName));
                            // SoftphoneInFocus is set and announced only when the stored id
                            // differs, so a refresh with no change raises no notification.
                            if (this.pluginDevice.SoftphoneInFocus != spGuid)
                            {
                                this.pluginDevice.SoftphoneInFocus = spGuid;
                                this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            }
                        }
                        Logger.Write("SPEAK410: UpdateSettingsFromDevice done");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("SPEAK410: UpdateSettingsFromDevice exception: {0}", ex));
                // The exception is logged and rethrown, so the group rebuild below is skipped on
                // failure.
                throw;
            }

            this.UpdateSettingsGroups();
        }

        public override bool HasUnsavedChanges()
        {
            // Counts every id given to SetSetting, including read-only product information ids,
            // which ApplySettings never clears.
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// No setting here is built with CanInvoke true, so there is nothing to invoke.
        /// </summary>
        public override void Invoke(Guid id)
        {
        }

        public override void ApplySettings()
        {
            Logger.Write(String.Format("SPEAK410: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));

            if (!this.HasUnsavedChanges())
            {
                // No changes was made to any device settings
                return;
            }

            try
            {
                lock (this.pluginDevice.deviceAccessLock)
                {
                    if ((this.pluginDevice.device != null))
                    {
                        // Only the preferred softphone is written; other pending ids stay in the
                        // list.
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                // The choice is matched back by name, so the first entry with that
                                // name wins, and a name that no entry has falls back to the
                                // standard id. Example: selecting the standard name gives
                                // standardSoftphoneGuid and a telephony control value of false.
                                var selectedInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                                var spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                                // The target id is stored before the flag. The flag is computed
                                // against the current availableSoftphoneInfos.
                                this.device.SetParameter(TARGET_SOFTPHONE_GUID, spGuid.ToString());
                                this.device.SetParameter(PROPRIETARY_TELEPHONY_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                                this.pluginDevice.SoftphoneInFocus = spGuid;
                            }
                            // The notification and the clearing of the pending id happen even when
                            // the value is not a ListSettingValue, in which case nothing is
                            // written.
                            this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            this.unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }
                        Logger.Write("SPEAK410: ApplySettings done -> NotifyPropertyChanged");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("SPEAK410: ApplySettings exception: {0}", ex));
                // The exception is rethrown after logging. The pending id stays, so a later call
                // tries again.
                throw;
            }
        }

        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("SPEAK410: Change setting {0}", id));
            // Unknown ids are logged and ignored without becoming pending.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("SPEAK410: Setting '{0}' does not exist in the plugin", id));
                return;
            }
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            var setting = deviceSettings[id];
            // The Setting is rebuilt with its old metadata and the new value. Any
            // IBaseSettingValue is accepted here; ApplySettings writes only a ListSettingValue.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            // The groups still hold the old Setting objects, so they are rebuilt to show the new
            // one.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Rebuilds the settings groups from the current device settings.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // New groups are created on each call, so collections returned earlier by
            // SettingsGroups keep showing the previous settings.
            var softphoneGroupSettings = new List<Setting> { deviceSettings[preferredSoftphoneGuid] };
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, true, softphoneGroupSettings);
         
            var productInfoGroupSettings = new List<Setting> { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid], deviceSettings[skuNoGuid] };
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, productInfoGroupSettings);
        }

        /// <summary>
        /// Returns false for the standard id or the first IsLyncSoftphone entry's id, and true for
        /// any other id, Guid.Empty included. Example: with the merged list [standard, L flagged,
        /// A], L gives false and A gives true.
        /// </summary>
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var ucSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            if (spGuid.Equals(standardSoftphoneGuid) || (ucSoftphoneInfo != null && spGuid.Equals(ucSoftphoneInfo.Id)))
            {
                return false; // Standard softphone or UC softphone
            }
            return true; // Any other softphone
        }
    }
}
