/*
 * Exposes a headset's settings to the host through the plugin settings interface, in two forms: an
 * online one backed by a connected device and an offline one that shows no groups. The online
 * class keeps a cache of Setting objects keyed by Guid, fills it from numbered device parameters
 * in UpdateSettingsFromDevice, and rebuilds two display groups from that cache whenever it
 * changes. SetSetting only edits the cache and records the id as unwritten, while ApplySettings
 * later writes each recorded id back to its parameter and clears it from the pending list. Every
 * device read and write runs under the plugin device's shared access lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DeviceApi;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Motion_Part
{
    /// <summary>
    /// Base class for Settings - Offline settings and online settings
    /// </summary>
    internal abstract class SettingsBase : DevicePluginInterface.IDevicePluginSettings
    {
        /// <summary>
        /// Each base member does nothing or returns a default, so a subclass shows only what it
        /// overrides. The properties with private setters stay false or null unless a subclass
        /// overrides them.
        /// </summary>
        public virtual void UpdateSettingsFromDevice() { }
        public virtual void SetSetting(Guid id, IBaseSettingValue newValue) { }
        public virtual void ApplySettings() { }
        public virtual bool HasUnsavedChanges() { return false; }
        public virtual void Invoke(Guid id) { }
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }
        public virtual void ResetSettingsToDefaultValues() { }
        public virtual List<int> ProtectedParameterIds { get; set; }
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }
        public virtual bool HasSettings { get; private set; }
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
    }

    /// <summary>
    /// Settings for online device
    /// </summary>
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Display names and help texts shown to the user. The two product-information entries and
        /// the language entry are read-only text, and the rest are editable headset settings.
        /// </summary>
        const string productInfoGroupName = "Product Information";
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";
        const string headsetGroupName = "Headset";
        const string soundSettingName = "Sound profile";
        const string soundSettingHelp = "This setting enables you to adjust the headset sound to suit your personal preferences or needs.";
        const string audioProtectionSettingName = "Audio protection (SafeTone)";
        const string audioProtectionSettingHelp = "The headset will always use PeakStop to protect you against sound spikes. You can select to also enable SafeTone to let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        const string enableMrtSettingName = "Mute reminder tone";
        const string enableMrtSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        const string busyLightSettingName = "Busylight";
        const string busyLightSettingHelp = "When you get an incoming call or are in a call, a red light around the headset speaker will illuminate. This will indicate that you are busy.";
        const string voiceControlSettingName = "Voice guidance and control";
        const string voiceControlSettingHelp = "Voice guidance provides speech based information about headset state and can guide you through e.g. Bluetooth pairing. Voice control lets you control the headset with your voice.";
        const string callAssistSettingName = "Call assist";
        const string callAssistSettingHelp = "A motion sensor lets you answer a call by taking on your headset.";
        const string powerNapSettingName = "Power nap";
        const string powerNapSettingHelp = "Turns off the headset to save battery when not being used.";
        const string ivcSettingName = "Intelligent volume control";
        const string ivcSettingHelp = "Automatically adjusts speaker volume.";
        const string autoRejectMobileSettingName = "Auto reject mobile call";
        const string autoRejectMobileSettingHelp = "When enabled, the headset will automatically reject an incoming call if you are busy on another call.";
        const string languageSettingName = "Voice prompt language";
        const string languageSettingHelp = "The voice prompt language can only be changed by a firmware update.";

        /// <summary>
        /// The same device object seen through two interfaces: usbDevice is the cast result and is
        /// null when the device is not an IDevice, which turns off reset support.
        /// </summary>
        private readonly IDeviceBase device;
        private readonly IDevice usbDevice;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Cache of the current Setting per Guid; the groups are built from these entries, and
        /// ApplySettings reads the values to write from here.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids changed through SetSetting and not yet written; each id appears at most once, and a
        /// non-empty list is what HasUnsavedChanges reports.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Fixed ids that the host uses to tell the settings apart; they are the keys of
        /// deviceSettings and the ids passed to SetSetting.
        /// </summary>
        private readonly Guid fwVersionGuid = new Guid("81DD51B9-7C24-45DB-9425-CD26476B688D");
        private readonly Guid skuNoGuid = new Guid("AC9A682C-5A14-448A-9456-1E391146AEC4");
        private readonly Guid soundSettingGuid = new Guid("757FC280-C605-4B9C-A2E5-11323FB2EC6C");
        /// <summary>
        /// The position of a name in this array is the byte value the device uses, e.g. "Car" is
        /// index 1 both when read and when written.
        /// </summary>
        private readonly string[] soundSettingValueNames = new[] { "Office", "Car", "Outdoor" };
        private readonly Guid audioProtectionSettingGuid = new Guid("4BBAA57B-663F-4BC2-8E30-0D931A476BDF");
        /// <summary>
        /// Only two choices: a device value of zero maps to the first name and any positive value
        /// maps to the second.
        /// </summary>
        private readonly string[] audioProtectionSettingValueNames = new[] { "Basic protection against sound spikes. No auto volume", "Auto adjust volume for 8 hours average daily exposure" };
        private readonly Guid enableMrtGuid = new Guid("AF6F7370-7FC8-4175-A034-F74BDA0B8DD9");
        private readonly Guid busyLightGuid = new Guid("04A451BC-F5AE-4207-B4B1-CC478E568A20");
        private readonly Guid voiceControlGuid = new Guid("3F1F5417-DC63-4258-BFFA-F1396882A985");
        private readonly Guid callAssistGuid = new Guid("E9E6560A-F50F-4FE0-B63B-A00C7633E67A");
        private readonly Guid powerNapGuid = new Guid("A252E8AB-A793-4B08-8748-A95280D85EC7");
        private readonly Guid ivcGuid = new Guid("584B04BF-7EB4-473A-B56C-A6644CB19BE5");
        private readonly Guid autoRejectMobileGuid = new Guid("0A22615D-7FC5-4A57-AE0B-1AB66E89FBAC");
        private readonly Guid languageGuid = new Guid("503F6249-9437-4BF6-80EF-E301ABC74C04");

        /// <summary>
        /// Rebuilt by UpdateSettingsGroups after every cache change; SettingsGroups hands out these
        /// current instances.
        /// </summary>
        private SettingsGroup productInfoGroup;
        private SettingsGroup headsetGroup;

        /// <summary>
        /// These flags default to false and are set only in UpdateSettingsFromDevice, to true
        /// unless the matching parameter id is in ProtectedParameterIds, so the entries built in
        /// the constructor start out disabled.
        /// </summary>
        private bool soundSettingEnabled;
        private bool audioProtectionSettingEnabled;
        private bool enableMrtSettingEnabled;
        private bool busyLightSettingEnabled;
        private bool voiceControlSettingEnabled;
        private bool callAssistSettingEnabled;
        private bool powerNapSettingEnabled;
        private bool ivcSettingEnabled;
        private bool autoRejectMobileSettingEnabled;

        /// <summary>
        /// Set once in the constructor; null means the device has no language entry, which both the
        /// cache and UpdateSettingsGroups check.
        /// </summary>
        private readonly string languageName;

        /// <summary>
        /// Builds a complete cache at once so that UpdateSettingsGroups can index every key; values
        /// are placeholders until UpdateSettingsFromDevice reads the device.
        /// </summary>
        public Settings(IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;
            usbDevice = device as IDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            // Starts empty, so no setting counts as protected until the host fills this list.
            ProtectedParameterIds = new List<int>();

            // Stays "N/A" when the parameter is empty or when reading it throws.
            string skuNo = "N/A";
            languageName = null;
            try
            {
                // The part number is read from the device parameter 5050.
                string skuNoParameter = device.GetStringParameter(5050, -1);
                if (!string.IsNullOrEmpty(skuNoParameter))
                {
                    skuNo = skuNoParameter;
                }
                // The language is read only when the firmware is 1.41.0 or later, e.g. 1.40.9
                // compares below and leaves languageName null, so no language entry is added.
                if (device.FirmwareVersion.CompareTo(new Version(1, 41, 0)) >= 0)
                {
                    var languageIndex = device.GetIntegerParameter(5023, -1);
                    languageName = Utilities.GetLanguageName(languageIndex);
                }
            }
            catch (Exception ex)
            {
                // Read failures are logged and swallowed so construction continues with the
                // defaults; a value already read before the exception is kept.
                Logger.Write(string.Format("MOTION: Exception reading static texts in constructor: {0}", ex));
            }

            // Setup all settings. A setting must be set for all settings that should be sendt as a settings file!
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));
            // Both list settings start on their first name and the bool settings start false until
            // the device is read.
            deviceSettings[soundSettingGuid] = new Setting(soundSettingGuid, soundSettingName, soundSettingHelp, soundSettingEnabled, false, false, true, new ListSettingValue(new List<string>(soundSettingValueNames), soundSettingValueNames[0]));
            deviceSettings[audioProtectionSettingGuid] = new Setting(audioProtectionSettingGuid, audioProtectionSettingName, audioProtectionSettingHelp, audioProtectionSettingEnabled, false, false, true, new ListSettingValue(new List<string>(audioProtectionSettingValueNames), audioProtectionSettingValueNames[0]));
            deviceSettings[enableMrtGuid] = new Setting(enableMrtGuid, enableMrtSettingName, enableMrtSettingHelp, enableMrtSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[busyLightGuid] = new Setting(busyLightGuid, busyLightSettingName, busyLightSettingHelp, busyLightSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp, voiceControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[callAssistGuid] = new Setting(callAssistGuid, callAssistSettingName, callAssistSettingHelp, callAssistSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[powerNapGuid] = new Setting(powerNapGuid, powerNapSettingName, powerNapSettingHelp, powerNapSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[ivcGuid] = new Setting(ivcGuid, ivcSettingName, ivcSettingHelp, ivcSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[autoRejectMobileGuid] = new Setting(autoRejectMobileGuid, autoRejectMobileSettingName, autoRejectMobileSettingHelp, autoRejectMobileSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Matches the check in UpdateSettingsGroups, which only looks up this key when
            // languageName is set.
            if (languageName != null)
            {
                deviceSettings[languageGuid] = new Setting(languageGuid, languageSettingName, languageSettingHelp, true, false, false, false, new StaticTextSettingValue(languageName));
            }

            // Setup headset settings group
            UpdateSettingsGroups();
        }

        /// <summary>
        /// True when SettingsGroups returns settings for the current firmware
        /// version of the device.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return true; } }

        /// <summary>
        /// The online form always reports settings, since the cache is filled in the constructor.
        /// </summary>
        public override bool HasSettings { get { return true; } }

        /// <summary>
        /// Builds a new read-only list on each call, with the headset group first and product
        /// information second.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { headsetGroup, productInfoGroup }); } }

        /// <summary>
        /// Replaces each editable entry with a new Setting built from the device's current value,
        /// so any unwritten edits are lost.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("MOTION: UpdateSettingsFromDevice");
            
            // Pending edits are cleared first, even when the early return below skips the read.
            unwrittenSettingIds.Clear();

            // With no device connected the cache and groups are left as they were.
            if (pluginDevice.device == null) return;
            try
            {
                // Shares deviceAccessLock with ApplySettings and ResetSettingsToDefaultValues so
                // parameter accesses are serialized.
                lock (pluginDevice.deviceAccessLock)
                {
                    // The profile is the byte at index 4 of the array, e.g. a value of 2 selects
                    // "Outdoor"; a shorter array or a byte above 2 throws and ends up in the catch
                    // below.
                    var soundSettingValues = (byte[])device.GetByteArrayParameter(5069, -1);
                    var soundSettingProtected = ProtectedParameterIds.Contains(5069);
                    soundSettingEnabled = !soundSettingProtected;
                    // A protected parameter makes its setting disabled and marked protected in the
                    // same step.
                    deviceSettings[soundSettingGuid] = new Setting(soundSettingGuid, soundSettingName, soundSettingHelp, soundSettingEnabled, soundSettingProtected, false, true, new ListSettingValue(new List<string>(soundSettingValueNames), soundSettingValueNames[soundSettingValues[4]]));

                    // Any positive value selects the second name; ApplySettings writes 3 for that
                    // choice, so a read of 3 survives a round trip.
                    var audioProtectingValue = device.GetIntegerParameter(5004, -1);
                    var audioProtectingValueProtected = ProtectedParameterIds.Contains(5004);
                    audioProtectionSettingEnabled = !audioProtectingValueProtected;
                    // The same read-flag-replace pattern repeats for every editable setting below.
                    deviceSettings[audioProtectionSettingGuid] = new Setting(audioProtectionSettingGuid, audioProtectionSettingName, audioProtectionSettingHelp, audioProtectionSettingEnabled, audioProtectingValueProtected, false, true, new ListSettingValue(new List<string>(audioProtectionSettingValueNames), audioProtectionSettingValueNames[(audioProtectingValue > 0 ? 1 : 0)]));

                    // Integer parameters are turned into bools with a greater-than-zero test, so
                    // the specific nonzero value the device reports is not kept in the cache.
                    var enableMrt = device.GetIntegerParameter(5051, -1);
                    var enableMrtProtected = ProtectedParameterIds.Contains(5051);
                    enableMrtSettingEnabled = !enableMrtProtected;
                    deviceSettings[enableMrtGuid] = new Setting(enableMrtGuid, enableMrtSettingName, enableMrtSettingHelp, enableMrtSettingEnabled, enableMrtProtected, false, true, new BoolSettingValue(enableMrt > 0));
                    
                    // Boolean parameters are stored directly, without a conversion.
                    var busyLight = device.GetBooleanParameter(4008, -1);
                    var busyLightProtected = ProtectedParameterIds.Contains(4008);
                    busyLightSettingEnabled = !busyLightProtected;
                    deviceSettings[busyLightGuid] = new Setting(busyLightGuid, busyLightSettingName, busyLightSettingHelp, busyLightSettingEnabled, busyLightProtected, false, true, new BoolSettingValue(busyLight));

                    var voiceControl = device.GetBooleanParameter(4009, -1);
                    var voiceControlProtected = ProtectedParameterIds.Contains(4009);
                    voiceControlSettingEnabled = !voiceControlProtected;
                    deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp, voiceControlSettingEnabled, voiceControlProtected, false, true, new BoolSettingValue(voiceControl));

                    // Written back as 1 or 0 in ApplySettings.
                    var callAssist = device.GetIntegerParameter(4010, -1);
                    var callAssistProtected = ProtectedParameterIds.Contains(4010);
                    callAssistSettingEnabled = !callAssistProtected;
                    deviceSettings[callAssistGuid] = new Setting(callAssistGuid, callAssistSettingName, callAssistSettingHelp, callAssistSettingEnabled, callAssistProtected, false, true, new BoolSettingValue(callAssist > 0));

                    // Written back as 2 or 0 in ApplySettings.
                    var powerNap = device.GetIntegerParameter(4011, -1);
                    var powerNapProtected = ProtectedParameterIds.Contains(4011);
                    powerNapSettingEnabled = !powerNapProtected;
                    deviceSettings[powerNapGuid] = new Setting(powerNapGuid, powerNapSettingName, powerNapSettingHelp, powerNapSettingEnabled, powerNapProtected, false, true, new BoolSettingValue(powerNap > 0));

                    var ivc = device.GetIntegerParameter(4012, -1);
                    var ivcProtected = ProtectedParameterIds.Contains(4012);
                    ivcSettingEnabled = !ivcProtected;
                    deviceSettings[ivcGuid] = new Setting(ivcGuid, ivcSettingName, ivcSettingHelp, ivcSettingEnabled, ivcProtected, false, true, new BoolSettingValue(ivc > 0));

                    var autoReject = device.GetBooleanParameter(4013, -1);
                    var autoRejectProtected = ProtectedParameterIds.Contains(4013);
                    autoRejectMobileSettingEnabled = !autoRejectProtected;
                    deviceSettings[autoRejectMobileGuid] = new Setting(autoRejectMobileGuid, autoRejectMobileSettingName, autoRejectMobileSettingHelp, autoRejectMobileSettingEnabled, autoRejectProtected, false, true, new BoolSettingValue(autoReject));
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown; entries replaced before the failure stay updated, but the
                // groups are not rebuilt because UpdateSettingsGroups below is skipped.
                Logger.Write(string.Format("MOTION: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }

            // Rebuilds the groups so they hold the new Setting instances.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// True after any SetSetting on a known id until ApplySettings writes it or
        /// UpdateSettingsFromDevice clears the list.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        public override void Invoke(Guid id)
        {
            // No invoke on these settings
        }

        /// <summary>
        /// Writes each pending id in a fixed order and removes it from the list only after its
        /// write returns, so if a write throws, that id and all later ones stay pending for the
        /// next call.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("MOTION: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges())
            {
                return;
            }

            // With no device the pending ids are kept and nothing is written.
            if (pluginDevice.device == null) return;
            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    // Unsaved changes
                    if (unwrittenSettingIds.Contains(soundSettingGuid))
                    {
                        var soundSetting = (ListSettingValue)deviceSettings[soundSettingGuid].Value;
                        // Finds the index of the chosen name in the value list, e.g. "Car" gives
                        // 1, so the array written is { 1, 1 }.
                        var i = Array.FindIndex(soundSetting.Values.ToArray(), valueName => valueName == soundSetting.Value);
                        // The first byte is always 1 and the second carries the chosen profile
                        // index.
                        var newValue = new[] { (byte)1, (byte)i };
                        device.SetParameter(5069, newValue, -1);
                        unwrittenSettingIds.Remove(soundSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(audioProtectionSettingGuid))
                    {
                        var audioProtectionSetting = (ListSettingValue)deviceSettings[audioProtectionSettingGuid].Value;
                        // The first name is written as 0 and any other choice as 3.
                        device.SetParameter(5004, (audioProtectionSetting.Value == audioProtectionSetting.Values[0]) ? 0 : 3, -1);
                        unwrittenSettingIds.Remove(audioProtectionSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(enableMrtGuid))
                    {
                        var setting = (BoolSettingValue)deviceSettings[enableMrtGuid].Value;
                        // Enabled is written as 20 and disabled as 0; the read side treats any
                        // positive value as enabled.
                        device.SetParameter(5051, setting.Value ? 20 : 0, -1);
                        unwrittenSettingIds.Remove(enableMrtGuid);
                    }
                    if (unwrittenSettingIds.Contains(busyLightGuid))
                    {
                        var busyLight = (BoolSettingValue)deviceSettings[busyLightGuid].Value;
                        // The value must be the BoolSettingValue the cache holds for this id,
                        // since the cast throws for any other type.
                        device.SetParameter(4008, (bool)busyLight.Value, -1);
                        unwrittenSettingIds.Remove(busyLightGuid);
                    }
                    if (unwrittenSettingIds.Contains(voiceControlGuid))
                    {
                        var voiceControl = (BoolSettingValue)deviceSettings[voiceControlGuid].Value;
                        device.SetParameter(4009, voiceControl.Value, -1);
                        unwrittenSettingIds.Remove(voiceControlGuid);
                    }
                    if (unwrittenSettingIds.Contains(callAssistGuid))
                    {
                        var callAssist = (BoolSettingValue)deviceSettings[callAssistGuid].Value;
                        // Each integer-backed bool is written with its own nonzero value, here 1.
                        device.SetParameter(4010, callAssist.Value ? 1 : 0, -1);
                        unwrittenSettingIds.Remove(callAssistGuid);
                    }
                    if (unwrittenSettingIds.Contains(powerNapGuid))
                    {
                        var powerNap = (BoolSettingValue)deviceSettings[powerNapGuid].Value;
                        // Enabled is written as 2 for this parameter.
                        device.SetParameter(4011, powerNap.Value ? 2 : 0, -1);
                        unwrittenSettingIds.Remove(powerNapGuid);
                    }
                    if (unwrittenSettingIds.Contains(ivcGuid))
                    {
                        var ivc = (BoolSettingValue)deviceSettings[ivcGuid].Value;
                        // Enabled is written as 4 for this parameter.
                        device.SetParameter(4012, ivc.Value ? 4 : 0, -1);
                        unwrittenSettingIds.Remove(ivcGuid);
                    }
                    if (unwrittenSettingIds.Contains(autoRejectMobileGuid))
                    {
                        var autoReject = (BoolSettingValue)deviceSettings[autoRejectMobileGuid].Value;
                        device.SetParameter(4013, (bool)autoReject.Value, -1);
                        unwrittenSettingIds.Remove(autoRejectMobileGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown to the caller, leaving unwritten ids in the list.
                Logger.Write(string.Format("MOTION: ApplySettings exception: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Changes only the cache; nothing reaches the device until ApplySettings runs. The new
        /// value should be the same type as the cached one, because ApplySettings casts it.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("MOTION: Change setting {0}", id));
            // Check if setting id exists
            if (!deviceSettings.ContainsKey(id))
            {
                // Unknown ids are logged and ignored, so they never enter the pending list.
                Logger.Write(string.Format("MOTION: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Check if id already is in list
            if (!unwrittenSettingIds.Contains(id))
            {
                // Setting the same id twice keeps one pending entry, and the latest value wins.
                unwrittenSettingIds.Add(id);
            }

            // Update the settings cache
            var oldSetting = deviceSettings[id];
            // Name, help, enabled and protected flags are copied from the cached entry, so only
            // the value changes.
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Replaces the base property; the constructor's assignment goes to this override through
        /// virtual dispatch.
        /// </summary>
        public override List<int> ProtectedParameterIds { get; set; }
        /// <summary>
        /// Reset is offered only when the device cast to IDevice succeeded in the constructor.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues { get { return usbDevice != null; } }

        /// <summary>
        /// Triggers the reset on the device, waits for it, tells listeners, then rereads the cache.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("MOTION: Resetting settings to default values");
            if (pluginDevice.device == null) return;
            lock (pluginDevice.deviceAccessLock)
            {
                try
                {
                    // Writing 1 to parameter 5048 starts the reset.
                    device.SetParameter(5048, 1, -1);
                    // Wait for it to finish
                    try
                    {
                        // Polls every half second until the parameter reads nonzero; an exception
                        // during polling ends the wait without failing the call.
                        do
                        {
                            Thread.Sleep(500);
                        } while (device.GetIntegerParameter(5048, -1) == 0);
                    }
                    catch (Exception)
                    {
                        // This kills the device connection, so it throws an exception! 
                    }
                    // Raised after the wait, whether the poll ended normally or by an exception.
                    pluginDevice.NotifyPropertyChanged("Settings");
                }
                catch (Exception ex)
                {
                    Logger.Write("MOTION: ResetSettingsToDefaultValues exception: " + ex.Message);
                    // Only a failure of the start write or the notification reaches here; it is
                    // logged and rethrown, and the cache is then not refreshed.
                    throw;
                }

                // Update cache
                UpdateSettingsFromDevice();
            }
        }

        /// <summary>
        /// Update the cached settings for the device
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Every key used here must already be in the cache, which the constructor ensures
            // before its first call. The order of this list, with voice control ahead of the mute
            // reminder, is the order the entries are shown in.
            var headsetSettings = new List<Setting>
            {
                deviceSettings[soundSettingGuid],
                deviceSettings[audioProtectionSettingGuid],
                deviceSettings[voiceControlGuid],
                deviceSettings[enableMrtGuid],
                deviceSettings[busyLightGuid],
                deviceSettings[callAssistGuid],
                deviceSettings[powerNapGuid],
                deviceSettings[ivcGuid],
                deviceSettings[autoRejectMobileGuid]
            };
            // The language entry is added last and only when the device reported one.
            if (languageName != null)
            {
                headsetSettings.Add(deviceSettings[languageGuid]);
            }
            // The headset group uses SharedGroupId0 and product information uses SharedGroupId2.
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);
            
            productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, new List<Setting>
                {                
                    deviceSettings[fwVersionGuid],
                    deviceSettings[skuNoGuid]                
                });
        }
    }

    /// <summary>
    /// No settings offline - empty.
    /// </summary>
    internal class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Reports that it has no settings for the firmware version, and its group list is empty.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }
        public override bool HasSettings { get { return true; } }
        /// <summary>
        /// A new empty list is returned on every call.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); } }
    }
}
