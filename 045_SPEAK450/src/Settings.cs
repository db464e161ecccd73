/*
 * Builds and keeps the settings a speakerphone plugin shows in a settings UI. Setting objects are
 * kept in a dictionary keyed by setting Guid, and UpdateSettingsGroups rebuilds the headset,
 * softphone, Bluetooth and product-info groups from that dictionary after each change.
 * UpdateSettingsFromDevice reads parameters from the device under pluginDevice.deviceAccessLock
 * and replaces the matching entries. SetSetting stores UI edits in the dictionary and marks their
 * ids as unwritten, and ApplySettings then writes only those marked ids to the device. The
 * AvailableSoftphones setter rebuilds the softphone list and, on USB, may pick a new target
 * softphone when the one stored on the device is not in the list. SettingsOffline reports no
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Collections.ObjectModel;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using BatteryStatusFeatureInterface;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace SPEAK450
{
    class Settings : SettingsBase
    {
        /// <summary>
        /// The same device object is held twice. usbDevice is the result of an "as" cast to
        /// IDevice, so it is null when the device does not implement that interface, and most
        /// USB-only branches below test usbDevice for null.
        /// </summary>
        private readonly DeviceApi.IDeviceBase device;
        private readonly DeviceApi.IDevice usbDevice;
        private readonly PluginDevice pluginDevice;

        // Dict used to store settings as they are altered in UI but not pushed to the device yet
        private readonly Dictionary<Guid, DevicePluginInterface.Settings.Setting> deviceSettings;
        // List that can contain Guids for which user has changed values (UI) but have not
        // yet taken effekt on the product. List is counted when device indicates that
        // changes needs to be applied, otherwise the content is simply ignored, the list
        // is also updated every time UpdateSettingsFromDevice is invoked (~every 5 seconds).
        private readonly List<Guid> unwrittenSettingIds;
        
        // List that contains softphones info
        List<SoftphoneInfo> availableSoftphoneInfos;

        // Used to store parameter Ids that has to be protected (grayed out)
        private List<int> protectedParameterIds;
        /// <summary>
        /// Id of the "no softphone" entry. Both the constructor and the AvailableSoftphones setter
        /// insert it first, so index 0 of availableSoftphoneInfos is always this entry and serves
        /// as the display fallback. ConvertSoftphoneGuidToProprietaryTelephonyControl maps it to
        /// false.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("BCC3187A-A384-4258-97BF-D63B906F3F85");

        private const string standardSoftphoneName = "Standard softphone";

        // Guids for the settings groups
        private SettingsGroup productInfoGroup;
        private const string productInfoGroupName = "Product Information";

        // Guids for the settings
        private readonly Guid audioNameGuid = new Guid("9417701F-6EF1-4191-AD45-E67EE954D98D");
        private const string audioNameName = "Windows audio device name (USB)";
        private const string audioNameHelp = "The name of this speakerphone audio device in Windows. Make sure your softphone is using this audio device.";

        private readonly Guid fwVersionGuid = new Guid("DDB203BB-84BD-4FDD-9BFF-EAA2944A44D6");
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";

        private readonly Guid lyncCompliantGuid = new Guid("3F22A86C-160B-4AB4-9A67-AEF8218C8127");
        private const string lyncCompliantName = "Optimized for Microsoft Lync (USB)";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        private readonly Guid skuNoGuid = new Guid("EAFB8471-FC4A-4812-BF95-B7A2C59D0898");
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        private SettingsGroup headsetGroup;
        private const string headsetGroupName = "Speakerphone";

        private readonly Guid enableRingtoneInHeadsetGuid = new Guid("58B6AFB3-94BD-4823-963C-EC945959B1CB");
        private const string enableRingtoneInHeadsetSettingName = "Ringtone in speakerphone";
        private const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the speakerphone for incoming calls. Enable this if your softphone does not play a ringtone.";
        /// <summary>
        /// Starts false, so the ringtone entry built in the constructor is disabled.
        /// UpdateSettingsFromDevice later sets it to the inverse of whether RINGONBEAT_HEADSET is
        /// protected.
        /// </summary>
        private bool enableRingtoneInHeadsetSettingEnabled = false;

        private SettingsGroup softphoneGroup;
        private const string softphoneGroupName = "Softphone (PC)";

        private readonly Guid preferredSoftphoneGuid = new Guid("C7CF8315-F416-4D1E-9F28-0747B8CCD2F3");
        private const string preferredSoftphoneSettingName = "Preferred softphone (USB)";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will be automatically used when a call is initiated using the Contoso speakerphone. The speakerphone will still be usable with other softphones, and audio applications.";
        /// <summary>
        /// Stays false until UpdateSettingsFromDevice finds TARGET_SOFTPHONE_GUID supported. The
        /// AvailableSoftphones setter reuses this flag when it rebuilds the entry, so before the
        /// first refresh that rebuilt entry is disabled.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled = false;

        private SettingsGroup bluetoothGroup;
        private const string bluetoothGroupName = "Bluetooth";

        private readonly Guid clearPairingListGuid = new Guid("79EF964B-00C1-4C1B-8F41-5676F648A750");
        private const string clearPairingListSettingName = "Clear pairing list";
        private const string clearPairingListSettingHelp = "Push to clear the list of all devices that have been connected to the speakerphone.";

        /// <summary>
        /// Length bounds passed to every TextSettingValue for the Bluetooth name: at least 1 and at
        /// most 25 characters.
        /// </summary>
        private const int bluetoothNameMinLength = 1;
        private const int bluetoothNameMaxLength = 25;
        private const string bluetoothNameRegex = "";
        private const string bluetoothNameRegexErrorMessage = "";
        private Guid bluetoothNameGuid = new Guid("38815BF9-6844-4D87-B3CB-09725FA3EEFC");
        private const string bluetoothNameSettingName = "Device name";
        private const string bluetoothNameSettingHelp = "Create a Bluetooth device name for the speakerphone.";
        private bool bluetoothNameSettingEnabled = false;


        /// <summary>
        /// Adds an entry for every setting that UpdateSettingsGroups may index, then builds the
        /// groups. Only the SKU, the audio device name and the firmware version are read here. The
        /// other values are placeholders until UpdateSettingsFromDevice runs.
        /// </summary>
        public Settings(DeviceApi.IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            usbDevice = device as DeviceApi.IDevice;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            // Used for allowing device to protect (disable) certain setting elements
            protectedParameterIds = new List<int>();
            
            // If possible populate the audio name, we use this often
            string spgeakerphoneAudioDeviceName = "N/A";
            // Both values default to "N/A". If a read throws, the catch keeps whatever was read
            // before the exception, for example a SKU read just before a failing audio-name read.
            string skuNo = "N/A";
            try
            {
                // The SKU is read only when NAME_DEVICE is supported. The audio name below is read
                // without a support check.
                if (device.IsParameterSupported((int)Parameter.NAME_DEVICE))
                {
                    skuNo = device.GetStringParameter((int)Parameter.NAME_DEVICE);
                }
                var tmp = device.GetStringParameter((int)Parameter.WINDOWS_AUDIO_DEVICE_NAME);
                // A null or empty name keeps "N/A".
                if (!string.IsNullOrEmpty(tmp))
                {
                    spgeakerphoneAudioDeviceName = tmp;
                }
            }
            catch (System.Exception e)
            {
                // The exception is logged and not rethrown, so the constructor still builds every
                // entry.
                Logger.Write("SPEAK450: Exception reading audio name: " + e);
            }

            // Populate list of available softphones
            // NOTE: We need to populate the list before construction of:
            // - SettingsGroup: softphoneGroup
            // - Guid: preferredSoftphoneGuid
            // - Setting: preferredSoftphoneSettingName
            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                // Insert the "no softphone" option - only relevant if Device is USB connected
                new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName}
            };

            // Settings generic to all connections BT/USB and FW version
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(spgeakerphoneAudioDeviceName));
            
            // The four booleans are Enabled, IsProtected, CanInvoke and
            // IncludeInConfigurationFile, in the order SetSetting copies them. Product-info
            // entries are enabled, unprotected, not invokable and left out of the configuration
            // file. ToString(3) gives major.minor.build, e.g. "1.1.0".
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));

            // Always shows "No". No device value is read for it.
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue("No"));
            
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            // Downlevel models does not support the ringtone setting or are in BT mode.
            if (device.FirmwareVersion >= new Version("1.1.0") && pluginDevice.IsUsbConnected)
            {
                // This condition (firmware 1.1.0 or later and USB connected) must match the one in
                // UpdateSettingsGroups, which indexes this key directly and would throw
                // KeyNotFoundException if the entry were missing. Firmware 1.0.9 gets no ringtone
                // entry, and 1.1.0 on USB does.
                deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));
            }

            // Get the names to display
            var names = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            // Insert the pref softphone setting to help is divert calls usign WM_Tel
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(
                new List<string>(names),                
                names[0]                
                ));

            // Only add the button if the device support RESET:
            if (device.IsParameterSupported((int)Parameter.RESET))
            {
                // A button entry with CanInvoke true, left out of the configuration file. Pressing
                // it reaches Invoke. UpdateSettingsGroups checks ContainsKey for it because it
                // exists only when RESET is supported.
                deviceSettings[clearPairingListGuid] = new Setting(clearPairingListGuid, clearPairingListSettingName, clearPairingListSettingHelp, true, false, true, false, new ButtonSettingValue("Clear"));
            }

            // Placeholder empty name with the 1 to 25 length bounds. For USB devices
            // UpdateSettingsFromDevice replaces it with the name read from the device.
            var tempBluetoothNameSetting = new TextSettingValue("", bluetoothNameMinLength, bluetoothNameMaxLength, "", "");
            // Always added, because UpdateSettingsGroups indexes this key directly whenever
            // usbDevice is non-null.
            deviceSettings[bluetoothNameGuid] = new Setting(bluetoothNameGuid, bluetoothNameSettingName, bluetoothNameSettingHelp, bluetoothNameSettingEnabled, false, false, true, tempBluetoothNameSetting);

            // Needs every dictionary entry above to exist first, since the groups are built by
            // direct lookups.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Always true here, unlike SettingsOffline, which returns false.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Returns the groups in a fixed order: headset, softphone, Bluetooth, product info. A
        /// group that is null or has no settings is left out. For example, the headset group is
        /// empty on firmware below 1.1.0, and the softphone group is never assigned for non-USB
        /// devices. A new list is built on each call.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get 
            {
                List<SettingsGroup> result = new List<SettingsGroup>();
                if (headsetGroup != null && headsetGroup.Settings.Count > 0)
                {
                    result.Add(headsetGroup);
                }
                if (softphoneGroup != null && softphoneGroup.Settings.Count > 0)
                {
                    result.Add(softphoneGroup);
                }
                if (bluetoothGroup != null && bluetoothGroup.Settings.Count > 0)
                {
                    result.Add(bluetoothGroup);
                }
                if (productInfoGroup != null && productInfoGroup.Settings.Count > 0)
                {
                    result.Add(productInfoGroup);
                } 
                
                return new ReadOnlyCollection<SettingsGroup>(result); 
            }
        }

        /// <summary>
        /// Refreshes entries from the device. Pending ids are cleared first, so an edit made
        /// through SetSetting but not yet applied is dropped, and HasUnsavedChanges returns false
        /// afterwards. An exception is logged and rethrown, and the group rebuild at the end is
        /// then skipped.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("SPEAK450: UpdateSettingsFromDevice");
            unwrittenSettingIds.Clear();
            
            try
            {
                // Do this within lock, otherwise there is a risk the device will be disposed after our check for null
                lock (pluginDevice.deviceAccessLock)
                {
                    // If device is set to null we are probably removed in a different thread - simply do nothing
                    if (pluginDevice.device != null)
                    {
                        // Same firmware and USB condition as the constructor and
                        // UpdateSettingsGroups, so the key being replaced always exists.
                        if (device.FirmwareVersion >= new Version("1.1.0") && pluginDevice.IsUsbConnected)
                        {
                            // Populdate the ringtone setting
                            bool value = device.GetBooleanParameter((int)Parameter.RINGONBEAT_HEADSET);
                            // protectedParameterIds is filled by the ProtectedParameterIds setter.
                            // A protected parameter yields an entry with Enabled false and
                            // IsProtected true.
                            bool isSettingProtected = protectedParameterIds.Contains((int)Parameter.RINGONBEAT_HEADSET);

                            // If the setting is protected, set the form element to not modifiable
                            enableRingtoneInHeadsetSettingEnabled = !isSettingProtected;

                            deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, enableRingtoneInHeadsetSettingEnabled, isSettingProtected, false, true, new BoolSettingValue(value));
                        }

                        // Populdate the preferred PC setting
                        if (device.IsParameterSupported((int)Parameter.TARGET_SOFTPHONE_GUID))
                        {
                            // The device stores the target softphone as a Guid string, which is
                            // parsed below.
                            string tmp = device.GetStringParameter((int)Parameter.TARGET_SOFTPHONE_GUID);
                            
                            // A malformed string is logged and leaves spGuid as Guid.Empty, so the
                            // rest of the read goes on.
                            Guid spGuid = Guid.Empty;
                            try
                            {
                                spGuid = new Guid(tmp);
                            }
                            catch (Exception e)
                            {
                                Logger.Write("SPEAK450: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                            }

                            // Marks the entry as enabled once the device supports the parameter.
                            // The AvailableSoftphones setter reads this flag later.
                            preferredSoftphoneSettingEnabled = true;
                            var names = availableSoftphoneInfos.Select(softphoneInfo => softphoneInfo.Name).ToList();

                            // An unknown or empty Guid matches no entry, so the display falls back
                            // to index 0, "Standard softphone". SoftphoneInFocus still receives
                            // the raw Guid read from the device, not the fallback entry's id.
                            var currentSoftphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid == softphoneInfo.Id).FirstOrDefault();
                            var curSofoneName = currentSoftphone != null ? currentSoftphone.Name : availableSoftphoneInfos[0].Name;

                            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(names, curSofoneName));

                            // The event is raised only when the value differs, so a refresh that
                            // reads the same Guid raises nothing.
                            if (pluginDevice.SoftphoneInFocus != spGuid)
                            {
                                pluginDevice.SoftphoneInFocus = spGuid;
                                pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            }
                        
                        }

                        // Check if USBDevice
                        if (usbDevice != null)
                        {
                            // Populate the Bluetooth pairing setting
                            var tmp = device.GetStringParameter((int)Parameter.BLUETOOTH_DEVICE_NAME);
                            // A protected name is shown read-only. Otherwise the device value is
                            // editable within the 1 to 25 bounds.
                            bool isSettingProtected = protectedParameterIds.Contains((int)Parameter.BLUETOOTH_DEVICE_NAME);

                            // If the setting is protected, set the form element to not modifiable
                            bluetoothNameSettingEnabled = !isSettingProtected;
                            var bluetoothNameValue = new TextSettingValue(tmp, bluetoothNameMinLength, bluetoothNameMaxLength, "", "");
                            deviceSettings[bluetoothNameGuid] = new Setting(bluetoothNameGuid, bluetoothNameSettingName, bluetoothNameSettingHelp, bluetoothNameSettingEnabled, isSettingProtected, false, true, bluetoothNameValue);
                        }

                        Logger.Write("SPEAK450: UpdateSettingsFromDevice done");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("SPEAK450: UpdateSettingsFromDevice exception: " + e);
                throw;
            }

            // Rebuilds the groups outside the lock so they hold the Setting objects just replaced.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// True while at least one SetSetting edit has not been written by ApplySettings and no
        /// UpdateSettingsFromDevice has cleared it.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Only the clear-pairing-list button on a USB device does anything. Any other id, or a
        /// non-USB device, is ignored without logging. A failing command is logged and rethrown.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                if (id == clearPairingListGuid && usbDevice != null)
                {
                    device.SendCommand((int)Command.RESET);
                }
            }
            catch (Exception e)
            {
                Logger.Write("SPEAK450: Invoke got exception: " + e);
                throw;
            }
        }
        
        public override void ApplySettings()
        {
            // The count is logged before the early return, so a call with no pending edits still
            // leaves a log line.
            Logger.Write("SPEAK450: ApplySettings - " + unwrittenSettingIds.Count + " changed settings");
            if (!HasUnsavedChanges())
                return;
            
            try
            {
                // Do this within lock, otherwise there is a risk the device will be disposed after our check for null
                lock (pluginDevice.deviceAccessLock)
                {
                    // If device is null we are removed in a different thread, simply do nothing
                    if (pluginDevice.device != null)
                    {
                        // Each marked id is written and then removed from the list. If a write
                        // throws, that id and any later ones stay marked, and the exception
                        // propagates after logging. If pluginDevice.device is null, nothing is
                        // written and all ids stay marked.
                        if (unwrittenSettingIds.Contains(enableRingtoneInHeadsetGuid))
                        {
                            var setting = deviceSettings[enableRingtoneInHeadsetGuid].Value as BoolSettingValue;
                            device.SetParameter((int)Parameter.RINGONBEAT_HEADSET, setting.Value);
                            unwrittenSettingIds.Remove(enableRingtoneInHeadsetGuid);
                        }
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            
                            // Upddate pref softphone setting
                            var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => (softphoneInfo.Name == setting.Value)).FirstOrDefault();
                            var spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                            device.SetParameter((int)Parameter.TARGET_SOFTPHONE_GUID, spGuid.ToString());

                            // TelephonyControlMethod is derived from the TARGET_SOFTPHONE_GUID
                            device.SetParameter((int)Parameter.TELEPHONY_CONTROL_METHOD, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));

                            // The event is raised after every apply of this setting, even when the
                            // Guid is unchanged.
                            pluginDevice.SoftphoneInFocus = spGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }
                        if (unwrittenSettingIds.Contains(bluetoothNameGuid))
                        {
                            // The name is written as stored by SetSetting. The length bounds live
                            // on the TextSettingValue and are not checked again here.
                            var setting = deviceSettings[bluetoothNameGuid].Value as TextSettingValue;
                            device.SetParameter((int)Parameter.BLUETOOTH_DEVICE_NAME, setting.Value);
                            unwrittenSettingIds.Remove(bluetoothNameGuid);
                        }
                        Logger.Write("SPEAK450: ApplySettings done -> NotifyPropertyChanged");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("SPEAK450: ApplySettings exception: " + e);
                throw;
            }
        }

        /// <summary>
        /// Stores a UI edit without touching the device. An id with no dictionary entry is logged
        /// and ignored. The id is marked once even after repeated edits. A new Setting copies the
        /// old metadata and swaps only the value. For example, setting the Bluetooth name to "Room
        /// A" marks bluetoothNameGuid, and HasUnsavedChanges becomes true until ApplySettings
        /// writes it.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write("SPEAK450: Change setting " + id);
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write("SPEAK450: Setting '" + id + "' does not exist in the plugin");
                return; // no such setting
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }
            
            var s = deviceSettings[id];
            deviceSettings[id] = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Merges ids into the existing list: duplicates are skipped and ids are never removed. The
        /// change reaches the UI entries only at the next UpdateSettingsFromDevice, which reads
        /// this list.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set
            {
                foreach (var item in value)
                {
                    if (!protectedParameterIds.Contains(item))
                    {
                        protectedParameterIds.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the softphone list from the caller's data. On a USB device it also makes sure
        /// the target softphone stored on the device is one of the listed entries, writes a
        /// replacement when it is not, and updates the preferred-softphone entry and the telephony
        /// control method. Read and write failures are logged and swallowed.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // Update available softphones with caller supplied data
                var spInfos = value;
                availableSoftphoneInfos.Clear();
                // Re-inserts the standard entry first, so the index 0 fallback used elsewhere
                // still holds.
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });

                foreach (SoftphoneInfo info in spInfos)
                {
                    availableSoftphoneInfos.Add(info);
                }

                // Non-USB devices stop here. Their preferred-softphone entry keeps its old names
                // until UpdateSettingsFromDevice rebuilds it.
                if (this.usbDevice == null)
                {
                    return;
                }

                try
                {
                    string tmp = device.GetStringParameter((int)Parameter.TARGET_SOFTPHONE_GUID);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(tmp);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("SPEAK450: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // Check if current spGuid exists, otherwise update it to point to a valid softphone
                    bool curSftPhoneIdValid = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    // A Guid that is unparsable, empty or no longer listed is replaced. The order
                    // is: the first SDK softphone; else Lync, if it is the only caller entry; else
                    // the first non-Lync caller entry; else Lync; else standard. For example, with
                    // callers [Lync, X] and no SDK entry, the Count check fails for Lync, so X is
                    // chosen.
                    if (!curSftPhoneIdValid)
                    {
                        // if skype is found set it as the new pref, otherwise pick lync or none, 
                        var skypeSP = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                        var lyncSP = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        if (skypeSP != null)
                        {
                            spGuid = skypeSP.Id;
                        }
                        else if (lyncSP != null && spInfos.Count == 1)
                        {
                            spGuid = lyncSP.Id;
                        }
                        else if (spInfos.Count > 0)
                        {
                            // Try to point to some softphone that is installed and not lync
                            spGuid = Guid.Empty;
                            foreach (SoftphoneInfo info in spInfos)
                            {
                                if (!info.IsLyncSoftphone)
                                {
                                    // Only the first non-Lync entry in caller order is taken.
                                    spGuid = info.Id;
                                    break;
                                }
                            }

                            // If we are still empty, settle for something
                            if (spGuid.Equals(Guid.Empty))
                            {
                                if (lyncSP != null)
                                {
                                    spGuid = lyncSP.Id;
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                        }
                        else
                        {
                            // An empty caller list falls back to the standard softphone.
                            spGuid = standardSoftphoneGuid;
                        }

                        // If on USB connect immideatly write back to device to keep it updated
                        device.SetParameter((int)Parameter.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                    }

                    // Populate the names to display
                    var names = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();


                    var currentSoftphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // A Guid that is still not listed displays the standard entry at index 0.
                    var curSofoneName = currentSoftphone != null ? currentSoftphone.Name : availableSoftphoneInfos[0].Name;
                    
                    // Uses preferredSoftphoneSettingEnabled, which is still false if
                    // UpdateSettingsFromDevice has not yet found TARGET_SOFTPHONE_GUID supported.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(names, curSofoneName));
                    UpdateSettingsGroups();

                    // Update TelephonyControlMethod to point to the device the matches target softphone guid
                    device.SetParameter((int)Parameter.TELEPHONY_CONTROL_METHOD, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                }
                catch (Exception e)
                {
                    // Logged and not rethrown. By this point availableSoftphoneInfos has already
                    // been rebuilt, whether or not the device calls succeeded.
                    Logger.Write("SPEAK450: Exception during initialization of HID interface: " + e);
                }
            }
        }

        /// <summary>
        /// Builds new group objects from the dictionary on each call, so groups obtained earlier
        /// from SettingsGroups do not see later changes. Keys are indexed directly, so any key
        /// expected under the current firmware and USB state must already be in deviceSettings.
        /// </summary>
        private void UpdateSettingsGroups() 
        {
            // Headset
            List<Setting> lstHeadset = new List<Setting>();
                  
            if (device.FirmwareVersion >= new Version("1.1.0") && pluginDevice.IsUsbConnected)
            {
                lstHeadset.Add(deviceSettings[enableRingtoneInHeadsetGuid]);
            }
            // Always created, even when empty. The SettingsGroups getter hides it when it has no
            // settings.
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, lstHeadset);

            // Softphone
            List<Setting> lstSoftphone = new List<Setting>() { deviceSettings[preferredSoftphoneGuid] };
            // For non-USB devices softphoneGroup is never assigned and stays null, so the getter
            // skips it.
            if (usbDevice != null)
            {
                softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, lstSoftphone);
            }

            // Bluetooth Pairing group - only for usb
            List<Setting> lstBtPairing = new List<Setting>();
            if (this.usbDevice != null)
            {
                lstBtPairing.Add(deviceSettings[bluetoothNameGuid]);
                // The clear-pairing-list button exists only when RESET was supported at
                // construction.
                if (deviceSettings.ContainsKey(clearPairingListGuid))
                {
                    lstBtPairing.Add(deviceSettings[clearPairingListGuid]);
                }
            }
            bluetoothGroup = new SettingsGroup(SettingsGroup.SharedGroupId5, bluetoothGroupName, null, false, lstBtPairing);

            // Product Info
            List<Setting> lstProdInfo = new List<Setting>();

            // USB devices show all four product-info entries. Other devices show only the firmware
            // version and the part number.
            if (this.usbDevice != null)
            {
                lstProdInfo.Add(deviceSettings[audioNameGuid]);
                lstProdInfo.Add(deviceSettings[fwVersionGuid]);
                lstProdInfo.Add(deviceSettings[lyncCompliantGuid]);
                lstProdInfo.Add(deviceSettings[skuNoGuid]);
            }
            else
            {
                lstProdInfo.Add(deviceSettings[fwVersionGuid]);
                lstProdInfo.Add(deviceSettings[skuNoGuid]);
            }

            productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, lstProdInfo);
        }

        // Utility method to select correct setting for TELEPHONY_CONTROL_METHOD
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var lyncSP = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            if (spGuid.Equals(standardSoftphoneGuid) || (lyncSP != null && spGuid.Equals(lyncSP.Id)))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// This class is used provide settings for a device when connected offline.
    /// </summary>
    class SettingsOffline : SettingsBase
    {
        #region Properties

        /// <summary>
        /// Reports that settings are not supported for the firmware while HasSettings stays true,
        /// and its group list is always empty.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// This is the only really essential property that any settings class must implement.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // Returns a new, empty read-only collection on each call, so no group is ever shown.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); ; }
        }
        #endregion
    }
}
