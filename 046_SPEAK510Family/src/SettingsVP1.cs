/*
 * Keeps the settings table for a SPEAK510 device, one Setting per Guid in deviceSettings. The
 * constructor reads static product data and seeds every entry, UpdateSettingsFromDevice refreshes
 * the editable values, SetSetting stores edits and marks them in unwrittenSettingIds, and
 * ApplySettings writes only those pending ids back. After each change, UpdateSettingsGroups
 * rebuilds the groups that SettingsGroups filters and orders. The update and apply paths touch the
 * device under pluginDevice.deviceAccessLock. The AvailableSoftphones setter merges the host's
 * softphone list with a built-in standard entry and, on USB devices, picks a target softphone when
 * the stored one is unknown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace SPEAK510Family
{
    internal class SettingsVP1 : SettingsBase
    {
        /// <summary>
        /// Name of the built-in entry. Both the constructor and the AvailableSoftphones setter put
        /// it first in availableSoftphoneInfos, so index 0 is the fallback selection.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        // Product information settings
        private const string productInfoGroupName = "Product Information";
        private const string audioNameName = "Windows audio device name (USB)";
        private const string audioNameHelp = "The speakerphone name used in Windows applications. Make sure your softphone is using this speakerphone name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync (USB)";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        // Headset settings
        private const string headsetGroupName = "Speakerphone";
        private const string voiceControlSettingName = "Voice guidance";
        private const string voiceControlSettingHelp = "Voice guidance provides speech based information about speakerphone state and can guide you through e.g. Bluetooth pairing.";

        // Softphone settings
        private const string softphoneGroupName = "Softphone (PC)";
        private const string preferredSoftphoneSettingName = "Preferred softphone (USB)";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will be automatically used when a call is initiated using the Fabrikam speakerphone. The speakerphone will still be usable with other softphones, and audio applications.";
        /// <summary>
        /// This protected-parameter id, not a SPEAK510Defs parameter, decides whether the preferred
        /// softphone setting is editable.
        /// </summary>
        private const int preferredSoftphoneProtectedParameterId = 5057;
        
        // Bluetooth settings
        private const string bluetoothGroupName = "Bluetooth";

        private const string clearPairingListSettingName = "Clear pairing list";
        private const string clearPairingListSettingHelp = "Push to clear the list of all devices that have been paired with the speakerphone.";

        // Bluetooth custom name settings
        private const int customNameMinLength = 1;
        /// <summary>
        /// These length bounds go into every TextSettingValue built for the custom Bluetooth name,
        /// both at construction and on refresh.
        /// </summary>
        private const int customNameMaxLength = 25;
        private const string customNameRegex = "";
        private const string customNameRegexErrorMessage = "";
        private const string customNameSettingName = "Device name";
        private const string customNameSettingHelp = "Create a Bluetooth device name for the speakerphone.";
        /// <summary>
        /// device serves all parameter reads and writes. usbDevice is the same object cast to
        /// IDevice, and it is null when that interface is absent; that null hides the USB-only rows
        /// and skips softphone selection.
        /// </summary>
        private readonly IDeviceBase device;
        private readonly IDevice usbDevice;
        /// <summary>
        /// Shared object that holds the access lock, the device presence check, SoftphoneInFocus
        /// and CustomName. This class updates those after its reads and writes.
        /// </summary>
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Current Setting per Guid. Entries are replaced with new Setting objects rather than
        /// edited, so the groups must be rebuilt after every replacement.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids edited through SetSetting but not yet written. UpdateSettingsFromDevice clears the
        /// list, and ApplySettings removes each id as it writes it.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        private List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Collects the ids passed to ProtectedParameterIds without duplicates. No code in this
        /// class removes entries.
        /// </summary>
        private List<int> protectedParameterIds;

        // Product Information
        private readonly Guid audioNameGuid = new Guid("8A33ADA9-51A9-41B1-91E0-E25CE69283A0");
        /// <summary>
        /// These fixed Guids are the keys into deviceSettings and the ids the host passes to
        /// SetSetting and Invoke.
        /// </summary>
        private readonly Guid fwVersionGuid = new Guid("F8F46F30-12DE-4752-9BD9-490404E95DB2");
        private readonly Guid lyncCompliantGuid = new Guid("56C6F4A4-788F-42B5-9756-001A8F213758");
        private readonly Guid skuNoGuid = new Guid("2028E7FB-0BD1-4144-BE75-411D42D55526");

        // Headset
        private SettingsGroup productInfoGroup;
        private SettingsGroup headsetGroup;
        private readonly Guid voiceControlGuid = new Guid("4E2FA873-89CD-4A85-BD20-05D4AAC93A3F");
        /// <summary>
        /// The enabled flags start false and change only in UpdateSettingsFromDevice, so the
        /// settings created by the constructor are disabled until the first refresh.
        /// </summary>
        private bool voiceControlSettingEnabled;

        private SettingsGroup softphoneGroup;
        private readonly Guid preferredSoftphoneGuid = new Guid("D813C1A2-B44C-4A0F-9EC2-12C8A2A8C6B8");
        private bool preferredSoftphoneSettingEnabled;

        // Bluetooth settings
        private SettingsGroup bluetoothGroup;
        private readonly Guid clearPairingListGuid = new Guid("C92EAF35-6CEA-4D1F-9ACD-875131FED93B");
        private Guid customNameGuid = new Guid("83BD44CC-173A-4460-A277-55167793E21B");
        private bool customNameSettingEnabled;

        /// <summary>
        /// Reads the static product values once and creates a Setting for every Guid that
        /// UpdateSettingsGroups looks up, then builds the groups. Editable settings start with
        /// defaults that UpdateSettingsFromDevice replaces with device readings.
        /// </summary>
        public SettingsVP1(IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;
            // The as cast yields null for a device without IDevice, and that null is checked
            // throughout the class.
            this.usbDevice = device as IDevice;
           
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            protectedParameterIds = new List<int>();

            // Create or update settings

            // get audio name
            string audioName = "N/A";
            string proprietaryEurAudioName = "N/A";
            // Any exception while reading these parameters is logged and leaves both values at
            // N/A, so construction carries on.
            try
            {
                // The proprietary name is read only when the device reports that parameter.
                if (device.IsParameterSupported(SPEAK510Defs.PROPRIETARY_EUR_ED_NAME_PARAM_UID))
                {
                    proprietaryEurAudioName = device.GetStringParameter(SPEAK510Defs.PROPRIETARY_EUR_ED_NAME_PARAM_UID);
                }
                // The SKU is read unconditionally. A null or empty result keeps N/A.
                string sku = device.GetStringParameter(SPEAK510Defs.SKU_PARAM_UID);
                if (!string.IsNullOrEmpty(sku))
                {
                    audioName = sku;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("SPEAK510: Exception reading audio name: " + ex);
            }

            // Set up the available list of softphones
            availableSoftphoneInfos = new List<SoftphoneInfo> 
            { 
                new SoftphoneInfo {Id = standardSoftphoneGuid, Name = standardSoftphoneName} 
            };

            // "Product Information"
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp,
                                                    true, false, false, false,
                                                    new StaticTextSettingValue(proprietaryEurAudioName));

            // Read-only rows use the Setting argument order seen in SetSetting: enabled, not
            // protected, not invocable, not in the configuration file. The firmware version is
            // formatted with its first three fields.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp,
                                                        true, false, false, false,
                                                        new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));

            // The Lync row exists only for USB devices and reads Yes when ProductId equals MS_PID.
            // UpdateSettingsGroups reads this key under the same usbDevice check, so the two
            // conditions must stay matched.
            if (usbDevice != null)
            {
                deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp,
                                                                true, false, false, false,
                                                                new StaticTextSettingValue(usbDevice.ProductId == MS_PID ? "Yes" : "No"));
            }

            // The part-number row shows the SKU read above, while the audio-name row shows the
            // proprietary name.
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp,
                                                    true, false, false, false,
                                                    new StaticTextSettingValue(audioName));



            // "Speakerphone"
            deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp,
                                                    voiceControlSettingEnabled, false, false, true,
                                                    new BoolSettingValue(false) /* some dummy value */ );

            // "Softphone (PC)"
            var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // Starts with the standard softphone as the only choice and as the selection. The
            // ListSettingValue gets its own copy of the names list. AvailableSoftphones and
            // UpdateSettingsFromDevice later replace this Setting with the full list.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                                                        preferredSoftphoneSettingEnabled, false, false, true,
                                                        new ListSettingValue(new List<string>(availableSoftphoneNames), availableSoftphoneNames[0]) /* some dummy value */);

            // "Bluetooth"
            if (device.IsParameterSupported(SPEAK510Defs.PAIRING_ENTRY_DELETE_PARAM_UID))
            {
                // Created only when the device supports the pairing-delete parameter. It is the
                // one setting built as invocable, and Invoke sends the delete command for it.
                deviceSettings[clearPairingListGuid] = new Setting(clearPairingListGuid, clearPairingListSettingName, clearPairingListSettingHelp,
                                                        true, false, true, false,
                                                        new ButtonSettingValue("Clear"));
            }

            // Always created, even for non-USB devices, because UpdateSettingsGroups adds it to
            // the Bluetooth group unconditionally.
            deviceSettings[customNameGuid] = new Setting(customNameGuid, customNameSettingName, customNameSettingHelp,
                customNameSettingEnabled, false, false, true,
                new TextSettingValue("", customNameMinLength, customNameMaxLength, customNameRegex, customNameRegexErrorMessage) /* some inital values that matches the updated values in UpdateSettingsFromDevice */ );

            // Must run after all entries exist, because UpdateSettingsGroups indexes
            // deviceSettings directly and a missing key throws KeyNotFoundException.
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
        /// Builds a new list on every read, in the fixed order Speakerphone, Softphone, Bluetooth,
        /// Product Information. Groups that are null or empty are skipped; softphoneGroup is null
        /// for non-USB devices.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get 
            {
                List<SettingsGroup> settingsGroups = new List<SettingsGroup>();

                if (headsetGroup != null && headsetGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(headsetGroup);
                }

                if (softphoneGroup != null && softphoneGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(softphoneGroup);
                }

                if (bluetoothGroup != null && bluetoothGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(bluetoothGroup);
                }

                if (productInfoGroup != null && productInfoGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(productInfoGroup);
                }

                return new ReadOnlyCollection<SettingsGroup>(settingsGroups);
            }
        }

        /// <summary>
        /// Re-reads voice control, the target softphone and the custom name under the device lock,
        /// and replaces their Settings. Edits that were not yet applied are discarded by the Clear
        /// below.
        /// </summary>
        public override void UpdateSettingsFromDevice()     // defines the mapping of the setting to the device, where all the guids are the key into the respective structures
        {
            Logger.Write("SPEAK510: UpdateSettingsFromDevice");
            // Clearing first means that HasUnsavedChanges is false afterwards, even when the
            // device is absent and nothing is read.
            unwrittenSettingIds.Clear();
            
            try
            {
                // Lock device while updating settings
                lock (pluginDevice.deviceAccessLock)
                {
                    // With no device attached, nothing is read, but the groups are still rebuilt
                    // at the end.
                    if (pluginDevice.device != null)
                    {
                        // Headset
                        var voiceControl = device.GetBooleanParameter(SPEAK510Defs.VOICE_CONTROL_PARAM_UID); 

                        // A protected parameter gives a setting that is disabled and flagged as
                        // protected.
                        var isVoiceControlProtected = protectedParameterIds.Contains(SPEAK510Defs.VOICE_CONTROL_PARAM_UID);
                        voiceControlSettingEnabled = !isVoiceControlProtected;
                        deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp,
                                                                voiceControlSettingEnabled,
                                                                isVoiceControlProtected, false, true,
                                                                new BoolSettingValue(voiceControl));

                        // Softphone settings  
                        if (device.IsParameterSupported(SPEAK510Defs.TARGET_SOFTPHONE_GUID_PARAM_UID))
                        {
                            // Only devices that report the target softphone parameter refresh the
                            // softphone setting; others keep the current list and selection.
                            var bla = device.GetStringParameter(SPEAK510Defs.TARGET_SOFTPHONE_GUID_PARAM_UID);
                            // A string that is not a GUID is logged and leaves spGuid as
                            // Guid.Empty, so the rest of the update goes on.
                            Guid spGuid = Guid.Empty;
                            try
                            {
                                spGuid = new Guid(bla);
                            }
                            catch (Exception exception)
                            {
                                Logger.Write("SPEAK510: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                            }
                            preferredSoftphoneSettingEnabled = !protectedParameterIds.Contains(preferredSoftphoneProtectedParameterId);
                            // The Guid is mapped back to a name. An unknown Guid, or Guid.Empty
                            // after a failed parse, selects the first entry, the standard
                            // softphone.
                            var preferredSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                            var softphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).FirstOrDefault();
                            var preferredSoftphoneName = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;
                            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                                                                    preferredSoftphoneSettingEnabled,
                                                                    false, false, true,
                                                                    new ListSettingValue(preferredSoftphoneNames, preferredSoftphoneName));
                            
                            // Focus changes and the notification fires only when the value
                            // differs, which avoids redundant events. A parse failure sets focus
                            // to Guid.Empty.
                            if (pluginDevice.SoftphoneInFocus != spGuid)
                            {
                                pluginDevice.SoftphoneInFocus = spGuid;
                                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            }
                            
                        }

                        // BT Device name settings (custom name)
                        string nameValue = device.GetStringParameter(SPEAK510Defs.LOCAL_NAME_UV_PARAM_UID); 
                        var isCustomNameProtected = protectedParameterIds.Contains(SPEAK510Defs.LOCAL_NAME_UV_PARAM_UID);
                        customNameSettingEnabled = !isCustomNameProtected;
                        // CustomName mirrors the device value whether or not the setting is
                        // protected.
                        pluginDevice.CustomName = nameValue;

                        deviceSettings[customNameGuid] = new Setting(customNameGuid, customNameSettingName, customNameSettingHelp,
                                                                     customNameSettingEnabled,
                                                                     isCustomNameProtected, false, true,
                                                                     new TextSettingValue(nameValue, customNameMinLength, customNameMaxLength, customNameRegex, customNameRegexErrorMessage));
                        Logger.Write("SPEAK510: UpdateSettingsFromDevice done");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("SPEAK510: UpdateSettingsFromDevice exception: {0}", ex));
                // The rethrow keeps the original stack trace, and UpdateSettingsGroups below is
                // then skipped.
                throw;
            }
            
            UpdateSettingsGroups();
        }

        /// <summary>
        /// True while any edit made through SetSetting remains unwritten.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }
        
        public override void Invoke(Guid id)
        {
            try
            {
                // Only the clear-pairing-list id acts, and only on USB devices; other ids are
                // ignored. Errors are logged and rethrown.
                if (id == clearPairingListGuid && usbDevice != null)
                {
                    device.SendCommand(SPEAK510Defs.PAIRING_ENTRY_DELETE_CMD_UID);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("SPEAK510: Inkvoke got exception: {0}", ex));
                throw;
            }
        }
        
        /// <summary>
        /// Writes only the ids that are pending. Each id is removed right after its write, so an
        /// exception part-way through leaves the remaining ids pending for a later call.
        /// </summary>
        public override void ApplySettings()        // send all the updated settings to the device
        {
            Logger.Write(string.Format("SPEAK510: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            // Returns before taking the lock when nothing is pending.
            if (!HasUnsavedChanges())
            {
                return;
            }

            try
            {
                // Lock device while updating settings
                lock (pluginDevice.deviceAccessLock)
                {
                    // With no device attached, nothing is written and every id stays pending.
                    if (pluginDevice.device != null)
                    {
                        // Headset
                        if (unwrittenSettingIds.Contains(voiceControlGuid))
                        {
                            var setting = deviceSettings[voiceControlGuid].Value as BoolSettingValue;
                            device.SetParameter(SPEAK510Defs.VOICE_CONTROL_PARAM_UID, setting.Value);
                            unwrittenSettingIds.Remove(voiceControlGuid);
                        }

                        // Softphone
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            // The list value is a name, so the Guid is recovered by matching
                            // names. If no entry has that name, for example because the list was
                            // replaced after the edit, the standard softphone's Guid is written.
                            var matchingSoftphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                            Guid spGuid = matchingSoftphone != null ? matchingSoftphone.Id : standardSoftphoneGuid;

                            // The Guid is written as a string, together with the boolean
                            // telephony-control flag derived from the same Guid.
                            device.SetParameter(SPEAK510Defs.TARGET_SOFTPHONE_GUID_PARAM_UID, spGuid.ToString());
                            device.SetParameter(SPEAK510Defs.DEFAULT_SOFTPHONE_ID_PARAM_UID, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                            
                            // Focus is updated locally to match what was just written.
                            pluginDevice.SoftphoneInFocus = spGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }

                        // BT Device name (custom name)
                        if (unwrittenSettingIds.Contains(customNameGuid))
                        {
                            var setting = deviceSettings[customNameGuid].Value as TextSettingValue;

                            // The text is written as stored; length limits sit in the
                            // TextSettingValue, and this method does not check them.
                            device.SetParameter(SPEAK510Defs.LOCAL_NAME_UV_PARAM_UID, setting.Value);

                            pluginDevice.CustomName = setting.Value;
                            unwrittenSettingIds.Remove(customNameGuid);
                        }

                        Logger.Write("SPEAK510: ApplySettings done -> NotifyPropertyChanged");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("SPEAK510: ApplySettings exception: {0}", ex));
                throw;
            }
        }
        
        /// <summary>
        /// Replaces the stored Setting with a copy that carries newValue and all other fields
        /// unchanged, and marks the id pending only once. Calling it twice for the custom name
        /// leaves one pending id holding the second value. Unknown ids are logged and ignored.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)        // mapping the old id to the new value, store the guids that have been changed
        {
            Logger.Write(string.Format("SPEAK510: Change setting {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("SPEAK510: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting s = deviceSettings[id];
            deviceSettings[id] = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, newValue);
            // The groups must be rebuilt so that they hold the new Setting object.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Only the setter is overridden. Incoming ids are merged without duplicates: setting
        /// [5057] and then [5057, 12] leaves [5057, 12]. They take effect on the next
        /// UpdateSettingsFromDevice, and a null list throws in the foreach.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set
            {
                foreach (int parameterUID in value)
                {
                    if (!protectedParameterIds.Contains(parameterUID))
                    {
                        protectedParameterIds.Add(parameterUID);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the list as the standard entry followed by the received entries in their order;
        /// non-USB devices stop there. On USB devices it then validates the device's target
        /// softphone, rebuilds the softphone setting and writes the telephony-control flag.
        /// Exceptions in that part are logged and swallowed, so the list update stands even if
        /// device access fails.
        /// </summary>
        public override List <SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var receivedSoftphoneInfos = value;
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo {Id = standardSoftphoneGuid, Name = standardSoftphoneName});
                foreach (var receivedSoftphoneInfo in receivedSoftphoneInfos)
                {
                    availableSoftphoneInfos.Add(receivedSoftphoneInfo);
                }

                if (usbDevice == null)
                {
                    return;
                }
                
                string targetSoftphoneGuidString;
                
                try
                {
                    targetSoftphoneGuidString = device.GetStringParameter(SPEAK510Defs.TARGET_SOFTPHONE_GUID_PARAM_UID);
                    Guid spGuid = Guid.Empty;

                    try
                    {
                        spGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch(Exception exeption)
                    {
                        Logger.Write("SPEAK510: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exeption);
                    }

                    // A Guid.Empty from a failed parse matches no entry unless a received entry
                    // has that Id, so in that case it falls into the selection below.
                    var istargetSoftphoneInList = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();

                    if (!istargetSoftphoneInList)
                    {
                        var possibleLyncSoftphone = availableSoftphoneInfos.Where( softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        // Devices with ProductId MS_PID take the first Lync softphone if one
                        // exists, and the standard softphone otherwise.
                        if (usbDevice.ProductId == MS_PID)
                        {
                            if (possibleLyncSoftphone != null)
                            {
                                spGuid = possibleLyncSoftphone.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Other devices choose in this order: the first SDK softphone, a Lync
                            // softphone when it is the only received entry, the first received
                            // non-Lync entry, any Lync entry, then the standard softphone. For
                            // example, received [Lync A, Other B] with no SDK entry gives B.
                            var possibleSdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                        
                            if (possibleSdkSoftphone != null)
                            {
                                spGuid = possibleSdkSoftphone.Id;
                            }
                            else if (possibleLyncSoftphone != null && receivedSoftphoneInfos.Count == 1)
                            {
                                spGuid = possibleLyncSoftphone.Id;
                            }
                            else if (receivedSoftphoneInfos.Count > 0)
                            {
                                // Try to find a softphone that is not a Lync softphone, if exists.
                                spGuid = Guid.Empty;
                                foreach (var softphoneInfo in receivedSoftphoneInfos)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }

                                // If we didn't find a softphone just default to a Lync softphone if registered, else the standard softphone.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    // Reached when the loop found no non-Lync entry, for example
                                    // when every received entry is a Lync softphone.
                                    if (possibleLyncSoftphone != null)
                                    {
                                        spGuid = possibleLyncSoftphone.Id;
                                    }
                                    else
                                    {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        
                        // Written only when the stored target was missing from the list; a target
                        // already in the list is left unchanged on the device.
                        device.SetParameter(SPEAK510Defs.TARGET_SOFTPHONE_GUID_PARAM_UID, spGuid.ToString());
                    }
                    // Update the list, now that it contains the guid of the current softphone
                    var availableSoftphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    // Resolves the chosen Guid back to a display name, falling back to the first
                    // entry when nothing matches.
                    var softphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var preferredSoftphoneName = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                                                                 preferredSoftphoneSettingEnabled, false, false, true,
                                                                 new ListSettingValue(availableSoftphoneNames, preferredSoftphoneName));
                    // The groups are rebuilt before the final write, so the setting reflects the
                    // choice even if that write throws.
                    UpdateSettingsGroups();
                    // This flag is written on every USB run of the setter, whether or not the
                    // target changed.
                    device.SetParameter(SPEAK510Defs.DEFAULT_SOFTPHONE_ID_PARAM_UID, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                    
                }
                catch(Exception ex)
                {
                    Logger.Write("SPEAK510: Exception during initialization of HID interface: " + ex);
                }
            }
        }

        // Divides the settings into each their settings group
        private void UpdateSettingsGroups()
        {
            // Headset group settings
            var headsetGroupSettings = new List<Setting> {deviceSettings[voiceControlGuid]};
            // Each call creates new groups over the current Setting objects, so groups built
            // earlier keep the old Settings.
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetGroupSettings);

            // Softphone group settings
            var softphoneGroupSettings = new List<Setting> {deviceSettings[preferredSoftphoneGuid]};
            // For non-USB devices softphoneGroup is never assigned, so it stays null and
            // SettingsGroups omits it.
            if (usbDevice != null)
            {
                softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneGroupSettings);
            }

            // Bluetooth group settings
            var bluetoothGroupSettings = new List<Setting>();
            bluetoothGroupSettings.Add(deviceSettings[customNameGuid]);
            // The custom name always comes first. Clear pairing list follows only on USB devices
            // whose parameter support created that setting.
            if (usbDevice != null && deviceSettings.ContainsKey(clearPairingListGuid))
            {
                bluetoothGroupSettings.Add(deviceSettings[clearPairingListGuid]);
            }
            bluetoothGroup = new SettingsGroup(SettingsGroup.SharedGroupId5, bluetoothGroupName, null, false, bluetoothGroupSettings);



            // "Product Information" group settings
            var productInformationGroupSettings = new List<Setting>();
            // On USB devices the order is audio name, firmware, Lync, part number; non-USB devices
            // show firmware and part number only.
            if (usbDevice != null)
            {
                productInformationGroupSettings.Add(deviceSettings[audioNameGuid]);
            }
            productInformationGroupSettings.Add(deviceSettings[fwVersionGuid]);
            if (usbDevice != null)
            {
                productInformationGroupSettings.Add(deviceSettings[lyncCompliantGuid]);
            }
            productInformationGroupSettings.Add(deviceSettings[skuNoGuid]);
            productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInformationGroupSettings);
        }

        // This function is to use the "new way" to controll the softphone mode in the Device
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            // Returns false for the standard softphone or the first Lync softphone in the list,
            // and true for any other Guid. An SDK softphone's Guid, or Guid.Empty, gives true, and
            // so does a second Lync entry, because only the first Lync entry is compared.
            var possibleLyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

            if (spGuid.Equals(standardSoftphoneGuid) ||
               (possibleLyncSoftphone != null && spGuid.Equals(possibleLyncSoftphone.Id)))
            {
                return false;
            }

            return true;
        }
    }
}
