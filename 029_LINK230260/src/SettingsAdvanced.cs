/*
 * Presents the device's advanced settings to a settings host as GUID-keyed Setting objects in four
 * groups, and moves their values to and from device parameters through IDevice. The constructor
 * fills deviceSettings with read-only product information and placeholder values.
 * UpdateSettingsFromDevice reads the real values and protection state under
 * pluginDevice.deviceAccessLock. SetSetting records edits in unwrittenSettingIds and adjusts
 * dependent settings, and ApplySettings writes only those pending ids back. Setting objects are
 * replaced rather than changed in place, so each path that changes deviceSettings ends by
 * rebuilding the group snapshots. The AvailableSoftphones setter rebuilds the softphone choices
 * and brings the device's target and preferred softphone parameters into line with them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK230_260
{
    /// <summary>
    /// Device access in UpdateSettingsFromDevice, ApplySettings and the AvailableSoftphones setter
    /// runs under pluginDevice.deviceAccessLock; the constructor, SetSetting and
    /// ResetSettingsToDefaultValues do not take that lock. Every editable setting starts with its
    /// enabled flag false, so the host sees it disabled with a default value until
    /// UpdateSettingsFromDevice has run.
    /// </summary>
    class SettingsAdvanced : SettingsBase
    {
        /// <summary>
        /// Used for every parameter read, write and command. The locked methods test
        /// pluginDevice.device for null, but then call through this field.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Supplies deviceAccessLock, the device null check that makes the locked methods return
        /// early, and SoftphoneInFocus, which this class keeps in step with TARGET_SOFTPHONE_GUID.
        /// </summary>
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Current Setting per GUID, read by UpdateSettingsGroups and ApplySettings. Entries are
        /// replaced whole, never changed in place. After the constructor every key used here
        /// exists, except the asset tag key, which exists only when firmware is 1.5.0 or later.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids edited since the last refresh or apply, in the order they were first edited.
        /// SetSetting checks Contains before adding, so an id appears at most once.
        /// UpdateSettingsFromDevice clears the list and ApplySettings drains it as writes succeed;
        /// a non-empty list is what HasUnsavedChanges reports.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Display names of the two entries this class adds around the host's softphones.
        /// ApplySettings turns the selected display name back into a GUID by matching on Name.
        /// </summary>
        private const string StandardSoftphoneName = "Standard softphone";
        private const string NoneSoftphoneName = "None (Audio only)";
        /// <summary>
        /// Order is kept as Standard first, host-supplied softphones in between, None last. Index 0
        /// is therefore Standard, which the refresh and the setter fall back to when the target
        /// GUID matches no entry.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        /// <summary>
        /// Set only by CheckForPassword during UpdateSettingsFromDevice, so it stays false until
        /// the first refresh. When true, IsParameterProtected reports every parameter as protected
        /// and SupportsResetSettingsToDefaultValues returns false.
        /// </summary>
        private bool isPasswordProtected;

        private const string ProductInfoGroupName = "Product Information";
        private SettingsGroup productInfoGroup;
        private const string AudioNameName = "Windows audio device name";
        private const string AudioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string FirmwareVersionName = "Firmware version";
        private const string FirmwareVersionHelp = "The current firmware version in this device.";
        private const string LyncCompliantName = "Optimized for Microsoft Lync";
        private const string LyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        /// <summary>
        /// Length bounds passed to the asset tag's TextSettingValue: 0 to 55 bytes.
        /// </summary>
        private const int assetTagMinLengthInBytes = 0;
        private const int assetTagMaxLengthInBytes = 55;
        private const string assetTagRegex = "";
        private const string assetTagRegexErrorMessage = "";
        private const string AssetTagSettingName = "Name tag";
        private const string AssetTagSettingHelp = "Assign a name to your product so it can be recognized.";
        /// <summary>
        /// Each *Enabled field caches the Enabled state last given to its Setting. All of them
        /// start false and are set during UpdateSettingsFromDevice, mostly as the inverse of the
        /// parameter's protection.
        /// </summary>
        private bool assetTagEnabled;

        private const string GeneralGroupName = "General";
        private SettingsGroup generalGroup;
        private const string ToneSettingName = "Tone setting";
        private const string ToneSettingHelp = "Select an audio preference for all sounds.";
        private bool toneSettingEnabled;
        private const string EnableLocalRingtoneSettingName = "Ringtone in headset";
        private const string EnableLocalRingtoneSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        private bool enableLocalRingtoneSettingEnabled;
        private const string EnableMuteSettingName = "Mute reminder tone";
        private const string EnableMuteSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private bool enableMuteSettingEnabled;
        private const string EnableButtonSoundsSettingName = "Button sounds";
        private const string EnableButtonSoundsSettingHelp = "When enabled, buttons will make a sound when pressed on the controller.";
        private bool enableButtonSoundsSettingEnabled;
        private const string SafeToneSettingName = "Audio protection (SafeTone)";
        private const string SafeToneSettingHelp = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        /// <summary>
        /// The three SafeTone options sit at list positions 0, 1 and 2, which map to device
        /// SAFE_TONE values 0, 3 and 5.
        /// </summary>
        private bool safeToneSettingEnabled;
        private const string IntelliToneLevel3LimitsSettingName = "IntelliTone average daily audio exposure limit";
        private const string IntelliToneLevel3LimitsSettingHelp = "Select an IntelliTone average daily audio exposure dB limit.";
        /// <summary>
        /// True only while the second SafeTone option is chosen and SAFE_TONE_LEVEL_3_LIMIT is not
        /// protected; SetSetting recomputes it when SafeTone changes.
        /// </summary>
        private bool intelliToneSettingLevel3LimitsEnabled;
        private const string IntelliToneLevel5LimitsSettingName = "Australian acoustic safety guideline (G.616) limit";
        private const string IntelliToneLevel5LimitsSettingHelp = "Select an Australian acoustic guideline (G.616) dB limit.";
        /// <summary>
        /// True only while the third SafeTone option is chosen and SAFE_TONE_LEVEL_5_LIMIT is not
        /// protected.
        /// </summary>
        private bool intelliToneSettingLevel5LimitsEnabled;

        private const string SoftphoneGroupName = "Softphone (PC)";
        private SettingsGroup softphoneGroup;
        private const string PreferredSoftphoneSettingName = "Preferred softphone";
        private const string PreferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private bool preferredSoftphoneSettingEnabled;

        private const string ButtonConfigurationGroupName = "Button Configuration";
        private const string ButtonConfigurationGroupHelpText = "Fenlario LINK 260 allows you to configure the buttons. Select the actions that should occur when a button is activated.";
        private SettingsGroup buttonConfigurationGroup;
        private const string CrossTapSettingName = "Cross button tap action";
        private const string CrossTapSettingHelp = "Select an action for when the button is tapped (less than 1 second).";
        /// <summary>
        /// Tap flags follow protection only; the matching press flags are also forced false while
        /// the tap holds a custom button or push to talk.
        /// </summary>
        private bool crossTapSettingEnabled;
        private const string CrossPressSettingName = "Cross button press action";
        private const string CrossPressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";
        /// <summary>
        /// False when the press parameter is protected or the cross tap is a custom button or push
        /// to talk; in that state the press value is pinned to "No function".
        /// </summary>
        private bool crossPressSettingEnabled;
        private const string TriangleTapSettingName = "Triangle button tap action";
        private const string TriangleTapSettingHelp = "Select an action for when the button is tapped (less than 1 second).";
        private bool triangleTapSettingEnabled;
        private const string TrianglePressSettingName = "Triangle button press action";
        private const string TrianglePressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";
        private bool trianglePressSettingEnabled;
        private const string CircleTapSettingName = "Circle button tap action";
        private const string CircleTapSettingHelp = "Select an action for when the button is tapped (less than 1 second).";
        private bool circleTapSettingEnabled;
        private const string CirclePressSettingName = "Circle button press action";
        private const string CirclePressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";
        private bool circlePressSettingEnabled;

        /// <summary>
        /// Shared bounds for the voice mail, speed dial and emergency numbers: 0 to 20 characters.
        /// </summary>
        private const int phoneNumberMinLength = 0;
        private const int phoneNumberMaxLength = 20;
        /// <summary>
        /// Accepts only digits, '*', '#' and '+', and also the empty string. For example "+4512*#"
        /// passes and "12-34" fails.
        /// </summary>
        private const string phoneNumberRegex = "^[0-9*#+]*$";
        private const string phoneNumberRegexErrorMessage = "Valid phone number characters are 0..9, #, * and +";
        private const string VoiceNumberSettingName = "Voice mail number";
        private const string VoiceNumberSettingHelp = "Enter the voice mail number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";
        private bool voiceNumberSettingEnabled;
        private const string SpeedNumberSettingName = "Speed dial number";
        private const string SpeedNumberSettingHelp = "Enter the speed dial number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";
        private bool speedNumberSettingEnabled;
        private const string EmergencyNumberSettingName = "Emergency number";
        private const string EmergencyNumberSettingHelp = "Enter an emergency number (valid characters are 0..9, #, *, +). The emergency number can be dialed by holding down the cross and triangle buttons on the controller for 2 seconds.\n\nIn the event that this product is used for emergency dialing, Fenlario shall not be held liable for any claim, damage or loss arising out of failed attempts or other issues related to the emergency call. It is your sole responsibility to enter the correct emergency number, and you should always test the system before usage and maintain alternative ways of making an emergency call.";
        private bool emergencyNumberSettingEnabled;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="device">Handle to the device interface. Used for e.g. SetParameter/GetParameter from the Device API.</param>
        /// <param name="pluginDevice">Handle to the plugin device object. Used for e.g. synchronization using the deviceAccessLock.</param>
        public SettingsAdvanced(IDevice device, PluginDevice pluginDevice)
        {
            // Shown in the product information group when the reads below fail; skuNo also stays
            // "N/A" when the device returns an empty part number.
            string skuNo = "N/A";
            string audioName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            // The constructor starts ProtectedParameterIds empty, so IsParameterProtected depends
            // on the password state unless entries are added to it.
            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();
            this.ProtectedParameterIds = new List<int>();

            // Until the host sets AvailableSoftphones, the preferred softphone list offers only
            // these two entries.
            this.availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = this.standardSoftphoneGuid, Name = StandardSoftphoneName },
                                                                     new SoftphoneInfo { Id = this.noneSoftphoneGuid, Name = NoneSoftphoneName } };

            // A failure reading PRODUCT_NAME skips the part number read as well, so both keep
            // "N/A". The exception is logged and construction continues.
            try
            {
                audioName = device.GetStringParameter((int)CustomParameters.PRODUCT_NAME);

                string skuNoParameterValue = device.GetStringParameter((int)CustomParameters.QA_STOCK_KEEPING_UNIT);

                // A null or empty part number keeps the "N/A" default.
                if (!string.IsNullOrEmpty(skuNoParameterValue))
                {
                    skuNo = skuNoParameterValue;
                }
            }
            catch (Exception e)
            {
                Logger.Write("LINK 260: SettingsBasic constructor exception: " + e);
            }

            // The four product information settings are enabled, unprotected, not invokable and
            // left out of the configuration file. Their static text is fixed here and
            // UpdateSettingsFromDevice does not refresh it.
            this.deviceSettings[this.audioNameGuid] = new Setting(this.audioNameGuid, AudioNameName, AudioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            // ToString(3) gives major.minor.build, for example "1.6.2".
            this.deviceSettings[this.fwVersionGuid] = new Setting(this.fwVersionGuid, FirmwareVersionName, FirmwareVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            this.deviceSettings[this.lyncCompliantGuid] = new Setting(this.lyncCompliantGuid, LyncCompliantName, LyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            this.deviceSettings[this.skuNoGuid] = new Setting(this.skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            // Editable settings start as placeholders holding the first option, false or an empty
            // string. They pass the enabled flags, which are still false, and are marked for the
            // configuration file.
            this.deviceSettings[this.toneSettingGuid] = new Setting(this.toneSettingGuid, ToneSettingName, ToneSettingHelp, this.toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>() { this.toneSettingValueNames[0], this.toneSettingValueNames[1], this.toneSettingValueNames[2] }, this.toneSettingValueNames[0]));
            this.deviceSettings[this.enableLocalRingtoneGuid] = new Setting(this.enableLocalRingtoneGuid, EnableLocalRingtoneSettingName, EnableLocalRingtoneSettingHelp, this.enableLocalRingtoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[this.enableMuteGuid] = new Setting(this.enableMuteGuid, EnableMuteSettingName, EnableMuteSettingHelp, this.enableMuteSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[this.enableButtonSoundsGuid] = new Setting(this.enableButtonSoundsGuid, EnableButtonSoundsSettingName, EnableButtonSoundsSettingHelp, this.enableButtonSoundsSettingEnabled, false, false, true, new BoolSettingValue(false));

            this.deviceSettings[this.safeToneGuid] = new Setting(this.safeToneGuid, SafeToneSettingName, SafeToneSettingHelp, this.safeToneSettingEnabled, false, false, true, new ListSettingValue(new List<string>() { this.safeToneSettingsValue[0], this.safeToneSettingsValue[1], this.safeToneSettingsValue[2] }, this.safeToneSettingsValue[0]));
            // Options 0 to 4 correspond to 79, 82, 85, 88 and 91 dB, the conversion used by
            // UpdateSettingsFromDevice and ApplySettings.
            this.deviceSettings[this.intelliToneLevel3LimitsGuid] = new Setting(this.intelliToneLevel3LimitsGuid, IntelliToneLevel3LimitsSettingName, IntelliToneLevel3LimitsSettingHelp, this.intelliToneSettingLevel3LimitsEnabled, false, false, true, new ListSettingValue(new List<string>() { this.intelliToneLevel3LimitsSettingsValue[0], this.intelliToneLevel3LimitsSettingsValue[1], this.intelliToneLevel3LimitsSettingsValue[2], this.intelliToneLevel3LimitsSettingsValue[3], this.intelliToneLevel3LimitsSettingsValue[4] }, this.intelliToneLevel3LimitsSettingsValue[0]));
            this.deviceSettings[this.intelliToneLevel5LimitsGuid] = new Setting(this.intelliToneLevel5LimitsGuid, IntelliToneLevel5LimitsSettingName, IntelliToneLevel5LimitsSettingHelp, this.intelliToneSettingLevel5LimitsEnabled, false, false, true, new ListSettingValue(new List<string>() { this.intelliToneLevel5LimitsSettingsValue[0], this.intelliToneLevel5LimitsSettingsValue[1], this.intelliToneLevel5LimitsSettingsValue[2] }, this.intelliToneLevel5LimitsSettingsValue[0]));

            // The same firmware check appears in UpdateSettingsFromDevice and
            // UpdateSettingsGroups, so the asset tag key is looked up only where it was created.
            // SetSetting rejects the asset tag id on older firmware because the key is absent.
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                this.deviceSettings[this.assetTagGuid] = new Setting(this.assetTagGuid, AssetTagSettingName, AssetTagSettingHelp, this.assetTagEnabled, false, false, true, new TextSettingValue(string.Empty, assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
            }

            // Display names in list order, so entry 0 is "Standard softphone" and becomes the
            // initial selection.
            List<string> availableSoftphonesStringList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, PreferredSoftphoneSettingName, PreferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphonesStringList, availableSoftphonesStringList[0]));

            // Firmware 1.6.0 or later gets the 13-entry tap list with "Push to talk" at index 9,
            // which moves the custom buttons to 10–12. Press lists always use the nine-entry
            // pressFunctions.
            string[] tabFunctions = HasPushToTalkCustomButton()
                    ? tabFunctionsWithPushToTalkSettingValueNames
                    : SettingsAdvanced.tabFunctions;
            this.deviceSettings[this.crossTapGuid] = new Setting(this.crossTapGuid, CrossTapSettingName, CrossTapSettingHelp, this.crossTapSettingEnabled, false, false, true, new ListSettingValue(new List<string>(tabFunctions), tabFunctions[0]));
            this.deviceSettings[this.crossPressGuid] = new Setting(this.crossPressGuid, CrossPressSettingName, CrossPressSettingHelp, this.crossPressSettingEnabled, false, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), pressFunctions[0]));
            this.deviceSettings[this.triangleTapGuid] = new Setting(this.triangleTapGuid, TriangleTapSettingName, TriangleTapSettingHelp, this.triangleTapSettingEnabled, false, false, true, new ListSettingValue(new List<string>(tabFunctions), tabFunctions[0]));
            this.deviceSettings[this.trianglePressGuid] = new Setting(this.trianglePressGuid, TrianglePressSettingName, TrianglePressSettingHelp, this.trianglePressSettingEnabled, false, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), pressFunctions[0]));
            // The three phone numbers start empty; the regex and length bounds are enforced by
            // TextSettingValue, not by this class.
            this.deviceSettings[this.voiceNumberSettingGuid] = new Setting(this.voiceNumberSettingGuid, VoiceNumberSettingName, VoiceNumberSettingHelp, this.voiceNumberSettingEnabled, false, false, true, new TextSettingValue(string.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            this.deviceSettings[this.speedNumberSettingGuid] = new Setting(this.speedNumberSettingGuid, SpeedNumberSettingName, SpeedNumberSettingHelp, this.speedNumberSettingEnabled, false, false, true, new TextSettingValue(string.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            this.deviceSettings[this.emergencyNumberSettingGuid] = new Setting(this.emergencyNumberSettingGuid, EmergencyNumberSettingName, EmergencyNumberSettingHelp, this.emergencyNumberSettingEnabled, false, false, true, new TextSettingValue(string.Empty, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            this.deviceSettings[this.circleTapGuid] = new Setting(this.circleTapGuid, CircleTapSettingName, CircleTapSettingHelp, this.circleTapSettingEnabled, false, false, true, new ListSettingValue(new List<string>(tabFunctions), tabFunctions[0]));
            this.deviceSettings[this.circlePressGuid] = new Setting(this.circlePressGuid, CirclePressSettingName, CirclePressSettingHelp, this.circlePressSettingEnabled, false, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), pressFunctions[0]));

            // Must run after every key above exists, because UpdateSettingsGroups indexes
            // deviceSettings directly.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// This device plugin supports settings for all firmware versions.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            // Settings are offered regardless of firmware; features tied to a version are gated by
            // the asset tag and push-to-talk checks instead.
            get { return true; }
        }

        /// <summary>
        /// This device plugin has settings.
        /// </summary>
        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Get the setting groups.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // Builds a new collection on every call from the group objects current at that moment,
            // in the order General, Softphone, Button Configuration, Product Information.
            // Collections returned earlier still hold the old groups after UpdateSettingsGroups
            // replaces them.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { this.generalGroup, this.softphoneGroup, this.buttonConfigurationGroup, this.productInfoGroup }); }
        }

        /// <summary>
        /// Write-only. Assigning it rebuilds the softphone choices, picks a replacement target
        /// softphone when the device's current one is no longer offered, and then makes
        /// PREFERRED_SOFTPHONE agree with that target.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // When the device is gone, the method returns before touching
                // availableSoftphoneInfos, so the earlier list stays in place.
                lock (pluginDevice.deviceAccessLock)
                {
                    if (pluginDevice.device == null)
                    {
                        return;
                    }

                    List<SoftphoneInfo> availableSoftphones = value;

                    // Rebuilt in place: Standard, then the supplied entries in their given order,
                    // then None. For example, supplied [A, B] becomes [Standard, A, B, None].
                    availableSoftphoneInfos.Clear();
                    availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = StandardSoftphoneName });

                    foreach (SoftphoneInfo softphone in availableSoftphones)
                    {
                        availableSoftphoneInfos.Add(softphone);
                    }

                    availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = NoneSoftphoneName });

                    try
                    {
                        int oldId;
                        // Both reads sit inside the outer try. If either fails, the exception is
                        // logged and the setter returns with the list rebuilt but the preferred
                        // softphone Setting unchanged.
                        string targetSoftphoneString = device.GetStringParameter((int)CustomParameters.TARGET_SOFTPHONE_GUID);
                        int preferredSoftphoneId = device.GetIntegerParameter((int)CustomParameters.PREFERRED_SOFTPHONE);
                        Guid spGuid = Guid.Empty;

                        try
                        {
                            // An unparsable string leaves spGuid as Guid.Empty, and the presence
                            // check below decides the next step from that value.
                            spGuid = new Guid(targetSoftphoneString);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("LINK 260: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }
                        // If the current softphone id does not exist in the available softphones list anymore
                        if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                        {
                            // The first entry flagged as Lync is used by both the Lync-compliant
                            // branch and the fallbacks below.
                            SoftphoneInfo lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                            if (device.IsLyncCompliant)
                            {
                                // Select the Lync Softphone if available otherwise select the standard softphone
                                if (lyncSoftphone != null)
                                {
                                    spGuid = lyncSoftphone.Id;
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            else
                            {
                                // Select the SDK Softphone if available
                                SoftphoneInfo sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                                if (sdkSoftphone != null)
                                {
                                    spGuid = sdkSoftphone.Id;
                                }
                                else if (lyncSoftphone != null && availableSoftphones.Count == 1) // Only Lync softphone was present
                                {
                                    // A Lync entry together with a supplied count of 1 means the
                                    // only supplied softphone is that Lync one; Standard and None
                                    // are added here and are not counted.
                                    spGuid = lyncSoftphone.Id;
                                }
                                else if (availableSoftphones.Count > 0)// If some other softphone is installed select that one
                                {
                                    // Takes the first supplied softphone that is not Lync; for
                                    // example, supplied [Lync, X, Y] selects X. If every supplied
                                    // entry is Lync, spGuid stays empty and the Lync or Standard
                                    // fallback applies.
                                    spGuid = Guid.Empty;
                                    foreach (SoftphoneInfo si in availableSoftphones)
                                    {
                                        if (!si.IsLyncSoftphone)
                                        {
                                            spGuid = si.Id;
                                            break;
                                        }
                                    }
                                    if (spGuid.Equals(Guid.Empty))
                                    {
                                        if (lyncSoftphone != null)
                                        {
                                            spGuid = lyncSoftphone.Id;
                                        }
                                        else
                                        {
                                            spGuid = standardSoftphoneGuid;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no supplied softphones at all, the target falls back to
                                    // Standard.
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            // Written only when the stored target was missing from the list, so
                            // the device's target agrees with the entry that will be selected
                            // below.
                            device.SetParameter((int)CustomParameters.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }

                        List<string> availableSoftphonesStringList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                        // After the fallback above, spGuid normally names a listed entry. If it
                        // does not, the selection falls back to entry 0, "Standard softphone".
                        SoftphoneInfo selectedSoftphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();

                        string preferredSoftphone = (null != selectedSoftphone ? selectedSoftphone.Name : availableSoftphoneInfos[0].Name);

                        // Replaces the softphone Setting with the new options and selection. Its
                        // protected flag is fixed false and its enabled state comes from the
                        // cached preferredSoftphoneSettingEnabled.
                        deviceSettings[preferredSoftphoneGuid] = new Setting(
                            preferredSoftphoneGuid,
                            PreferredSoftphoneSettingName,
                            PreferredSoftphoneSettingHelp,
                            this.preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true,
                            new ListSettingValue(availableSoftphonesStringList, preferredSoftphone));

                        // Needed so the softphone group refers to the new Setting object rather
                        // than the replaced one.
                        this.UpdateSettingsGroups();

                        // oldId holds the PREFERRED_SOFTPHONE code derived from spGuid; for
                        // example Standard gives 255 and None gives 8. The parameter is written
                        // only when it differs from the device's value.
                        oldId = this.ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);

                        if (oldId != preferredSoftphoneId)
                        {
                            Logger.Write(String.Format("LINK 260: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", preferredSoftphoneId, oldId));

                            try
                            {
                                device.SetParameter((int)CustomParameters.PREFERRED_SOFTPHONE, oldId);
                            }
                            catch (Exception ex)
                            {
                                // A failed write is logged but does not abort the setter; the list
                                // and Setting have already been updated.
                                Logger.Write("LINK 260: Exception setting PREFERRED_SOFTPHONE: " + ex);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("LINK 260: Exception during initialization of preferred softphone: " + e);
                        // The exception is not rethrown, so whoever assigns the property never
                        // sees the failure.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Is "Reset settings to default values" supported?
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            // Reflects the password state found by the last CheckForPassword, which is false
            // before the first UpdateSettingsFromDevice.
            get { return !isPasswordProtected; }
        }

        /// <summary>
        /// Force update the settings' values from the device.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK 260: UpdateSettingsFromDevice");

            // Cleared before the lock and the device check, so pending edits are discarded even
            // when the method then returns without reading anything.
            unwrittenSettingIds.Clear();

            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                // Must run before the reads below, because every IsParameterProtected call depends
                // on the password state it sets.
                CheckForPassword();

                try
                {
                    // Generic settings.

                    int toneSetting = device.GetIntegerParameter((int)CustomParameters.PRODUCT_TONE);
                    // The device tone value indexes the name array directly; for example 1 shows
                    // "Bass". A value outside 0–2 throws IndexOutOfRangeException, which the catch
                    // below logs and rethrows.
                    bool toneSettingProtected = this.IsParameterProtected((int)CustomParameters.PRODUCT_TONE);
                    this.toneSettingEnabled = !toneSettingProtected;
                    this.deviceSettings[this.toneSettingGuid] = new Setting(this.toneSettingGuid, ToneSettingName, ToneSettingHelp, this.toneSettingEnabled, toneSettingProtected, false, true, new ListSettingValue(new List<string>() { this.toneSettingValueNames[0], this.toneSettingValueNames[1], this.toneSettingValueNames[2] }, this.toneSettingValueNames[toneSetting]));

                    bool ringtone = device.GetBooleanParameter((int)CustomParameters.LOCAL_RINGTONE);
                    bool ringtoneProtected = this.IsParameterProtected((int)CustomParameters.LOCAL_RINGTONE);
                    this.enableLocalRingtoneSettingEnabled = !ringtoneProtected;
                    this.deviceSettings[this.enableLocalRingtoneGuid] = new Setting(this.enableLocalRingtoneGuid, EnableLocalRingtoneSettingName, EnableLocalRingtoneSettingHelp, this.enableLocalRingtoneSettingEnabled, ringtoneProtected, false, true, new BoolSettingValue(ringtone));

                    int micmute = device.GetIntegerParameter((int)CustomParameters.MUTE_REMINDER_TONE);
                    bool micmuteProtected = this.IsParameterProtected((int)CustomParameters.MUTE_REMINDER_TONE);
                    this.enableMuteSettingEnabled = !micmuteProtected;
                    // Any positive reminder value shows as enabled; ApplySettings writes back
                    // either 20 or 0.
                    this.deviceSettings[this.enableMuteGuid] = new Setting(this.enableMuteGuid, EnableMuteSettingName, EnableMuteSettingHelp, this.enableMuteSettingEnabled, micmuteProtected, false, true, new BoolSettingValue(micmute > 0));

                    int ringvol = device.GetIntegerParameter((int)CustomParameters.BUTTON_TONE_ON_OFF);
                    bool ringvolProtected = this.IsParameterProtected((int)CustomParameters.BUTTON_TONE_ON_OFF);
                    this.enableButtonSoundsSettingEnabled = !ringvolProtected;
                    // Any positive value shows as on; ApplySettings writes back either 255 or 0.
                    this.deviceSettings[this.enableButtonSoundsGuid] = new Setting(this.enableButtonSoundsGuid, EnableButtonSoundsSettingName, EnableButtonSoundsSettingHelp, this.enableButtonSoundsSettingEnabled, ringvolProtected, false, true, new BoolSettingValue(ringvol > 0));

                    int safeTone = device.GetIntegerParameter((int)CustomParameters.SAFE_TONE);
                    // Device values 3 and 5 become list positions 1 and 2, and 0 stays at position
                    // 0. Any other value is used as an index unchanged, and the array lookup below
                    // throws for anything outside 0–2.
                    if (safeTone == 3)
                    {
                        safeTone = 1;
                    }
                    else if (safeTone == 5)
                    {
                        safeTone = 2;
                    }
                    bool safeToneProtected = this.IsParameterProtected((int)CustomParameters.SAFE_TONE);
                    this.safeToneSettingEnabled = !safeToneProtected;
                    this.deviceSettings[this.safeToneGuid] = new Setting(this.safeToneGuid, SafeToneSettingName, SafeToneSettingHelp, this.safeToneSettingEnabled, safeToneProtected, false, true, new ListSettingValue(new List<string>() { this.safeToneSettingsValue[0], this.safeToneSettingsValue[1], this.safeToneSettingsValue[2] }, this.safeToneSettingsValue[safeTone]));

                    int level3Limits = device.GetIntegerParameter((int)CustomParameters.SAFE_TONE_LEVEL_3_LIMIT);
                    bool level3LimitsProtected = this.IsParameterProtected((int)CustomParameters.SAFE_TONE_LEVEL_3_LIMIT);
                    // The IntelliTone limit is editable only while SafeTone is at position 1,
                    // which is device value 3.
                    this.intelliToneSettingLevel3LimitsEnabled = safeTone == 1 && !level3LimitsProtected;
                    // The device stores a dB value and the index is (dB - 79) / 3 in integer
                    // division. For example 85 gives 2, "85 dB", and 84 gives 1, "82 dB". An index
                    // outside 0–4 throws and is handled by the catch below.
                    this.deviceSettings[this.intelliToneLevel3LimitsGuid] = new Setting(this.intelliToneLevel3LimitsGuid, IntelliToneLevel3LimitsSettingName, IntelliToneLevel3LimitsSettingHelp, this.intelliToneSettingLevel3LimitsEnabled, level3LimitsProtected, false, true, new ListSettingValue(new List<string>() { this.intelliToneLevel3LimitsSettingsValue[0], this.intelliToneLevel3LimitsSettingsValue[1], this.intelliToneLevel3LimitsSettingsValue[2], this.intelliToneLevel3LimitsSettingsValue[3], this.intelliToneLevel3LimitsSettingsValue[4] }, this.intelliToneLevel3LimitsSettingsValue[(level3Limits - 79) / 3]));

                    int level5Limits = device.GetIntegerParameter((int)CustomParameters.SAFE_TONE_LEVEL_5_LIMIT);
                    bool level5LimitsProtected = this.IsParameterProtected((int)CustomParameters.SAFE_TONE_LEVEL_5_LIMIT);
                    // Editable only while SafeTone is at position 2, which is device value 5; the
                    // same dB-to-index formula then picks from three options.
                    this.intelliToneSettingLevel5LimitsEnabled = safeTone == 2 && !level5LimitsProtected;
                    this.deviceSettings[this.intelliToneLevel5LimitsGuid] = new Setting(this.intelliToneLevel5LimitsGuid, IntelliToneLevel5LimitsSettingName, IntelliToneLevel5LimitsSettingHelp, this.intelliToneSettingLevel5LimitsEnabled, level5LimitsProtected, false, true, new ListSettingValue(new List<string>() { this.intelliToneLevel5LimitsSettingsValue[0], this.intelliToneLevel5LimitsSettingsValue[1], this.intelliToneLevel5LimitsSettingsValue[2] }, this.intelliToneLevel5LimitsSettingsValue[(level5Limits - 79) / 3]));

                    if (device.FirmwareVersion >= assetTagFirmwareVersion)
                    {
                        string assetTagValue = device.GetStringParameter((int)CustomParameters.ASSET_TAG);
                        bool assetTagProtected = this.IsParameterProtected((int)CustomParameters.ASSET_TAG);
                        this.assetTagEnabled = !assetTagProtected;
                        this.deviceSettings[this.assetTagGuid] = new Setting(this.assetTagGuid, AssetTagSettingName, AssetTagSettingHelp, this.assetTagEnabled, assetTagProtected, false, true, new TextSettingValue(assetTagValue, assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
                    }

                    // Unlike the AvailableSoftphones setter, the refresh does not pick a
                    // replacement or write anything. A target that matches no entry is shown as
                    // entry 0, "Standard softphone".
                    string targetSoftphone = device.GetStringParameter((int)CustomParameters.TARGET_SOFTPHONE_GUID);
                    // As in the AvailableSoftphones setter, an unparsable GUID is logged and leaves
                    // Guid.Empty, which falls back to the first entry below.
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(targetSoftphone);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("LINK 260: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    List<string> availableSoftphonesStringList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    SoftphoneInfo selectedSoftphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();

                    string preferredSoftphone = (null != selectedSoftphone ? selectedSoftphone.Name : availableSoftphoneInfos[0].Name);

                    // The refresh always builds this Setting enabled and unprotected, whatever the
                    // password state.
                    deviceSettings[this.preferredSoftphoneGuid] = new Setting(
                        this.preferredSoftphoneGuid,
                        PreferredSoftphoneSettingName,
                        PreferredSoftphoneSettingHelp,
                        true,
                        false,
                        false,
                        true,
                        new ListSettingValue(availableSoftphonesStringList, preferredSoftphone));

                    // SoftphoneInFocus follows the device's target GUID, and the property-changed
                    // notification is raised only when the value actually changes.
                    if (pluginDevice.SoftphoneInFocus != spGuid)
                    {
                        pluginDevice.SoftphoneInFocus = spGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    // Same firmware-dependent tap list as the constructor, so the options shown
                    // match what String2CustomButton accepts.
                    string[] tabFunctions = HasPushToTalkCustomButton()
                        ? tabFunctionsWithPushToTalkSettingValueNames
                        : SettingsAdvanced.tabFunctions;
                    int crosstap = device.GetIntegerParameter((int)CustomParameters.TAB_FUNCTION_SELECT_STANDARD);
                    int crossPress = device.GetIntegerParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_STANDARD);
                    // Zero in BOTH_OR_USER means tap and press come from the standard function
                    // parameters. A nonzero value holds a custom button or push-to-talk code
                    // (13–16) that overrides the tap.
                    int crossBothOrUser = device.GetIntegerParameter((int)CustomParameters.BOTH_OR_USER);
                    if (crossBothOrUser == 0)
                    {
                        bool crosstapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_STANDARD);
                        this.crossTapSettingEnabled = !crosstapProtected;
                        // CustomButtonInt2String turns the device code into its display name; for
                        // example 10 gives "Mute speaker and mic".
                        this.deviceSettings[this.crossTapGuid] = new Setting(this.crossTapGuid, CrossTapSettingName, CrossTapSettingHelp, this.crossTapSettingEnabled, crosstapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(crosstap)));

                        bool crossPressProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_STANDARD);
                        this.crossPressSettingEnabled = !crossPressProtected;
                        this.deviceSettings[this.crossPressGuid] = new Setting(this.crossPressGuid, CrossPressSettingName, CrossPressSettingHelp, this.crossPressSettingEnabled, crossPressProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), CustomButtonInt2String(crossPress)));
                    }
                    else
                    {
                        bool crosstapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_STANDARD);
                        this.crossTapSettingEnabled = !crosstapProtected;
                        // The tap shows the BOTH_OR_USER code instead of
                        // TAB_FUNCTION_SELECT_STANDARD; for example 14 gives "Custom button 2".
                        this.deviceSettings[this.crossTapGuid] = new Setting(this.crossTapGuid, CrossTapSettingName, CrossTapSettingHelp, this.crossTapSettingEnabled, crosstapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(crossBothOrUser)));

                        bool crossPressProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_STANDARD);
                        // The press is disabled when the tap is a custom button or push to talk.
                        // In this branch the value read from PRESS_FUNCTION_SELECT_STANDARD is not
                        // used; the press shows "No function".
                        this.crossPressSettingEnabled = !crossPressProtected && !(CustomButtonInt2String(crossBothOrUser) == tabFunctions[9] || CustomButtonInt2String(crossBothOrUser) == tabFunctions[10] || CustomButtonInt2String(crossBothOrUser) == tabFunctions[11] || CustomButtonInt2String(crossBothOrUser) == tabFunctions[12]);
                        this.deviceSettings[this.crossPressGuid] = new Setting(this.crossPressGuid, CrossPressSettingName, CrossPressSettingHelp, this.crossPressSettingEnabled, crossPressProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), SettingsAdvanced.pressFunctions[0]));
                    }

                    int trianglTap = device.GetIntegerParameter((int)CustomParameters.TAB_FUNCTION_SELECT_TRIANGLE);
                    int trianglePress = device.GetIntegerParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_TRIANGLE);
                    // Triangle follows the same scheme as cross, with its own TAB, PRESS and
                    // BOTH_OR_USER parameters.
                    int triangleBothOrUser = device.GetIntegerParameter((int)CustomParameters.BOTH_OR_USER_TRIANGLE);
                    if (triangleBothOrUser == 0)
                    {
                        bool triangleTapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_TRIANGLE);
                        this.triangleTapSettingEnabled = !triangleTapProtected;
                        this.deviceSettings[this.triangleTapGuid] = new Setting(this.triangleTapGuid, TriangleTapSettingName, TriangleTapSettingHelp, this.triangleTapSettingEnabled, triangleTapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(trianglTap)));

                        bool triangleProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_TRIANGLE);
                        this.trianglePressSettingEnabled = !triangleProtected;
                        this.deviceSettings[this.trianglePressGuid] = new Setting(this.trianglePressGuid, TrianglePressSettingName, TrianglePressSettingHelp, this.trianglePressSettingEnabled, triangleProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), CustomButtonInt2String(trianglePress)));
                    }
                    else
                    {
                        bool triangleTapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_TRIANGLE);
                        this.triangleTapSettingEnabled = !triangleTapProtected;
                        this.deviceSettings[this.triangleTapGuid] = new Setting(this.triangleTapGuid, TriangleTapSettingName, TriangleTapSettingHelp, this.triangleTapSettingEnabled, triangleTapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(triangleBothOrUser)));

                        bool triangleProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_TRIANGLE);
                        this.trianglePressSettingEnabled = !triangleProtected && !(CustomButtonInt2String(triangleBothOrUser) == tabFunctions[9] || CustomButtonInt2String(triangleBothOrUser) == tabFunctions[10] || CustomButtonInt2String(triangleBothOrUser) == tabFunctions[11] || CustomButtonInt2String(triangleBothOrUser) == tabFunctions[12]);
                        this.deviceSettings[this.trianglePressGuid] = new Setting(this.trianglePressGuid, TrianglePressSettingName, TrianglePressSettingHelp, this.trianglePressSettingEnabled, triangleProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), SettingsAdvanced.pressFunctions[0]));
                    }

                    int circleTap = device.GetIntegerParameter((int)CustomParameters.TAB_FUNCTION_SELECT_CIRCLE);
                    int circlePress = device.GetIntegerParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_CIRCLE);
                    // Circle follows the same scheme as cross and triangle.
                    int circleBothOrUser = device.GetIntegerParameter((int)CustomParameters.BOTH_OR_USER_CIRCLE);
                    if (circleBothOrUser == 0)
                    {
                        bool circleTapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_CIRCLE);
                        this.circleTapSettingEnabled = !circleTapProtected;
                        this.deviceSettings[this.circleTapGuid] = new Setting(this.circleTapGuid, CircleTapSettingName, CircleTapSettingHelp, this.circleTapSettingEnabled, circleTapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(circleTap)));

                        bool circleProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_CIRCLE);
                        this.circlePressSettingEnabled = !circleProtected;
                        this.deviceSettings[this.circlePressGuid] = new Setting(this.circlePressGuid, CirclePressSettingName, CirclePressSettingHelp, this.circlePressSettingEnabled, circleProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), CustomButtonInt2String(circlePress)));
                    }
                    else
                    {
                        bool circleTapProtected = this.IsParameterProtected((int)CustomParameters.TAB_FUNCTION_SELECT_CIRCLE);
                        this.circleTapSettingEnabled = !circleTapProtected;
                        this.deviceSettings[this.circleTapGuid] = new Setting(this.circleTapGuid, CircleTapSettingName, CircleTapSettingHelp, this.circleTapSettingEnabled, circleTapProtected, false, true, new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(circleBothOrUser)));

                        bool circleProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_CIRCLE);
                        this.circlePressSettingEnabled = !circleProtected && !(CustomButtonInt2String(circleBothOrUser) == tabFunctions[9] || CustomButtonInt2String(circleBothOrUser) == tabFunctions[10] || CustomButtonInt2String(circleBothOrUser) == tabFunctions[11] || CustomButtonInt2String(circleBothOrUser) == tabFunctions[12]);
                        this.deviceSettings[this.circlePressGuid] = new Setting(this.circlePressGuid, CirclePressSettingName, CirclePressSettingHelp, this.circlePressSettingEnabled, circleProtected, false, true, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), SettingsAdvanced.pressFunctions[0]));
                    }

                    string voiceNumber = this.device.GetStringParameter((int)CustomParameters.VOICE_NUMBER);
                    bool voiceNumberProtected = this.IsParameterProtected((int)CustomParameters.VOICE_NUMBER);
                    this.voiceNumberSettingEnabled = !voiceNumberProtected;
                    // Phone numbers are shown as stored on the device; the TextSettingValue bounds
                    // apply only to later edits.
                    this.deviceSettings[this.voiceNumberSettingGuid] = new Setting(this.voiceNumberSettingGuid, VoiceNumberSettingName, VoiceNumberSettingHelp, this.voiceNumberSettingEnabled, voiceNumberProtected, false, true, new TextSettingValue(voiceNumber, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));

                    string speedNumber = this.device.GetStringParameter((int)CustomParameters.SPEED_NUMBER);
                    bool speedNumberProtected = this.IsParameterProtected((int)CustomParameters.SPEED_NUMBER);
                    this.speedNumberSettingEnabled = !speedNumberProtected;
                    this.deviceSettings[this.speedNumberSettingGuid] = new Setting(this.speedNumberSettingGuid, SpeedNumberSettingName, SpeedNumberSettingHelp, this.speedNumberSettingEnabled, speedNumberProtected, false, true, new TextSettingValue(speedNumber, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));

                    string emergencyNumber = this.device.GetStringParameter((int)CustomParameters.STANDARD_EMERGENCY_NUMBER);
                    bool emergencyNumberProtected = this.IsParameterProtected((int)CustomParameters.STANDARD_EMERGENCY_NUMBER);
                    this.emergencyNumberSettingEnabled = !emergencyNumberProtected;
                    this.deviceSettings[this.emergencyNumberSettingGuid] = new Setting(this.emergencyNumberSettingGuid, EmergencyNumberSettingName, EmergencyNumberSettingHelp, this.emergencyNumberSettingEnabled, emergencyNumberProtected, false, true, new TextSettingValue(emergencyNumber, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                }
                catch (Exception ex)
                {
                    // After the rethrow, UpdateSettingsGroups is skipped. deviceSettings may then
                    // be partly refreshed while the groups still hold the earlier Setting objects.
                    Logger.Write(String.Format("LINK 260: UpdateSettingsFromDevice exception: {0}", ex));
                    throw;
                }

                // Runs only after every read succeeded, so the groups expose the refreshed Setting
                // objects.
                this.UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// Returns true if unsaved changed are present.
        /// </summary>
        /// <returns>"true" when unsaved changes are present, "false" otherwise.</returns>
        public override bool HasUnsavedChanges()
        {
            // Counts ids queued by SetSetting, including press settings it queued on its own;
            // UpdateSettingsFromDevice clears them.
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Invoke a setting
        /// </summary>
        /// <param name="id">The setting to invoke.</param>
        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Apply the changed settings to the device.
        /// </summary>
        public override void ApplySettings()
        {
            // Logs the pending count even when it is zero, before the early return.
            Logger.Write(String.Format("LINK 260: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            // With nothing pending, the method returns without taking the lock or contacting the
            // device.
            if (!this.HasUnsavedChanges())
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                // When the device is gone, pending ids are kept, so HasUnsavedChanges stays true.
                if (pluginDevice.device == null)
                {
                    return;
                }

                // configurationModeApplied records whether CONFIGURATION_FINISHED must be sent.
                // backupException holds a failure until that cleanup has run.
                bool configurationModeApplied = false;
                Exception backupException = null;
                try
                {
                    // Generic settings.

                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue tone = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The option's position is the device value; for example "Treble" is at
                        // index 2 and writes 2, the reverse of the refresh.
                        int selectedValue = Array.FindIndex(tone.Values.ToArray(), (i => i == tone.Value));
                        device.SetParameter((int)CustomParameters.PRODUCT_TONE, selectedValue);
                        // Each id is removed only after its write returns. If a later write
                        // throws, the settings already written stay removed and the rest stay
                        // pending for the next ApplySettings.
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableLocalRingtoneGuid))
                    {
                        BoolSettingValue ringtone = deviceSettings[enableLocalRingtoneGuid].Value as BoolSettingValue;
                        device.SetParameter((int)CustomParameters.LOCAL_RINGTONE, ringtone.Value);
                        unwrittenSettingIds.Remove(enableLocalRingtoneGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteGuid))
                    {
                        BoolSettingValue micmute = deviceSettings[enableMuteGuid].Value as BoolSettingValue;
                        // Enabled writes 20 and disabled writes 0; the refresh treats any positive
                        // value as enabled.
                        device.SetParameter((int)CustomParameters.MUTE_REMINDER_TONE, micmute.Value ? 20 : 0);
                        unwrittenSettingIds.Remove(enableMuteGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableButtonSoundsGuid))
                    {
                        BoolSettingValue ringvol = deviceSettings[enableButtonSoundsGuid].Value as BoolSettingValue;
                        // On writes 255 and off writes 0.
                        device.SetParameter((int)CustomParameters.BUTTON_TONE_ON_OFF, ringvol.Value ? 255 : 0);
                        unwrittenSettingIds.Remove(enableButtonSoundsGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneGuid))
                    {
                        ListSettingValue safeTone = deviceSettings[safeToneGuid].Value as ListSettingValue;
                        // Defaults to 0 for the first option; positions 1 and 2 write 3 and 5, the
                        // inverse of the refresh mapping.
                        int safeToneState = 0;
                        if (safeTone.Value == safeTone.Values[1])
                        {
                            safeToneState = 3;
                        }
                        else if (safeTone.Value == safeTone.Values[2])
                        {
                            safeToneState = 5;
                        }
                        device.SetParameter((int)CustomParameters.SAFE_TONE, safeToneState);
                        unwrittenSettingIds.Remove(safeToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel3LimitsGuid))
                    {
                        ListSettingValue level3Level = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                        int selectedValue3 = Array.FindIndex(level3Level.Values.ToArray(), (x => x == level3Level.Value));
                        // Writes 79 + 3 × index; for example "88 dB" at index 3 writes 88.
                        device.SetParameter((int)CustomParameters.SAFE_TONE_LEVEL_3_LIMIT, 79 + selectedValue3 * 3);
                        unwrittenSettingIds.Remove(intelliToneLevel3LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel5LimitsGuid))
                    {
                        ListSettingValue level5Level = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                        int selectedValue5 = Array.FindIndex(level5Level.Values.ToArray(), (x => x == level5Level.Value));
                        // Same formula for the three G.616 options: 79, 82 or 85.
                        device.SetParameter((int)CustomParameters.SAFE_TONE_LEVEL_5_LIMIT, 79 + selectedValue5 * 3);
                        unwrittenSettingIds.Remove(intelliToneLevel5LimitsGuid);
                    }

                    // Can be pending only on firmware 1.5.0 or later, because SetSetting rejects
                    // ids that have no entry in deviceSettings.
                    if (unwrittenSettingIds.Contains(assetTagGuid))
                    {
                        TextSettingValue assetTagValue = deviceSettings[assetTagGuid].Value as TextSettingValue;
                        device.SetParameter((int)CustomParameters.ASSET_TAG, assetTagValue.Value);
                        unwrittenSettingIds.Remove(assetTagGuid);
                    }

                    if (unwrittenSettingIds.Contains(crossTapGuid))
                    {
                        ListSettingValue crosstap = deviceSettings[crossTapGuid].Value as ListSettingValue;
                        int crosstapValue;
                        int crosscircleOrUser;
                        // A tap writes two parameters. For example "Custom button 2" writes TAB 0
                        // and BOTH_OR_USER 14, while "Redial last number" writes 6 and 0, which
                        // also clears any custom assignment.
                        String2CustomButton(crosstap.Value, out crosstapValue, out crosscircleOrUser);
                        device.SetParameter((int)CustomParameters.TAB_FUNCTION_SELECT_STANDARD, crosstapValue);
                        device.SetParameter((int)CustomParameters.BOTH_OR_USER, crosscircleOrUser);
                        unwrittenSettingIds.Remove(crossTapGuid);
                    }

                    if (unwrittenSettingIds.Contains(crossPressGuid))
                    {
                        ListSettingValue crosspress = deviceSettings[crossPressGuid].Value as ListSettingValue;
                        int crosspressValue;
                        int crosscirclePressOrUser;
                        // Only the first output is written for a press; the second is not used.
                        // Press options contain no custom entries, so it would be 0 anyway.
                        String2CustomButton(crosspress.Value, out crosspressValue, out crosscirclePressOrUser);
                        device.SetParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_STANDARD, crosspressValue);
                        unwrittenSettingIds.Remove(crossPressGuid);
                    }

                    if (unwrittenSettingIds.Contains(triangleTapGuid))
                    {
                        ListSettingValue triangleTap = deviceSettings[triangleTapGuid].Value as ListSettingValue;
                        int triangleTapValue;
                        int triangleOrUser;
                        String2CustomButton(triangleTap.Value, out triangleTapValue, out triangleOrUser);
                        // Triangle writes its tap code and its BOTH_OR_USER_TRIANGLE code as a
                        // pair, like cross.
                        device.SetParameter((int)CustomParameters.TAB_FUNCTION_SELECT_TRIANGLE, triangleTapValue);
                        device.SetParameter((int)CustomParameters.BOTH_OR_USER_TRIANGLE, triangleOrUser);
                        unwrittenSettingIds.Remove(triangleTapGuid);
                    }

                    if (unwrittenSettingIds.Contains(trianglePressGuid))
                    {
                        ListSettingValue trianglePress = deviceSettings[trianglePressGuid].Value as ListSettingValue;
                        int trianglePressValue;
                        int trianglePressOrUser;
                        String2CustomButton(trianglePress.Value, out trianglePressValue, out trianglePressOrUser);
                        device.SetParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_TRIANGLE, trianglePressValue);
                        unwrittenSettingIds.Remove(trianglePressGuid);
                    }

                    if (unwrittenSettingIds.Contains(circleTapGuid))
                    {
                        ListSettingValue circleTap = deviceSettings[circleTapGuid].Value as ListSettingValue;
                        int circleTapValue;
                        int circleOrUser;
                        String2CustomButton(circleTap.Value, out circleTapValue, out circleOrUser);
                        // Circle writes its tap code and BOTH_OR_USER_CIRCLE as a pair.
                        device.SetParameter((int)CustomParameters.TAB_FUNCTION_SELECT_CIRCLE, circleTapValue);
                        device.SetParameter((int)CustomParameters.BOTH_OR_USER_CIRCLE, circleOrUser);
                        unwrittenSettingIds.Remove(circleTapGuid);
                    }

                    if (unwrittenSettingIds.Contains(circlePressGuid))
                    {
                        ListSettingValue circlePress = deviceSettings[circlePressGuid].Value as ListSettingValue;
                        int circlePressValue;
                        int circlePressOrUser;
                        String2CustomButton(circlePress.Value, out circlePressValue, out circlePressOrUser);
                        device.SetParameter((int)CustomParameters.PRESS_FUNCTION_SELECT_CIRCLE, circlePressValue);
                        unwrittenSettingIds.Remove(circlePressGuid);
                    }

                    if (unwrittenSettingIds.Contains(voiceNumberSettingGuid))
                    {
                        TextSettingValue voiceNumber = deviceSettings[voiceNumberSettingGuid].Value as TextSettingValue;
                        // Text values are written as held in the Setting; no checks happen here
                        // beyond those TextSettingValue applies.
                        device.SetParameter((int)CustomParameters.VOICE_NUMBER, voiceNumber.Value);
                        unwrittenSettingIds.Remove(voiceNumberSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(speedNumberSettingGuid))
                    {
                        TextSettingValue speedNumber = deviceSettings[speedNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter((int)CustomParameters.SPEED_NUMBER, speedNumber.Value);
                        unwrittenSettingIds.Remove(speedNumberSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(emergencyNumberSettingGuid))
                    {
                        TextSettingValue emergencyNumber = deviceSettings[emergencyNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter((int)CustomParameters.STANDARD_EMERGENCY_NUMBER, emergencyNumber.Value);
                        unwrittenSettingIds.Remove(emergencyNumberSettingGuid);
                    }

                    // The preferred softphone is handled last and is the only setting that needs
                    // configuration mode. If the device refuses, the exception is thrown after the
                    // earlier settings were already written and removed, and this id stays
                    // pending.
                    if (unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                    {
                        Logger.Write("LINK 260: Entering configuration update mode");

                        bool isConfigurationMode = device.GetBooleanParameter((int)CustomParameters.CONFIGURATION_MODE);

                        if (!isConfigurationMode)
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        // Set only after the device reports configuration mode, so
                        // CONFIGURATION_FINISHED is sent only when that mode was actually entered.
                        configurationModeApplied = true;

                        ListSettingValue setting = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;

                        // The display name is matched back to its GUID. A name that is no longer
                        // listed falls back to the Standard softphone.
                        var selectedInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        Guid newSpGuid = selectedInfo != null ? selectedInfo.Id : this.standardSoftphoneGuid;

                        // PREFERRED_SOFTPHONE is written before TARGET_SOFTPHONE_GUID. For example
                        // selecting "None (Audio only)" writes 8 and then the None GUID as a
                        // string.
                        device.SetParameter((int)CustomParameters.PREFERRED_SOFTPHONE, this.ConvertSoftphoneGuidToPreferredSoftphoneId(newSpGuid));
                        device.SetParameter((int)CustomParameters.TARGET_SOFTPHONE_GUID, newSpGuid.ToString());

                        // Listeners of SoftphoneInFocus are told about the new target right away,
                        // without waiting for a refresh.
                        pluginDevice.SoftphoneInFocus = newSpGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                        unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(String.Format("LINK 260: ApplySettings exception: {0}", ex));
                    // The exception is captured rather than rethrown, so the finally block can
                    // leave configuration mode first.
                    backupException = ex;
                }
                finally
                {
                    // This is needed to correctly release Configuration Mode control (using a recevice timeout based on the postpone mechanism might time out under bad conditions).
                    try
                    {
                        // After configuration mode, CONFIGURATION_FINISHED is sent and the groups
                        // are not rebuilt here. Otherwise the groups are rebuilt to reflect the
                        // current Setting objects.
                        if (configurationModeApplied)
                        {
                            Logger.Write("LINK 260: Leaving configuration update mode");
                            device.SendCommand((int)CustomParameters.CONFIGURATION_FINISHED);
                        }
                        else
                        {
                            this.UpdateSettingsGroups();
                        }
                    }
                    catch (Exception innerex)
                    {
                        // A failure during cleanup replaces any exception from the writes, so only
                        // the cleanup failure reaches the caller.
                        backupException = innerex;
                    }
                }

                // Rethrow exception from the try-clause if not null - otherwise Device GUI will assume all settings were applied correctly.
                if (backupException != null)
                {
                    throw backupException;
                }
            }
        }

        /// <summary>
        /// Change a setting without applying to the device - use this to maintain consistency. 
        /// NOTE: Do not raise the PropertyChanged event since the DeviceManager code assumes consistency after the SetSetting method call.
        /// </summary>
        /// <param name="id">The ID of the setting to change.</param>
        /// <param name="newValue">The new value of the setting.</param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("LINK 260: Change setting {0}", id));

            // Unknown ids are logged and ignored, including the asset tag on firmware older than
            // 1.5.0.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("LINK 260: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // An id is queued at most once, however often it is edited.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting s = deviceSettings[id];
            // Keeps the Setting's metadata, such as enabled, protected and configuration-file
            // flags, and swaps only the value. The value is not checked against the option list
            // here.
            deviceSettings[id] = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, newValue);

            // Changing SafeTone enables or disables the two limit settings while keeping their
            // chosen values; the limit ids themselves are not queued.
            if (id == this.safeToneGuid)
            {
                ListSettingValue safeToneSetting = newValue as ListSettingValue;

                bool intelliToneLevel3LimitsProtected = this.IsParameterProtected((int)CustomParameters.SAFE_TONE_LEVEL_3_LIMIT);
                // Picking the second option enables the level 3 limit; the third option, handled
                // below, enables level 5. The first option disables both.
                this.intelliToneSettingLevel3LimitsEnabled = safeToneSetting.Value == safeToneSetting.Values[1] && !intelliToneLevel3LimitsProtected;

                // The current limit value is copied over, so switching SafeTone away and back
                // keeps the user's earlier limit choice.
                ListSettingValue currentIntelliToneLevel3LimitsSettingObject = this.deviceSettings[this.intelliToneLevel3LimitsGuid].Value as ListSettingValue;

                this.deviceSettings[this.intelliToneLevel3LimitsGuid] = new Setting(
                    this.intelliToneLevel3LimitsGuid,
                    IntelliToneLevel3LimitsSettingName,
                    IntelliToneLevel3LimitsSettingHelp,
                    this.intelliToneSettingLevel3LimitsEnabled,
                    intelliToneLevel3LimitsProtected,
                    false,
                    s.IncludeInConfigurationFile,
                    new ListSettingValue(new List<string>() { this.intelliToneLevel3LimitsSettingsValue[0], this.intelliToneLevel3LimitsSettingsValue[1], this.intelliToneLevel3LimitsSettingsValue[2], this.intelliToneLevel3LimitsSettingsValue[3], this.intelliToneLevel3LimitsSettingsValue[4] }, currentIntelliToneLevel3LimitsSettingObject.Value));

                bool intelliToneLevel5LimitsProtected = this.IsParameterProtected((int)CustomParameters.SAFE_TONE_LEVEL_5_LIMIT);
                this.intelliToneSettingLevel5LimitsEnabled = safeToneSetting.Value == safeToneSetting.Values[2] && !intelliToneLevel5LimitsProtected;

                ListSettingValue currentIntelliToneLevel5LimitsSettingObject = this.deviceSettings[this.intelliToneLevel5LimitsGuid].Value as ListSettingValue;

                this.deviceSettings[this.intelliToneLevel5LimitsGuid] = new Setting(
                    this.intelliToneLevel5LimitsGuid,
                    IntelliToneLevel5LimitsSettingName,
                    IntelliToneLevel5LimitsSettingHelp,
                    this.intelliToneSettingLevel5LimitsEnabled,
                    intelliToneLevel5LimitsProtected,
                    false,
                    s.IncludeInConfigurationFile,
                    new ListSettingValue(new List<string>() { this.intelliToneLevel5LimitsSettingsValue[0], this.intelliToneLevel5LimitsSettingsValue[1], this.intelliToneLevel5LimitsSettingsValue[2] }, currentIntelliToneLevel5LimitsSettingObject.Value));
            }

            // A tap change decides whether the matching press stays available.
            if (id == crossTapGuid)
            {
                string value = (newValue as ListSettingValue).Value;

                bool crossPressProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_STANDARD);
                // This tabFunctions is the static 12-entry array. The test covers "Custom button
                // 1" to "Custom button 3" and, through the push-to-talk list, "Push to talk",
                // whatever the firmware.
                bool crossPressAvailable = !(value == tabFunctions[9] || value == tabFunctionsWithPushToTalkSettingValueNames[9] || value == tabFunctions[10] || value == tabFunctions[11]);
                this.crossPressSettingEnabled = !crossPressProtected && crossPressAvailable;
                ListSettingValue crossPressSettingValue = this.deviceSettings[this.crossPressGuid].Value as ListSettingValue;
                // A disabled press is reset to pressFunctions[0]. Unless the press parameter is
                // protected, it is also queued for writing below, even if the user never edited it,
                // so the device receives the same value.
                this.deviceSettings[this.crossPressGuid] = new Setting(this.crossPressGuid, CrossPressSettingName, CrossPressSettingHelp, this.crossPressSettingEnabled, crossPressProtected, false, s.IncludeInConfigurationFile, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), crossPressAvailable ? crossPressSettingValue.Value : SettingsAdvanced.pressFunctions[0]));
                // An unprotected press is queued even if only its enabled state changed, so
                // ApplySettings rewrites it together with the tap.
                if (!crossPressProtected && !unwrittenSettingIds.Contains(crossPressGuid))
                {
                    unwrittenSettingIds.Add(crossPressGuid);
                }
            }

            // Same tap-to-press dependency as cross, applied to the triangle button.
            if (id == triangleTapGuid)
            {
                string value = (newValue as ListSettingValue).Value;

                bool trianglePressProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_TRIANGLE);
                bool trianglePressAvailable = !(value == tabFunctions[9] || value == tabFunctionsWithPushToTalkSettingValueNames[9] || value == tabFunctions[10] || value == tabFunctions[11]);
                this.trianglePressSettingEnabled = !trianglePressProtected && trianglePressAvailable;
                ListSettingValue trianglePressSettingValue = this.deviceSettings[this.trianglePressGuid].Value as ListSettingValue;
                this.deviceSettings[this.trianglePressGuid] = new Setting(this.trianglePressGuid, TrianglePressSettingName, TrianglePressSettingHelp, this.trianglePressSettingEnabled, trianglePressProtected, false, s.IncludeInConfigurationFile, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), trianglePressAvailable ? trianglePressSettingValue.Value : SettingsAdvanced.pressFunctions[0]));
                if (!trianglePressProtected && !unwrittenSettingIds.Contains(trianglePressGuid))
                {
                    unwrittenSettingIds.Add(trianglePressGuid);
                }
            }

            // Same tap-to-press dependency as cross, applied to the circle button.
            if (id == circleTapGuid)
            {
                string value = (newValue as ListSettingValue).Value;

                bool circlePressProtected = this.IsParameterProtected((int)CustomParameters.PRESS_FUNCTION_SELECT_CIRCLE);
                bool circlePressAvailable = !(value == tabFunctions[9] || value == tabFunctionsWithPushToTalkSettingValueNames[9] || value == tabFunctions[10] || value == tabFunctions[11]);
                this.circlePressSettingEnabled = !circlePressProtected && circlePressAvailable;
                ListSettingValue circlePressSettingValue = this.deviceSettings[this.circlePressGuid].Value as ListSettingValue;
                this.deviceSettings[this.circlePressGuid] = new Setting(this.circlePressGuid, CirclePressSettingName, CirclePressSettingHelp, this.circlePressSettingEnabled, circlePressProtected, false, s.IncludeInConfigurationFile, new ListSettingValue(new List<string>(SettingsAdvanced.pressFunctions), circlePressAvailable ? circlePressSettingValue.Value : SettingsAdvanced.pressFunctions[0]));
                if (!circlePressProtected && !unwrittenSettingIds.Contains(circlePressGuid))
                {
                    unwrittenSettingIds.Add(circlePressGuid);
                }
            }

            // Needed because Setting objects were replaced; without it the groups would still
            // expose the old values.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Reset the settings to installation defaults.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            // Runs without deviceAccessLock and leaves deviceSettings and unwrittenSettingIds
            // untouched. The shown values stay as they were until UpdateSettingsFromDevice runs.
            Logger.Write("LINK 260: Resetting settings to default values");

            try
            {
                // Like the preferred softphone write, a reset needs the device to report
                // configuration mode.
                if (device.GetBooleanParameter((int) CustomParameters.CONFIGURATION_MODE))
                {
                    device.SetParameter((int)CustomParameters.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                    
                    try
                    {
                        // Writing 1 starts the restore; the loop below then waits for the device
                        // to report that it has finished.
                        device.SetParameter((int)CustomParameters.RESTORE_FACTORY_DEFAULTS, 1);

                        try
                        {
                            // Sleeps 500 ms before each read and keeps polling while the parameter
                            // reads 0, ending as soon as it is nonzero. A read failure is
                            // swallowed and simply ends the wait.
                            do
                            {
                                Thread.Sleep(500);
                            }
                            while (0 == device.GetIntegerParameter((int)CustomParameters.RESTORE_FACTORY_DEFAULTS));
                        }
                        catch (Exception)
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure to start the restore is logged and rethrown; the finally block
                        // still leaves configuration mode and the outer catch logs it again.
                        Logger.Write("LINK 260: ResetSettingsToDefaultValues exception: " + ex.Message);
                        throw;
                    }
                    finally
                    {
                        // Sent on both success and failure once configuration mode was entered.
                        device.SendCommand((int)CustomParameters.CONFIGURATION_FINISHED);
                    }
                }
                else
                {
                    Logger.Write("LINK 260: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // Make sure we always throw an exception in case of failure to allow GUI to inform user.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 260: ResetSettingsToDefaultValues exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds all four groups from the current deviceSettings entries. Every key used must
        /// exist, or a KeyNotFoundException is thrown. The groups hold the Setting objects current
        /// at this call, so any later replacement needs another call.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Display order of the General group: tone, SafeTone, the two limits, mute reminder,
            // ringtone, button sounds.
            List<Setting> generalGroupSettings = new List<Setting>() { this.deviceSettings[this.toneSettingGuid], this.deviceSettings[this.safeToneGuid], this.deviceSettings[this.intelliToneLevel3LimitsGuid], this.deviceSettings[this.intelliToneLevel5LimitsGuid], this.deviceSettings[this.enableMuteGuid], this.deviceSettings[this.enableLocalRingtoneGuid], this.deviceSettings[this.enableButtonSoundsGuid] };
            // The softphone group holds only the preferred softphone Setting.
            List<Setting> softphoneGroupSettings = new List<Setting>() { this.deviceSettings[this.preferredSoftphoneGuid] };
            // Tap and press settings per button first, then the three phone numbers.
            List<Setting> buttonConfigurationSettings = new List<Setting> { this.deviceSettings[this.crossTapGuid], this.deviceSettings[this.crossPressGuid], this.deviceSettings[this.triangleTapGuid], this.deviceSettings[this.trianglePressGuid], this.deviceSettings[this.circleTapGuid], this.deviceSettings[this.circlePressGuid], this.deviceSettings[this.voiceNumberSettingGuid], this.deviceSettings[this.speedNumberSettingGuid], this.deviceSettings[this.emergencyNumberSettingGuid] };

            this.generalGroup = new SettingsGroup(this.generalGroupGuid, GeneralGroupName, null, true, generalGroupSettings);
            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, SoftphoneGroupName, null, false, softphoneGroupSettings);
            this.buttonConfigurationGroup = new SettingsGroup(this.buttonConfigurationGroupGuid, ButtonConfigurationGroupName, ButtonConfigurationGroupHelpText, false, buttonConfigurationSettings);

            List<Setting> productInfoGroupSettings = new List<Setting>();

            // On supporting firmware the asset tag is listed first, ahead of the four read-only
            // entries.
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                productInfoGroupSettings.Add(this.deviceSettings[this.assetTagGuid]);
            }

            productInfoGroupSettings.AddRange(new List<Setting> { this.deviceSettings[this.audioNameGuid], this.deviceSettings[this.fwVersionGuid], this.deviceSettings[this.lyncCompliantGuid], this.deviceSettings[this.skuNoGuid] });

            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, ProductInfoGroupName, null, false, productInfoGroupSettings);
        }

        /// <summary>
        /// Maps a softphone GUID to the PREFERRED_SOFTPHONE code, checked in this order: Standard
        /// gives 255, None gives 8, the first Lync entry gives 0, and anything else gives 7. For
        /// example an SDK softphone gives 7, as would a second Lync entry.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            SoftphoneInfo lyncSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

            int preferredSoftphoneId;
            if (spGuid.Equals(this.standardSoftphoneGuid))
            {
                preferredSoftphoneId = 255;
            }
            else if (spGuid.Equals(this.noneSoftphoneGuid))
            {
                preferredSoftphoneId = 8;
            }
            else if (lyncSoftphone != null && spGuid.Equals(lyncSoftphone.Id))
            {
                preferredSoftphoneId = 0;
            }
            else
            {
                preferredSoftphoneId = 7;
            }

            return preferredSoftphoneId;
        }

        /// <summary>
        /// Turns a device function code into its display name. The codes are not contiguous, so
        /// each case chooses the list position; for example 10 (SB_ALL_MUTE) gives "Mute speaker
        /// and mic" at index 3 and 16 gives "Push to talk". The custom button names match both
        /// lists because the strings are identical.
        /// </summary>
        private string CustomButtonInt2String(int but)
        {
            switch ((SoftbuttonFunctions)but)
            {
                case SoftbuttonFunctions.SB_NONE:
                    return tabFunctions[0];
                case SoftbuttonFunctions.SB_HOOK_SWITCH:
                    return tabFunctions[1];
                case SoftbuttonFunctions.SB_PHONE_MUTE:
                    return tabFunctions[2];
                case SoftbuttonFunctions.SB_ALL_MUTE:
                    return tabFunctions[3];
                case SoftbuttonFunctions.SB_FLASH:
                    return tabFunctions[4];
                case SoftbuttonFunctions.SB_REJECT:
                    return tabFunctions[5];
                case SoftbuttonFunctions.SB_REDIAL:
                    return tabFunctions[6];
                case SoftbuttonFunctions.SB_VOICE_MAIL:
                    return tabFunctions[7];
                case SoftbuttonFunctions.SB_SPEED_DIAL:
                    return tabFunctions[8];
                case SoftbuttonFunctions.SB_BUTTON_1:
                    return tabFunctions[9];
                case SoftbuttonFunctions.SB_BUTTON_2:
                    return tabFunctions[10];
                case SoftbuttonFunctions.SB_BUTTON_3:
                    return tabFunctions[11];
                case SoftbuttonFunctions.SB_PUSH_TO_TALK:
                    return tabFunctionsWithPushToTalkSettingValueNames[9];
                // The rest as default
                default:
                    // Codes with no case, such as 3, 4, 8 or 11, and any other value show as "No
                    // function", which pressFunctions[0] shares with tabFunctions[0].
                    return SettingsAdvanced.pressFunctions[0];
            }
        }

        /// <summary>
        /// Numeric function codes used in the TAB, PRESS and BOTH_OR_USER parameters. Values 13–16
        /// go to BOTH_OR_USER; the others go to the tap and press parameters.
        /// </summary>
        enum SoftbuttonFunctions
        {
            SB_NONE = 0,
            SB_HOOK_SWITCH = 1,
            SB_PHONE_MUTE = 2,
            SB_FLASH = 5,
            SB_REDIAL = 6,
            SB_VOICE_MAIL = 7,
            SB_REJECT = 9,
            SB_ALL_MUTE = 10,
            SB_SPEED_DIAL = 12,
            SB_BUTTON_1 = 13,   /* 'Custom Button 1' */
            SB_BUTTON_2 = 14,   /* 'Custom Button 2' */
            SB_BUTTON_3 = 15,    /* 'Custom Button 3' */
            SB_PUSH_TO_TALK = 16 /* 'Push to talk' */
        }

        /// <summary>
        /// The inverse of CustomButtonInt2String, producing the tap or press code and the
        /// BOTH_OR_USER code. At most one is nonzero. For example "Hold/resume call" gives (5, 0)
        /// and "Custom button 3" gives (0, 15).
        /// </summary>
        private void String2CustomButton(string text, out int tabPress, out int down)
        {
            if (text == tabFunctions[0])
            {
                tabPress = 0;
                down = 0;
            }
            else if (text == tabFunctions[1])
            {
                tabPress = 1;
                down = 0;
            }
            else if (text == tabFunctions[2])
            {
                tabPress = 2;
                down = 0;
            }
            else if (text == tabFunctions[3])
            {
                // "Mute speaker and mic" is list position 3 but device code 10, matching
                // SB_ALL_MUTE.
                tabPress = 10;
                down = 0;
            }
            else if (text == tabFunctions[4])
            {
                tabPress = 5;
                down = 0;
            }
            else if (text == tabFunctions[5])
            {
                tabPress = 9;
                down = 0;
            }
            else if (text == tabFunctions[6])
            {
                tabPress = 6;
                down = 0;
            }
            else if (text == tabFunctions[7])
            {
                tabPress = 7;
                down = 0;
            }
            else if (text == tabFunctions[8])
            {
                tabPress = 12;
                down = 0;
            }
            else if (HasPushToTalkCustomButton() && text == tabFunctionsWithPushToTalkSettingValueNames[9])
            {
                // "Push to talk" is recognised only on firmware 1.6.0 or later; on older firmware
                // it falls through to the final branch and gives (0, 0).
                tabPress = 0;
                down = 16;
            }
            else if (text == tabFunctions[9])
            {
                tabPress = 0;
                down = 13;
            }
            else if (text == tabFunctions[10])
            {
                tabPress = 0;
                down = 14;
            }
            else if (text == tabFunctions[11])
            {
                tabPress = 0;
                down = 15;
            }
            else
            {
                // Any unrecognised text, including "No function", writes 0 to both outputs.
                tabPress = down = 0;
            }
        }

        /// <summary>
        /// The device counts as password protected when any byte of the PASSWORD parameter is
        /// nonzero. A failed read, including a null array that makes the foreach throw, is caught
        /// and leaves the flag false.
        /// </summary>
        private void CheckForPassword()
        {
            this.isPasswordProtected = false;
            try
            {
                byte[] pwdBytes = device.GetByteArrayParameter((int)CustomParameters.PASSWORD);
                foreach (byte b in pwdBytes)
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

        /// <summary>
        /// A password makes every parameter protected; without one, only ids in
        /// ProtectedParameterIds are.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return this.isPasswordProtected || this.ProtectedParameterIds.Contains(parameterId);
        }

        private bool HasPushToTalkCustomButton()
        {
            // Compared on every call against device.FirmwareVersion; for example 1.5.9 gives false
            // and 1.6.0 gives true.
            return device.FirmwareVersion >= new Version("1.6.0");
        }

        /// <summary>
        /// Tap options for firmware older than 1.6.0. Positions 0–8 map to device codes through
        /// String2CustomButton, and positions 9–11 are the custom buttons written to BOTH_OR_USER.
        /// </summary>
        private static readonly string[] tabFunctions = new string[] {"No function",
                                                              "Answer/end call",
                                                              "Mute microphone",
                                                              "Mute speaker and mic",
                                                              "Hold/resume call",
                                                              "Reject incoming call",
                                                              "Redial last number",
                                                              "Dial voice mail",
                                                              "Speed dial",
                                                              "Custom button 1",
                                                              "Custom button 2",
                                                              "Custom button 3"};

        /// <summary>
        /// Tap options for firmware 1.6.0 or later: "Push to talk" is at index 9, so the custom
        /// buttons sit at 10–12.
        /// </summary>
        private static readonly string[] tabFunctionsWithPushToTalkSettingValueNames = new string[] {"No function",
                                                              "Answer/end call",
                                                              "Mute microphone",
                                                              "Mute speaker and mic",
                                                              "Hold/resume call",
                                                              "Reject incoming call",
                                                              "Redial last number",
                                                              "Dial voice mail",
                                                              "Speed dial",
                                                              "Push to talk",
                                                              "Custom button 1",
                                                              "Custom button 2",
                                                              "Custom button 3"};

        /// <summary>
        /// The first nine tap options, so press lists never offer custom buttons or push to talk.
        /// Static initializers run in textual order, so this field has to stay below tabFunctions,
        /// or tabFunctions would still be null when this array is built.
        /// </summary>
        private static readonly string[] pressFunctions = new string[] {SettingsAdvanced.tabFunctions[0],
                                                                SettingsAdvanced.tabFunctions[1],
                                                                SettingsAdvanced.tabFunctions[2],
                                                                SettingsAdvanced.tabFunctions[3],
                                                                SettingsAdvanced.tabFunctions[4],
                                                                SettingsAdvanced.tabFunctions[5],
                                                                SettingsAdvanced.tabFunctions[6],
                                                                SettingsAdvanced.tabFunctions[7],
                                                                SettingsAdvanced.tabFunctions[8]};

        /// <summary>
        /// Ids of the two entries this class adds to availableSoftphoneInfos;
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps them to 255 and 8.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        private Guid noneSoftphoneGuid = new Guid("511FBDB1-053B-4C54-8607-15791D090FD4");
        private readonly Guid productInfoGroupGuid = new Guid("25CA349D-B688-4102-92FA-0A214F4BC207");
        private readonly Guid audioNameGuid = new Guid("3F8574F3-83FC-4242-ADD2-1A4511D0902A");
        private readonly Guid fwVersionGuid = new Guid("02C801FC-6C7A-4B54-B43A-5A1CB0B12910");
        private readonly Guid lyncCompliantGuid = new Guid("7F7C6E41-2975-4111-893C-CE1D8DB292F5");
        private readonly Guid skuNoGuid = new Guid("88B0E7E8-C1DF-431B-A65A-838709AEFEBF");

        private Guid assetTagGuid = new Guid("F54C728F-6E87-4865-A59B-B48CA18F6DF7");

        /// <summary>
        /// Minimum firmware for the asset tag setting; it is compared in the constructor,
        /// UpdateSettingsFromDevice and UpdateSettingsGroups.
        /// </summary>
        private readonly Version assetTagFirmwareVersion = new Version("1.5.0");

        // Generic
        private readonly Guid generalGroupGuid = new Guid("D2991298-CAD1-489A-A7E2-A29CC2FCFC74");

        private readonly Guid toneSettingGuid = new Guid("D302654C-7AC7-4AC3-B738-F2118FFE3D00");
        /// <summary>
        /// The index of each name equals the device's PRODUCT_TONE value.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };

        private readonly Guid enableLocalRingtoneGuid = new Guid("303EBB9C-A594-4C0B-B926-E15542EE4FD5");

        private readonly Guid enableMuteGuid = new Guid("1AE29950-ABBF-47F6-86F7-05EC1CD40E4A");

        private readonly Guid enableButtonSoundsGuid = new Guid("96BCEDD9-1AE7-418F-B13D-C8A60F7E35C6");

        private Guid safeToneGuid = new Guid("5F77E1F3-340E-4732-BCEE-53DC716E88CB");
        /// <summary>
        /// Positions 0, 1 and 2 correspond to device SAFE_TONE values 0, 3 and 5.
        /// </summary>
        private string[] safeToneSettingsValue = new string[] { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };

        private Guid intelliToneLevel3LimitsGuid = new Guid("DBD576B5-9A06-466E-83E9-9C19F4E061B4");
        /// <summary>
        /// Option i corresponds to 79 + 3i dB, covering 79 to 91.
        /// </summary>
        private string[] intelliToneLevel3LimitsSettingsValue = new string[] { "79 dB", "82 dB", "85 dB", "88 dB", "91 dB" };

        private Guid intelliToneLevel5LimitsGuid = new Guid("E788FD5A-2263-402A-9CD9-78938971DC7A");
        /// <summary>
        /// Option i corresponds to 79 + 3i dB, covering 79 to 85.
        /// </summary>
        private string[] intelliToneLevel5LimitsSettingsValue = new string[] { "79 dB", "82 dB", "85 dB" };

        private readonly Guid softphoneGroupGuid = new Guid("02D71390-F498-443E-BB17-99FD2CDE6F91");

        /// <summary>
        /// Key of the only setting in the softphone group, and the only pending id that makes
        /// ApplySettings enter configuration mode.
        /// </summary>
        private readonly Guid preferredSoftphoneGuid = new Guid("3980828E-5871-4868-9FC2-F23D261F5C3E");

        private readonly Guid buttonConfigurationGroupGuid = new Guid("2E8787E2-249E-49F9-80D3-AC1F6659D038");

        /// <summary>
        /// Tap and press keys per button; SetSetting links each tap key to its press key.
        /// </summary>
        private readonly Guid crossTapGuid = new Guid("3BA30481-B1EE-4E03-88DA-3F7693F6A292");
        private readonly Guid crossPressGuid = new Guid("85EF6D8C-916B-4342-9CFD-7FAAB519D77B");
        private readonly Guid triangleTapGuid = new Guid("B83F2C06-19E3-4124-B5D6-9643292BAB2E");
        private readonly Guid trianglePressGuid = new Guid("4168FBCB-C30C-4BF5-BFCA-DB8389F05FCF");
        private readonly Guid circleTapGuid = new Guid("540E2F02-19E9-4509-9FE4-8A994AFACAD6");
        private readonly Guid circlePressGuid = new Guid("3BDCCD84-D7FF-4AD3-92C5-978902142466");

        /// <summary>
        /// Keys of the three phone number settings, all bound by the shared phone number rules.
        /// </summary>
        private readonly Guid voiceNumberSettingGuid = new Guid("E1FC2047-FEE8-436D-BC3B-CF4842EB1408");
        private readonly Guid speedNumberSettingGuid = new Guid("E13840B6-9D18-42DA-B711-682FF2E13A37");
        private readonly Guid emergencyNumberSettingGuid = new Guid("5F57667B-6E47-4CE7-835F-BA79E2FACD3F");
    }
}
