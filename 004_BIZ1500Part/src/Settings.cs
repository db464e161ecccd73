/*
 * Presents a headset's configuration to a host settings interface and keeps it in step with the
 * device. The constructor reads product information and fills one Guid-keyed dictionary with every
 * Setting. UpdateSettingsFromDevice reloads the adjustable values under the plugin device's lock,
 * and SetSetting only stages edits until ApplySettings writes them back. Each read or edit
 * replaces a dictionary entry, then UpdateSettingsGroups rebuilds the three groups the host reads.
 * When the host passes the list of softphones, the setter checks the device's stored target
 * softphone, chooses a new one if that target is not listed, and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace BIZ1500_Part
{
    class Settings : SettingsBase
    {

        private const string standardSoftphoneName = "Standard softphone";
        private Guid standardSoftphoneGuid = new Guid("0BD314EA-459E-4C85-A63A-0CE07BE05A94");

        private const string productInfoGroupName = "Product Information";
        private readonly Guid productInfoGroupGuid = new Guid("7BD83F34-71E6-4832-8831-375727A677CE");

        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private readonly Guid audioNameGuid = new Guid("8775D82D-278F-4B31-B7FE-7FC6656442D0");

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("8FE0995F-85DF-4088-89EE-1A7A656F9840");

        private const string lyncCompliantName = "Certified for Skype for Business";
        private const string lyncCompliantHelp = "Shows if your device is certified for Skype for Business.";
        private readonly Guid lyncCompliantGuid = new Guid("8CF49E95-D507-4F3D-A81C-DB83D80D9BF0");

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("1D72B4BA-9B06-4B31-A17F-213A59AEBCC0");

        private const string audioGroupName = "Audio";
        private readonly Guid audioGroupGuid = new Guid("6F23D27C-84C6-4C4F-9432-E74EC598171C");

        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private readonly Guid toneSettingGuid = new Guid("F4F45090-F2E4-4896-AA69-3BBFB5955FEA");
        /// <summary>
        /// The order of these names matches the device's tone index. ApplySettings writes a name's
        /// position in this array, and UpdateSettingsFromDevice uses the device integer as an index
        /// into it; for example, 1 is shown as "Bass".
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble"};

        private const string enableMuteSettingName = "Mute reminder tone";
        private const string enableMuteSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private readonly Guid enableMuteGuid = new Guid("ED919B55-41E2-41FB-97CD-3ACEFA4B0EE8");

        private const string enableLocalRingtoneSettingName = "Ringtone in headset";
        private const string enableLocalRingtoneSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        private readonly Guid enableLocalRingtoneGuid = new Guid("5D2EC0DE-1BC1-40AD-8E35-6A5D26ABBD77");

        private const string enableButtonSoundsSettingName = "Button sounds";
        private const string enableButtonSoundsSettingHelp = "When enabled, buttons will make a sound when pressed on the controller.";
        private readonly Guid enableButtonSoundsGuid = new Guid("3B635206-24D1-48A0-AA56-688F6C3BA6F3");

        private const string softphoneGroupName = "Softphone (PC)";
        private readonly Guid softphoneGroupGuid = new Guid("7A13CA0B-0A3D-4C13-BF17-04F7D26E9767");

        private const string enableSoftphoneSettingName = "Softphone integration";
        private const string enableSoftphoneSettingHelp = "Softphone integration connects the buttons on your device with the softphone, so you can answer, end or mute calls directly from your Fenlario device. If you have issues with softphones interfering with each other, try to disable softphone integration.";
        private readonly Guid enableSoftphoneGuid = new Guid("D55E5B8E-F7EF-4DB6-8889-2DBD63546557");

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private readonly Guid preferredSoftphoneGuid = new Guid("A8D66E58-7FF1-44A7-90CF-283BCDE2B314");

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Holds all ten settings under fixed keys. The constructor fills every key before
        /// UpdateSettingsGroups runs, because that method looks up each key directly and would
        /// throw on a missing one.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids edited through SetSetting and not yet written. Each id appears at most once, and an
        /// id is removed only after its own device write succeeds.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// The standard softphone entry is always placed at index 0 and serves as the fallback
        /// display value. Display names are mapped back to ids by the first entry whose name
        /// matches.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Set only by CheckForPassword. While true, every parameter counts as protected and reset
        /// to defaults is not offered.
        /// </summary>
        private bool isPasswordProtected;
        private SettingsGroup productInfoGroup;
        private SettingsGroup audioGroup;
        /// <summary>
        /// These enabled flags stay false until UpdateSettingsFromDevice runs, so the constructor
        /// builds every adjustable setting in a disabled state.
        /// </summary>
        private bool toneSettingEnabled;
        private bool enableMuteSettingEnabled;
        private bool enableLocalRingtoneSettingEnabled;
        private bool enableButtonSoundsSettingEnabled;
        private SettingsGroup softphoneGroup;
        private bool enableSoftphoneSettingEnabled;
        private bool preferredSoftphoneSettingEnabled;

        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            // These placeholders survive only if a read throws; skuNo also keeps "N/A" when the
            // device returns an empty string.
            var skuNo = "N/A";
            var audioname = "N/A";
            var strSPPartNumber = string.Empty;

            this.device = device;
            this.pluginDevice = pluginDevice;
            this.deviceSettings = new Dictionary<Guid, Setting>(); 
            this.unwrittenSettingIds = new List<Guid>();
            this.ProtectedParameterIds = new List<int>();
            this.availableSoftphoneInfos = new List<SoftphoneInfo>() { new SoftphoneInfo() { Id = this.standardSoftphoneGuid, Name = standardSoftphoneName } };

            // One try covers all three reads, so an exception in an early read skips the later
            // ones and leaves their defaults. Construction still goes on.
            try
            {
                audioname = device.GetStringParameter(4, -1);

                var strSkuNo = device.GetStringParameter(5050, -1);
                if (!string.IsNullOrEmpty(strSkuNo))
                {
                    skuNo = strSkuNo;
                }

                var SPPartID = device.GetByteArrayParameter(3500, -1);
                if ((SPPartID != null) && (SPPartID.Length > 0))
                {
                    strSPPartNumber = Utilities.GetValueAndServicePackString(SPPartID);
                }
            }
            catch (Exception e)
            {
                Logger.Write("BIZ1500: Settings constructor exception: " + e);
            }

            this.deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioname));

            if (strSPPartNumber.Length > 0)
            {
                this.deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), strSPPartNumber)));
            }
            else
            {
                this.deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            }

            this.deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            this.deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            // Adjustable settings start with placeholder values (tone "Normal", switches off)
            // until the first UpdateSettingsFromDevice replaces them with device values.
            this.deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.toneSettingValueNames), this.toneSettingValueNames[0]));
            this.deviceSettings[enableMuteGuid] = new Setting(enableMuteGuid, enableMuteSettingName, enableMuteSettingHelp, this.enableMuteSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableLocalRingtoneGuid] = new Setting(enableLocalRingtoneGuid, enableLocalRingtoneSettingName, enableLocalRingtoneSettingHelp, this.enableLocalRingtoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableButtonSoundsGuid] = new Setting(enableButtonSoundsGuid, enableButtonSoundsSettingName, enableButtonSoundsSettingHelp, this.enableButtonSoundsSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableSoftphoneGuid] = new Setting(enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, this.enableSoftphoneSettingEnabled, false, false, true, new BoolSettingValue(false));

            // At this point the list holds only the standard entry, so the preferred softphone
            // starts as that entry.
            var softphoneNameValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(softphoneNameValues), softphoneNameValues[0]));

            // Builds the groups right away so that SettingsGroups returns usable groups before any
            // device read.
            this.UpdateSettingsGroups();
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

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // The order is audio, softphone, then product information. Each call wraps the
                // groups most recently built by UpdateSettingsGroups.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { this.audioGroup, this.softphoneGroup, this.productInfoGroup });
            }
        }
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // Without a device the list is left untouched and nothing is written.
                if (this.device == null)
                {
                    return;
                }
                // The list is rebuilt as the standard entry followed by the passed entries in
                // their given order.
                var softphoneInfos = value;
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = this.standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (var softphoneInfo in softphoneInfos)
                {
                    availableSoftphoneInfos.Add(softphoneInfo);
                }
                try
                {
                    // If the stored text does not parse, the error is only logged and the
                    // selection below runs, unless some entry's Id happens to equal the unparsed
                    // value.
                    var targetSoftphoneGuidString = device.GetStringParameter(10005, -1);
                    var soTargetSoftphoneGuid = Guid.Empty;
                    try
                    {
                        soTargetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception exception)
                    {
                        Logger.Write("BIZ1500: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                    }

                    var softphoneInFocusIsAvailable = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == soTargetSoftphoneGuid).Any();
                    // A new target is chosen only when no listed entry has the stored id. For
                    // example, a non-compliant device given [A flagged IsLyncSoftphone, B plain]
                    // with no SDK softphone has a count of 2, so the loop below picks B.
                    if (!softphoneInFocusIsAvailable)
                    {
                        var lyncSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        
                        // A compliant device picks the first IsLyncSoftphone entry, or the
                        // standard entry when there is none.
                        if (device.IsLyncCompliant)
                        {
                            if (lyncSoftphoneInfo != null)
                            {
                                soTargetSoftphoneGuid = lyncSoftphoneInfo.Id;
                            }
                            else
                            {
                                soTargetSoftphoneGuid = this.standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            var firstSdkSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (firstSdkSoftphoneInfo != null)
                            {
                                soTargetSoftphoneGuid = firstSdkSoftphoneInfo.Id;
                            }
                            else if ((lyncSoftphoneInfo != null) && (softphoneInfos.Count == 1))
                            {
                                soTargetSoftphoneGuid = lyncSoftphoneInfo.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                soTargetSoftphoneGuid = Guid.Empty;
                                foreach (var softphoneInfo in softphoneInfos)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        soTargetSoftphoneGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }
                                // Guid.Empty here means the loop found no non-Lync entry, because
                                // the variable is cleared before the loop.
                                // For example, two Lync entries and nothing else reach this branch
                                // and pick the first Lync softphone.
                                if (soTargetSoftphoneGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphoneInfo != null)
                                    {
                                        soTargetSoftphoneGuid = lyncSoftphoneInfo.Id;
                                    }
                                    else
                                    {
                                        soTargetSoftphoneGuid = this.standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                soTargetSoftphoneGuid = this.standardSoftphoneGuid;
                            }
                        }
                        // The stored target is rewritten only when a new one was chosen. If the
                        // stored target is already listed, it is left as it is.
                        device.SetParameter(10005, soTargetSoftphoneGuid.ToString(), -1);
                    }

                    var softphoneNameValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var selectedSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => soTargetSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // The name falls back to the standard entry at index 0 when no entry has the
                    // chosen id.
                    var s = selectedSoftphone != null ? selectedSoftphone.Name : this.availableSoftphoneInfos[0].Name;
                    this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(softphoneNameValues, s));

                    // Parameter 2404 is written on every successful run, even when the target did
                    // not change. Its value comes from the standard/IsLyncSoftphone test in
                    // ConvertSoftphoneGuidToProprietaryTelephonyControl.
                    device.SetParameter(2404, this.ConvertSoftphoneGuidToProprietaryTelephonyControl(soTargetSoftphoneGuid), -1);
    
                    // The groups still hold the replaced Setting objects until they are rebuilt
                    // here.
                    this.UpdateSettingsGroups();
                }
                catch (Exception e)
                {
                    Logger.Write("BIZ1500: Exception during initialization of HID interface: " + e);
                }
            }
        }
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // This reflects the last CheckForPassword result. Before the first
                // UpdateSettingsFromDevice it is false, so reset is offered.
                return !this.isPasswordProtected;
            }
        }

        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("BIZ1500: UpdateSettingsFromDevice");

            // Pending edits are dropped first, even when the method returns early for lack of a
            // device.
            this.unwrittenSettingIds.Clear();

            if (this.pluginDevice.device == null)
            {
                return;
            }

            // The same lock is taken by ApplySettings and ResetSettingsToDefaultValues, so reads
            // and writes on the device never interleave.
            lock (this.pluginDevice.deviceAccessLock)
            {
                // Must run before any IsParameterProtected call, because those calls read the flag
                // it sets.
                this.CheckForPassword();
                try
                {
                    var soTargetSoftphoneGuid = Guid.Empty;
                    var toneSettingsIndex = device.GetIntegerParameter(5009, -1);
                    var isToneSettingProtected = this.IsParameterProtected(5009);
                    this.toneSettingEnabled = !isToneSettingProtected;
                    // The device integer is used directly as an array index; for example, 2 gives
                    // "Treble". A value outside 0 to 2 throws, and the catch below rethrows it.
                    this.deviceSettings[toneSettingGuid] = new Setting(this.toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, isToneSettingProtected, false, true, new ListSettingValue(new List<string>(this.toneSettingValueNames), this.toneSettingValueNames[toneSettingsIndex]));

                    var mICMUTESensitivity = device.GetIntegerParameter(5051, -1);
                    var isEnableMuteSettingProtected = this.IsParameterProtected(5051);
                    this.enableMuteSettingEnabled = !isEnableMuteSettingProtected;
                    // Any positive integer is shown as on. ApplySettings writes 20 or 0, so a
                    // stored 20 reads back as true.
                    this.deviceSettings[enableMuteGuid] = new Setting(this.enableMuteGuid, enableMuteSettingName, enableMuteSettingHelp, this.enableMuteSettingEnabled, isEnableMuteSettingProtected, false, true, new BoolSettingValue((mICMUTESensitivity>0)));

                    var localRing = device.GetBooleanParameter(5061, -1);
                    var isEnableLocalRingtoneSettingProtected = this.IsParameterProtected(5061);
                    this.enableLocalRingtoneSettingEnabled = !isEnableLocalRingtoneSettingProtected;
                    this.deviceSettings[enableLocalRingtoneGuid] = new Setting(this.enableLocalRingtoneGuid, enableLocalRingtoneSettingName, enableLocalRingtoneSettingHelp, this.enableLocalRingtoneSettingEnabled, isEnableLocalRingtoneSettingProtected, false, true, new BoolSettingValue(localRing));

                    var forsounds = device.GetIntegerParameter(5086, -1);
                    var isEnableButtonSoundsSettingProtected = this.IsParameterProtected(5086);
                    this.enableButtonSoundsSettingEnabled = !isEnableButtonSoundsSettingProtected;
                    // As with the mute tone, any positive value means on; ApplySettings writes 255
                    // or 0 here.
                    this.deviceSettings[enableButtonSoundsGuid] = new Setting(this.enableButtonSoundsGuid, enableButtonSoundsSettingName, enableButtonSoundsSettingHelp, this.enableButtonSoundsSettingEnabled, isEnableButtonSoundsSettingProtected, false, true, new BoolSettingValue(forsounds>0));

                    var enableSoftphoneIntegration = device.GetBooleanParameter(2408, -1);
                    var isEnableSoftphoneIntegrationSettingProtected = this.IsParameterProtected(2408);
                    this.enableSoftphoneSettingEnabled = !isEnableSoftphoneIntegrationSettingProtected;
                    this.deviceSettings[enableSoftphoneGuid] = new Setting(this.enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, this.enableSoftphoneSettingEnabled, isEnableSoftphoneIntegrationSettingProtected, false, true, new BoolSettingValue(enableSoftphoneIntegration));

                    var targetSoftphoneGuidString = device.GetStringParameter(10005, -1);
                    // As in the softphone list setter, a malformed stored id is only logged and
                    // leaves Guid.Empty.
                    try
                    {
                        soTargetSoftphoneGuid = new Guid(targetSoftphoneGuidString);
                    }
                    catch (Exception exception)
                    {
                        Logger.Write("BIZ1500: Invalid TARGET_SOFTPHONE_GUID value - exception: " + exception);
                    }
                    // The preferred softphone setting is enabled according to the integration
                    // value rather than the protection check, and it is always built as
                    // unprotected.
                    this.preferredSoftphoneSettingEnabled = enableSoftphoneIntegration;
                    var softphoneNameValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var selectedSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => soTargetSoftphoneGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var s = selectedSoftphone != null ? selectedSoftphone.Name : this.availableSoftphoneInfos[0].Name;
                    this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(softphoneNameValues, s));

                    // The plugin device's focus is kept equal to the stored target. Listeners are
                    // notified only when it actually changes.
                    if (this.pluginDevice.SoftphoneInFocus != soTargetSoftphoneGuid)
                    {
                        this.pluginDevice.SoftphoneInFocus = soTargetSoftphoneGuid;
                        this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("BIZ1500: UpdateSettingsFromDevice exception: {0}", e));
                    // The rethrow skips UpdateSettingsGroups, so the groups keep their old Setting
                    // objects while the dictionary may already hold some new ones.
                    throw;
                }
                this.UpdateSettingsGroups();
            }
        }

        public override bool HasUnsavedChanges()
        {
            return this.unwrittenSettingIds.Count > 0;
        }

        public override void Invoke(Guid id)
        {
        }

        public override void ApplySettings()
        {
            // Pending settings are written in a fixed order. An exception stops the sequence, and
            // the failing setting and every later one stay pending for the next call.
            Logger.Write(string.Format("BIZ1500: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!this.HasUnsavedChanges())
            {
                return;
            }

            if (this.pluginDevice.device == null)
            {
                return;
            }

            lock (this.pluginDevice.deviceAccessLock)
            {
                var isInConfigurationMode = false;
                Exception exception = null;

                try
                {
                    if (this.unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        var setting = this.deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The selected name's position in Values is written, which matches the
                        // order of toneSettingValueNames.
                        var selectedToneSettingIndex = setting.Values.IndexOf(setting.Value);
                        device.SetParameter(5009, selectedToneSettingIndex, -1);
                        this.unwrittenSettingIds.Remove(toneSettingGuid);
                    }
                    if (this.unwrittenSettingIds.Contains(enableMuteGuid))
                    {
                        var setting = this.deviceSettings[enableMuteGuid].Value as BoolSettingValue;
                        device.SetParameter(5051, setting.Value ? 20 : 0, -1);
                        this.unwrittenSettingIds.Remove(enableMuteGuid);
                    }
                    if (this.unwrittenSettingIds.Contains(enableLocalRingtoneGuid))
                    {
                        var setting = this.deviceSettings[enableLocalRingtoneGuid].Value as BoolSettingValue;
                        device.SetParameter(5061, setting.Value, -1);
                        this.unwrittenSettingIds.Remove(enableLocalRingtoneGuid);
                    }
                    if (this.unwrittenSettingIds.Contains(enableButtonSoundsGuid))
                    {
                        var setting = this.deviceSettings[enableButtonSoundsGuid].Value as BoolSettingValue;
                        device.SetParameter(5086, setting.Value ? 255 : 0, -1);
                        this.unwrittenSettingIds.Remove(enableButtonSoundsGuid);
                    }
                    if (this.unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        var setting = this.deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;

                        // The display name is mapped back to an id by the first entry with that
                        // name. With no match, the standard softphone is written.
                        var selectedInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        var soTargetSoftphoneGuid = selectedInfo != null ? selectedInfo.Id : this.standardSoftphoneGuid;
                        device.SetParameter(10005, soTargetSoftphoneGuid.ToString(), -1);
                        // Writes the same pair of parameters as the AvailableSoftphones setter,
                        // keeping the stored target and parameter 2404 consistent.
                        device.SetParameter(2404, this.ConvertSoftphoneGuidToProprietaryTelephonyControl(soTargetSoftphoneGuid), -1);
                        this.pluginDevice.SoftphoneInFocus = soTargetSoftphoneGuid;
                        this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        this.unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }
                    // Integration is written last, and only if parameter 5028 reads true;
                    // otherwise the exception below leaves it pending, while the earlier writes
                    // stay done.
                    if (this.unwrittenSettingIds.Contains(enableSoftphoneGuid))
                    {
                        Logger.Write("BIZ1500: Entering configuration update mode");
                        var isInIdleState = device.GetBooleanParameter(5028, -1);

                        if (!isInIdleState)
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        // Set only after the check passes, so command 5029 is sent only for a
                        // write that got past it.
                        isInConfigurationMode = true;

                        var setting = this.deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                        device.SetParameter(2408, setting.Value, -1);
                        this.unwrittenSettingIds.Remove(enableSoftphoneGuid);
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    Logger.Write(string.Format("BIZ1500: ApplySettings exception: {0}", e));
                }
                finally
                {
                    try
                    {
                        // After an integration write the groups are not rebuilt, because that path
                        // only sends command 5029.
                        if (isInConfigurationMode)
                        {
                            Logger.Write("BIZ1500: Leaving configuration update mode");
                            device.SendCommand(5029, -1);
                        }
                        else
                        {
                            this.UpdateSettingsGroups();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure here replaces any earlier exception, so only the later one
                        // reaches the caller.
                        exception = e;
                    }
                }

                if (exception != null)
                {
                    // The exception is rethrown inside the lock, after the finally block has
                    // finished.
                    throw exception;
                }
            }
        }

        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("BIZ1500: Change setting {0}", id));
            // Unknown ids are logged and ignored. Known ids are staged without any device access
            // and without checking Enabled or IsProtected.
            if (!this.deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("BIZ1500: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            var original = this.deviceSettings[id];
            // The new value replaces the old one, and all other metadata of the setting is kept.
            this.deviceSettings[id] = new Setting(original.Id, original.Name, original.HelpText, original.Enabled, original.IsProtected, original.CanInvoke, original.IncludeInConfigurationFile, newValue);

            // Turning integration on or off enables or disables the preferred softphone setting at
            // once, before anything is applied. The new value must be a BoolSettingValue.
            if (id == enableSoftphoneGuid)
            {
                var setting = this.deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                var enable = setting.Value;
                var original2 = this.deviceSettings[preferredSoftphoneGuid];
                this.preferredSoftphoneSettingEnabled = enable;
                this.deviceSettings[preferredSoftphoneGuid] = new Setting(original2.Id, original2.Name, original2.HelpText, this.preferredSoftphoneSettingEnabled, original2.IsProtected, original2.CanInvoke, original2.IncludeInConfigurationFile, original2.Value);
            }
            this.UpdateSettingsGroups();
        }

        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("BIZ1500: Resetting settings to default values");

            if (this.pluginDevice.device == null)
            {
                return;
            }

            lock (this.pluginDevice.deviceAccessLock)
            {
                try
                {
                    // permission to reset config
                    var isInIdleState = device.GetBooleanParameter(5028, -1);

                    // A reset runs only when parameter 5028 reads true; otherwise an exception is
                    // thrown and nothing is written.
                    if (isInIdleState)
                    {
                        // The stored target softphone is overwritten before the reset starts, so
                        // this write remains even if the reset fails.
                        device.SetParameter(10005, Guid.Empty.ToString(), -1);
                        try
                        {
                            try
                            {
                                // reset
                                device.SetParameter(5048, 1, -1);
                                // wait for operation to complete
                                try
                                {
                                    do
                                    {
                                        // Polls every 500 ms until parameter 5048 reads nonzero.
                                        // For example, reads of 0 and then 1 end the wait after
                                        // about one second. A read exception ends polling quietly.
                                        System.Threading.Thread.Sleep(500);
                                    } while (device.GetIntegerParameter(5048, -1) == 0);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Write("BIZ1500: ResetSettingsToDefaultValues exception: " + e.Message);
                                throw;
                            }
                        }
                        finally
                        {
                            // Command 5029 is sent whether the reset succeeded or failed, once the
                            // idle check has passed.
                            device.SendCommand(5029, -1);
                        }
                    }
                    else
                    {
                        Logger.Write("BIZ1500: ResetSettingsToDefaultValues: Configuration mode permission denied");
                        throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("BIZ1500: ResetSettingsToDefaultValues exception: " + e.Message);
                    throw;
                }
            }
        }

        private void UpdateSettingsGroups()
        {
            // Each list is built from the current dictionary entries, so this must run after every
            // replacement for the host to see it.
            var audioSettings = new List<Setting>() { this.deviceSettings[toneSettingGuid], this.deviceSettings[enableMuteGuid], this.deviceSettings[enableLocalRingtoneGuid], this.deviceSettings[enableButtonSoundsGuid] };
            var softphoneSettings = new List<Setting>() { this.deviceSettings[enableSoftphoneGuid], this.deviceSettings[preferredSoftphoneGuid] };

            this.audioGroup = new SettingsGroup(this.audioGroupGuid, audioGroupName, null, true, audioSettings);
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, false, softphoneSettings);
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>() { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid], deviceSettings[skuNoGuid] });
        }

        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            var lyncInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            // Returns false for the standard softphone or the first IsLyncSoftphone entry, and
            // true for any other id, including one that is not listed.
            if (spGuid.Equals(this.standardSoftphoneGuid) || ((lyncInfo != null) && (spGuid.Equals(lyncInfo.Id))))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        private void CheckForPassword()
        {
            // Cleared first, so a failed read, a null array, an empty array or an all-zero array
            // all mean not protected. Any nonzero byte means protected.
            this.isPasswordProtected = false;
            try
            {
                var hostCoEx = this.device.GetByteArrayParameter(5016, -1);

                foreach (var b in hostCoEx)
                {
                    if (b != 0)
                    {
                        this.isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private bool IsParameterProtected(int parameterId)
        {
            // ProtectedParameterIds starts empty in the constructor and is not filled here, so in
            // this code only the password flag marks a parameter as protected.
            return this.isPasswordProtected || this.ProtectedParameterIds.Contains(parameterId);
        }
    }
}
