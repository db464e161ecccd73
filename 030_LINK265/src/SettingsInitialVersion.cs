/*
 * Presents a headset's configurable parameters as plugin settings groups, and moves values between
 * those settings and the device. The constructor fills an in-memory map of Setting objects with
 * placeholder values and read-only product details. UpdateSettingsFromDevice later replaces each
 * editable entry with the device's value and its protection state. SetSetting only edits the map
 * and queues the setting's ID, and ApplySettings writes each queued value to its device parameter
 * and removes it from the queue. The update, apply, reset and softphone-list operations take the
 * wrapper's deviceAccessLock, return early when the wrapper has no device, and finish by calling
 * UpdateSettingsGroups so SettingsGroups shows the new Setting objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK265
{
    /// <summary>
    /// Settings model for one device: callers read SettingsGroups, push edits with SetSetting, and
    /// persist them with ApplySettings or discard them by rereading through
    /// UpdateSettingsFromDevice.
    /// </summary>
    internal class SettingsInitialVersion : SettingsBase
    {
        #region Private member variables

        /// <summary>
        /// Identifies the built-in softphone entry, which is kept first in availableSoftphoneInfos.
        /// It is the fallback when a stored or selected softphone can't be matched, and
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps it to 255.
        /// </summary>
        internal static Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");

        private const string standardSoftphoneName = "Standard softphone";

        // Group: Product Information
        private readonly Guid productInfoGroupGuid = new Guid("14BC4B57-016B-485F-ABE5-E0119CBCBC2D");
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// This row displays the string the constructor reads from parameter 4; ApplySettings has
        /// no branch for it or for the other product information rows.
        /// </summary>
        private readonly Guid audioNameGuid = new Guid("4ED5BCC3-A177-4C4E-9230-8634CEAABE0B");
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The device name used in Windows applications. Make sure your softphone is using this device name.";

        private readonly Guid fwVersionGuid = new Guid("4601922F-1F28-4CF0-8245-501E6FD55A49");
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";

        private readonly Guid lyncCompliantGuid = new Guid("95464586-849A-447A-9F85-CF3C93F9662E");
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = @"Shows if your device is optimized for Microsoft Lync.";

        private readonly Guid skuNoGuid = new Guid("714B0636-5565-4801-9599-F7A75B61CBB4");
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        // Group: Audio
        private readonly Guid generalGroupGuid = new Guid("AFFFBD9F-CB92-41AF-9945-9B7893C13A93");
        private const string generalGroupName = "Audio";

        // Setting:  Tone setting
        private readonly Guid toneSettingGuid = new Guid("F647642D-97F7-4210-99EA-6F9CED151527");
        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";

        /// <summary>
        /// The position in this array is the raw tone value. UpdateSettingsFromDevice indexes it
        /// with the device value, and ApplySettings writes IndexOf of the chosen name, so the order
        /// must stay 0 Normal, 1 Bass, 2 Treble.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };

        // Setting: Enable local ringtone
        private readonly Guid enableLocalRingtoneGuid = new Guid("1CBDFA68-00E2-4CFD-B996-B252596BB83C");
        private const string enableLocalRingtoneSettingName = "Ringtone in headset";
        private const string enableLocalRingtoneSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";

        // Setting: Mute sidetone
        private readonly Guid enableMuteGuid = new Guid("2462C279-D3D9-431F-8549-A220A37CB7FE");
        private const string enableMuteSettingName = "Mute reminder tone";
        private const string enableMuteSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";

        // Setting: Button sounds
        private readonly Guid enableButtonSoundsGuid = new Guid("509EB523-6ED5-434E-BA5E-8000CC32D8FC");
        private const string enableButtonSoundsSettingName = "Button sounds";
        private const string enableButtonSoundsSettingHelp = "When enabled, buttons will make a sound when pressed on the controller.";

        // Setting: Safe Tone Setting
        private Guid safeToneGuid = new Guid("7F8DB3D6-28A6-4398-BDAB-66FBC31C6364");
        private const string safeToneSettingName = "Audio protection (SafeTone)";
        private const string safeToneSettingHelp = "Select an audio protection level for the device.";
        /// <summary>
        /// Positions 0, 1 and 2 stand for device values 0, 3 and 5 of parameter 5004.
        /// UpdateSettingsFromDevice and ApplySettings convert between position and value, and
        /// positions 1 and 2 also decide which limit row is enabled.
        /// </summary>
        private string[] safeToneSettingsValue = { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };

        // Setting: Safe Tone setting_safetone_level_3_limits
        private Guid safeToneLevel3LimitsGuid = new Guid("AFAF0E08-6D86-4970-AC9A-9587D6705867");
        private const string safeToneLevel3LimitsSettingName = "IntelliTone average daily audio exposure limit";
        private const string safeToneLevel3LimitsSettingHelp = "Select an IntelliTone average daily audio exposure dB limit.";
        /// <summary>
        /// Positions map to dB as 79 + 3 * position, so position 3 is 88 dB. Both the read, (value
        /// - 79) / 3, and the write depend on this 3 dB step, so the entries must stay evenly
        /// spaced from 79.
        /// </summary>
        private string[] safeToneLevel3LimitsSettingsValue = { "79 dB", "82 dB", "85 dB", "88 dB", "91 dB" };


        // Setting: Safe Tone setting_safetone_level_5_limits
        private Guid safeToneLevel5LimitsGuid = new Guid("FF36C59E-98D4-4FCC-BB0B-B1A0CB220F5A");
        private const string safeToneLevel5LimitsSettingName = "Australian acoustic safety guideline (G.616) limit";
        private const string safeToneLevel5LimitsSettingHelp = "Select an Australian acoustic guideline (G.616) dB limit.";
        /// <summary>
        /// The same 79 + 3 * position rule applies with only three entries, so valid device values
        /// run from 79 to 85.
        /// </summary>
        private string[] safeToneLevel5LimitsSettingsValue = { "79 dB", "82 dB", "85 dB"};

        // Group: Softphone (PC)
        private readonly Guid softphoneGroupGuid = new Guid("A7F5EDF5-08BA-47BD-8C69-DF7CE98AB9C3");
        private const string softphoneGroupName = "Softphone (PC)";

        // Setting: Preferred softphone
        private readonly Guid preferredSoftphoneGuid = new Guid("63D55BEF-D3D7-459B-ABDD-CD1A9316BBDC");
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        // Group: Button Configuration
        private readonly Guid buttonConfigurationGroupGuid = new Guid("3D6173C2-B919-47FB-BD46-A582F94B08C7");
        private const string buttonConfigurationGroupName = "Button Configuration";
        private const string buttonConfigurationGrouphelp = "Fenlario LINK 265 allows you to configure the buttons. Select the actions that should occur when a button is pressed.";

        // Setting: Cross button
        private readonly Guid crossTapGuid = new Guid("9325B7AC-BEBF-4AAB-9719-8001AC7DACF4");
        private const string crossTapSettingName = "Cross button tap action";
        private const string crossTapSettingHelp = "Select an action for when the button is tapped (less than 1 second).";

        private readonly Guid crossPressGuid = new Guid("8EF23CD5-CD6A-41AB-9871-6292F760CE9C");
        private const string crossPressSettingName = "Cross button press action";
        private const string crossPressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";

        // Setting: Triangle button
        private readonly Guid triangleTapGuid = new Guid("4D892415-9C99-4724-8149-ED36F1A0F060");
        private const string triangleTapSettingName = "Triangle button tap action";
        private const string triangleTapSettingHelp = "Select an action for when the button is tapped (less than 1 second).";

        private readonly Guid trianglePressGuid = new Guid("06097A6F-C611-45F5-8009-989D144788E6");
        private const string trianglePressSettingName = "Triangle button press action";
        private const string trianglePressSettingHelp = "Select an action for when the button is pressed (more than 1 second).";

        /// <summary>
        /// Full action list for the tap rows. Entries 0 to 7 are written to a tap parameter, and
        /// entries 8 to 10 are custom buttons written to a separate down parameter. Code compares
        /// against tabFunctions[8], [9] and [10] by position, so the order matters.
        /// </summary>
        private static readonly string[] tabFunctions = { "No function", "Answer/end call", "Mute microphone", "Hold/resume call", "Reject incoming call", "Redial last number",
                                                   "Dial voice mail", "Speed dial", "Custom button 1", "Custom button 2", "Custom button 3" };
        /// <summary>
        /// Press rows offer only the first eight tap entries, so a custom button can't be chosen
        /// for a press action. The array is built from tabFunctions so the strings match exactly
        /// when compared.
        /// </summary>
        private static readonly string[] pressFunctions = new string[] { tabFunctions[0], tabFunctions[1], tabFunctions[2], tabFunctions[3], tabFunctions[4],
                                                                   tabFunctions[5], tabFunctions[6], tabFunctions[7] };

        // Setting: Voice mail
        private readonly Guid voiceNumberSettingGuid = new Guid("EE098448-98C1-4A7D-8B47-6DDAE5251266");
        private const string voiceNumberSettingName = "Voice mail number";
        private const string voiceNumberSettingHelp = "Enter the voice mail number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";

        // Setting: Speed dial
        private readonly Guid speedNumberSettingGuid = new Guid("C4F0EAA9-486C-498F-987A-0FB773A87A68");
        private const string speedNumberSettingName = "Speed dial number";
        private const string speedNumberSettingHelp = "Enter the speed dial number that can be dialed from a custom button (valid characters are 0..9, #, *, +).";

        // Setting: Emergency dial
        private readonly Guid emergencyNumberSettingGuid = new Guid("83D17F0E-388B-4D6C-AE1C-D5AB4C9EEDC1");
        private const string emergencyNumberSettingName = "Emergency number";
        private const string emergencyNumberSettingHelp = "Enter an emergency number (valid characters are 0..9, #, *, +). The emergency number can be dialed by holding down the cross and triangle buttons on the controller for 2 seconds.\n\nIn the event that this product is used for emergency dialing, Fenlario shall not be held liable for any claim, damage or loss arising out of failed attempts or other issues related to the emergency call. It is your sole responsibility to enter the correct emergency number, and you should always test the system before usage and maintain alternative ways of making an emergency call.";

        /// <summary>
        /// An empty number is allowed, because the minimum length is 0 and the pattern ends in *. A
        /// non-empty number may hold up to 20 of the characters 0-9, *, # and +.
        /// </summary>
        private const int phoneNumberMinLength = 0;
        private const int phoneNumberMaxLength = 20;
        private const string phoneNumberRegex = @"^[0-9*#+]*$";
        private const string phoneNumberRegexErrorMessage = "Valid phone number characters are 0..9, #, * and +";

        /// <summary>
        /// Button function codes that the tap, press and down parameters are read and written with.
        /// Codes not listed, for example 3, 4 or 8, are shown as "No function" by
        /// CustomButtonInt2String.
        /// </summary>
        private enum SoftbuttonFunctions
        {
            SB_NONE           = 0,
            SB_HOOK_SWITCH    = 1,
            SB_PHONE_MUTE     = 2,
            SB_FLASH          = 5,
            SB_REDIAL         = 6,
            SB_VOICE_MAIL     = 7,
            SB_REJECT         = 9,
            SB_SPEED_DIAL     = 12,
            SB_BUTTON_1       = 13,
            SB_BUTTON_2       = 14,
            SB_BUTTON_3       = 15
        };

        /// <summary>
        /// Used for every parameter read and write; before each device operation, the wrapper's own
        /// device field is checked only for null.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Supplies deviceAccessLock, and the SoftphoneInFocus property that this class keeps in
        /// step with the stored softphone GUID.
        /// </summary>
        private readonly IPluginWrapper pluginWrapper;
        // Map from setting ID to the actual setting as received from the native plugin
        // and/or modified by the user
        private readonly Dictionary<Guid, Setting> deviceSettings;
        // Setting IDs of changed settings that have not been written to the device
        // A List is used instead of a Queue to preserve IDs from the middle of the queue after deletion
        private readonly List<Guid> unwrittenSettingIds;
        // Info of the possible softphones to select as preferred
        private List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Set by CheckForPassword on each device read. When true, IsParameterProtected treats
        /// every parameter as protected and reset to defaults is not offered.
        /// </summary>
        private bool isPasswordProtected;

        private SettingsGroup productInfoGroup;
        private SettingsGroup generalGroup;
        /// <summary>
        /// Each flag mirrors the Enabled value last given to its editable setting. The flags are
        /// still false when the constructor reads them, so every editable row starts disabled until
        /// UpdateSettingsFromDevice has read the device.
        /// </summary>
        private bool toneSettingEnabled;
        private bool enableLocalRingtoneSettingEnabled;
        private bool enableMuteSettingEnabled;
        private bool enableButtonSoundsSettingEnabled;
        private bool safeToneSettingEnabled;
        private bool safeToneSettingLevel3LimitsEnabled;
        private bool safeToneSettingLevel5LimitsEnabled;
        private SettingsGroup softphoneGroup;
        private bool preferredSoftphoneSettingEnabled;
        private SettingsGroup buttonConfigurationGroup;
        private bool crossTapSettingEnabled;
        private bool crossPressSettingEnabled;
        private bool triangleTapSettingEnabled;
        private bool trianglePressSettingEnabled;
        private bool voiceSettingEnabled;
        private bool speedSettingEnabled;
        private bool emergencySettingEnabled;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds the full settings map with placeholder values so that UpdateSettingsGroups, which
        /// indexes every key, can run before any device read. Product information is read once
        /// here, without taking deviceAccessLock.
        /// </summary>
        public SettingsInitialVersion(IDevice device, IPluginWrapper pluginWrapper)
        {
            // Defaults kept when the reads below throw or return nothing: "N/A" part number, empty
            // build string, empty audio name.
            string skuNo = "N/A";
            string fwBuildNum = string.Empty;
            string skuNoRegister = string.Empty;
            this.device = device;
            this.pluginWrapper = pluginWrapper;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            ProtectedParameterIds = new List<int>();
            // Until the AvailableSoftphones setter supplies more, the standard softphone is the
            // only choice, which keeps preferredSoftphoneNames[0] below valid.
            availableSoftphoneInfos = new List<SoftphoneInfo> {
                new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName },
            };

            string tmpSkuNo;
            // A throw from any read stops the ones after it, so for example a failure on parameter
            // 4 also leaves the part number at "N/A" and the build string empty.
            try
            {
                // Get SKU number from Device information register for SKU
                skuNoRegister = device.GetStringParameter(4, -1);

                // If a device version exists based on the register, use that for the SKU string.
                tmpSkuNo = device.GetStringParameter(5050, -1);
                // A null or empty string from parameter 5050 keeps "N/A".
                if (!string.IsNullOrEmpty(tmpSkuNo))
                {
                    skuNo = tmpSkuNo;
                }
                fwBuildNum = Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(3500, -1));
            }
            catch (System.Exception)
            {
                // Ignore errors here - these settings will not be shown anyway
            }

            // Product information rows are enabled, unprotected, not invokable and left out of the
            // configuration file, going by the four flags after the help text.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false,
                                                            new StaticTextSettingValue(skuNoRegister));
            // When parameter 3500 produced a build string, it is appended in parentheses after the
            // firmware version; otherwise only the version is shown.
            if (fwBuildNum.Length > 0)
            {
                deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false,
                                                            new StaticTextSettingValue(string.Format("{0} ({1})",
                                                                device.FirmwareVersion.ToString(3), fwBuildNum)));
            }
            else
            {
                // No firmware string available, so just show the version
                deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false,
                                                            new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            }
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false,
                                                            new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false,
                                                   new StaticTextSettingValue(skuNo));
            // The rest of the settings are local cached and initially unprotected
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true,
                                              new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            deviceSettings[enableLocalRingtoneGuid] = new Setting(enableLocalRingtoneGuid, enableLocalRingtoneSettingName, enableLocalRingtoneSettingHelp, enableLocalRingtoneSettingEnabled, false, false, true,
                                                      new BoolSettingValue(false));
            deviceSettings[enableMuteGuid] = new Setting(enableMuteGuid, enableMuteSettingName, enableMuteSettingHelp, enableMuteSettingEnabled, false, false, true,
                                                      new BoolSettingValue(false));
            deviceSettings[enableButtonSoundsGuid] = new Setting(enableButtonSoundsGuid, enableButtonSoundsSettingName, enableButtonSoundsSettingHelp, enableButtonSoundsSettingEnabled, false, false, true,
                                                      new BoolSettingValue(false));
            deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneSettingName, safeToneSettingHelp, safeToneSettingEnabled, false, false, true,
                                      new ListSettingValue(new List<string>(safeToneSettingsValue), safeToneSettingsValue[0]));
            deviceSettings[safeToneLevel3LimitsGuid] = new Setting(safeToneLevel3LimitsGuid, safeToneLevel3LimitsSettingName, safeToneLevel3LimitsSettingHelp, safeToneSettingLevel3LimitsEnabled, false, false, true,
                                      new ListSettingValue(new List<string>(safeToneLevel3LimitsSettingsValue), safeToneLevel3LimitsSettingsValue[0]));
            deviceSettings[safeToneLevel5LimitsGuid] = new Setting(safeToneLevel5LimitsGuid, safeToneLevel5LimitsSettingName, safeToneLevel5LimitsSettingHelp, safeToneSettingLevel5LimitsEnabled, false, false, true,
                                      new ListSettingValue(new List<string>(safeToneLevel5LimitsSettingsValue), safeToneLevel5LimitsSettingsValue[0]));

            // Names are taken in list order, so position 0 is the standard softphone and serves as
            // the default selection.
            List<string> preferredSoftphoneNames = availableSoftphoneInfos
                .Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(preferredSoftphoneNames), preferredSoftphoneNames[0]));


            deviceSettings[crossTapGuid] = new Setting(crossTapGuid, crossTapSettingName, crossTapSettingHelp, crossTapSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(tabFunctions), tabFunctions[0]));
            deviceSettings[crossPressGuid] = new Setting(crossPressGuid, crossPressSettingName, crossPressSettingHelp, crossPressSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
            deviceSettings[triangleTapGuid] = new Setting(triangleTapGuid, triangleTapSettingName, triangleTapSettingHelp, triangleTapSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(tabFunctions), tabFunctions[0]));
            deviceSettings[trianglePressGuid] = new Setting(trianglePressGuid, trianglePressSettingName, trianglePressSettingHelp, trianglePressSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
            deviceSettings[voiceNumberSettingGuid] = new Setting(voiceNumberSettingGuid, voiceNumberSettingName, voiceNumberSettingHelp, voiceSettingEnabled, false, false, true,
                new TextSettingValue("", phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            deviceSettings[speedNumberSettingGuid] = new Setting(speedNumberSettingGuid, speedNumberSettingName, speedNumberSettingHelp, speedSettingEnabled, false, false, true,
                new TextSettingValue("", phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
            deviceSettings[emergencyNumberSettingGuid] = new Setting(emergencyNumberSettingGuid, emergencyNumberSettingName, emergencyNumberSettingHelp, emergencySettingEnabled, false, false, true,
                new TextSettingValue("", phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));

            // Every key used by UpdateSettingsGroups has been added above, which this call needs.
            UpdateSettingsGroups();
        }

        #endregion

        #region SettingsBase overrides

        /// <summary>
        /// Always true; this class does not check the firmware version.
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
        /// Wraps the current group objects in a new read-only collection on each call, in the order
        /// audio, softphone, button configuration, product information. The groups are rebuilt
        /// whenever the map changes, so a caller holding an older collection still sees the old
        /// Setting objects.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { generalGroup, softphoneGroup, buttonConfigurationGroup, productInfoGroup });
            }
        }

        /// <summary>
        /// Rereads every editable setting and its protection state from the device and replaces the
        /// map entries. The pending queue is cleared before the device check, so edits not yet
        /// applied are dropped even when the method returns early. Exceptions are logged and
        /// rethrown; entries replaced before the failure keep their new values, and
        /// UpdateSettingsGroups is skipped.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK 265: UpdateSettingsFromDevice");

            unwrittenSettingIds.Clear();

            lock (pluginWrapper.deviceAccessLock)
            {
                if (pluginWrapper.device == null)
                {
                    return;
                }

                try
                {
                    // Must come before any IsParameterProtected call, because it sets the password
                    // flag those calls read.
                    CheckForPassword();

                    // TONE_SETTING
                    int toneSetting = device.GetIntegerParameter(5009, -1);
                    bool isProtected = IsParameterProtected(5009);
                    toneSettingEnabled = !isProtected;
                    // The raw tone value indexes the names directly, so 1 selects "Bass".
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, isProtected, false, true,
                                                                  new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[toneSetting]));
                    
                    // ENABLE_LOCAL_RINGTONE
                    bool enableLocalRingtone = device.GetBooleanParameter(5061, -1);
                    isProtected = IsParameterProtected(5061);
                    enableLocalRingtoneSettingEnabled = !isProtected;
                    deviceSettings[enableLocalRingtoneGuid] = new Setting(enableLocalRingtoneGuid, enableLocalRingtoneSettingName, enableLocalRingtoneSettingHelp, enableLocalRingtoneSettingEnabled, isProtected, false, true,
                                                      new BoolSettingValue(enableLocalRingtone));

                    // MUTE_SIDETONE
                    int muteState = device.GetIntegerParameter(5051, -1);
                    isProtected = IsParameterProtected(5051);
                    enableMuteSettingEnabled = !isProtected;
                    // Any positive value counts as on; ApplySettings writes 20 for on, so a value
                    // read as on is stored as 20 once this row is changed and applied.
                    deviceSettings[enableMuteGuid] = new Setting(enableMuteGuid, enableMuteSettingName, enableMuteSettingHelp, enableMuteSettingEnabled, isProtected, false, true,
                                                                 new BoolSettingValue(muteState > 0));
                    
                    // BUTTON_SOUND_CONTROL
                    int enableButtonSounds = device.GetIntegerParameter(5086, -1);
                    isProtected = IsParameterProtected(5086);
                    enableButtonSoundsSettingEnabled = !isProtected;
                    // Same rule as the mute row, but ApplySettings writes 255 for on.
                    deviceSettings[enableButtonSoundsGuid] = new Setting(enableButtonSoundsGuid, enableButtonSoundsSettingName, enableButtonSoundsSettingHelp, enableButtonSoundsSettingEnabled, isProtected, false, true,
                                                                 new BoolSettingValue(enableButtonSounds > 0));



                    // Device values 3 and 5 become list positions 1 and 2; any other value is used
                    // as the position unchanged, so 0 selects the first entry.
                    int intSafeToneSettings = device.GetIntegerParameter(5004, -1);
                    if (intSafeToneSettings == 3)
                    {
                        intSafeToneSettings = 1;
                    }
                    else if (intSafeToneSettings == 5)
                    {
                        intSafeToneSettings = 2;
                    }
                    isProtected = IsParameterProtected(5004);
                    safeToneSettingEnabled = !isProtected;
                    deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneSettingName, safeToneSettingHelp, safeToneSettingEnabled, isProtected, false, true,
                                                                new ListSettingValue(new List<string>(safeToneSettingsValue), safeToneSettingsValue[intSafeToneSettings]));

                    // SAFE_TONE_SETTING - LEVEL 3
                    int intSafeToneSettingLevel3 = device.GetIntegerParameter(5080, -1);
                    isProtected = IsParameterProtected(5080);
                    // The level-3 limit row is editable only when the protection choice is at
                    // position 1 and its own parameter is unprotected.
                    safeToneSettingLevel3LimitsEnabled = intSafeToneSettings == 1 && !isProtected;
                    // (value - 79) / 3 turns dB into a position: 82 gives (82 - 79) / 3 = 1, which
                    // is "82 dB".
                    deviceSettings[safeToneLevel3LimitsGuid] = new Setting(safeToneLevel3LimitsGuid, safeToneLevel3LimitsSettingName, safeToneLevel3LimitsSettingHelp, safeToneSettingLevel3LimitsEnabled, isProtected, false, true,
                                                                new ListSettingValue(new List<string>(safeToneLevel3LimitsSettingsValue), safeToneLevel3LimitsSettingsValue[(intSafeToneSettingLevel3 - 79) / 3]));

                    // SAFE_TONE_SETTING - LEVEL 5
                    int intSafeToneSettingLevel5 = device.GetIntegerParameter(4016, -1);
                    isProtected = IsParameterProtected(4016);

                    // Editable only when the protection choice is at position 2 and parameter 4016
                    // is unprotected.
                    safeToneSettingLevel5LimitsEnabled = intSafeToneSettings == 2 && !isProtected;
                    // Same conversion as level 3: 85 gives (85 - 79) / 3 = 2, which is "85 dB".
                    deviceSettings[safeToneLevel5LimitsGuid] = new Setting(safeToneLevel5LimitsGuid, safeToneLevel5LimitsSettingName, safeToneLevel5LimitsSettingHelp, safeToneSettingLevel5LimitsEnabled, isProtected, false, true,
                                                                new ListSettingValue(new List<string>(safeToneLevel5LimitsSettingsValue), safeToneLevel5LimitsSettingsValue[(intSafeToneSettingLevel5 - 79) / 3]));


                    // TARGET_SOFTPHONE_GUID / PREFERRED_SOFTPHONE
                    string spGuidString = device.GetStringParameter(10005, -1);
                    // A malformed string is logged and leaves Guid.Empty, which falls back to the
                    // first entry below.
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(spGuidString);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("LINK 265: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // Make sure the device Softphone name is enabled to be changed
                    preferredSoftphoneSettingEnabled = true;

                    // The stored GUID is looked up among the known softphones; an unknown GUID
                    // selects the first name, which is the standard softphone.
                    List<string> preferredSoftphoneNames = availableSoftphoneInfos
                        .Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    SoftphoneInfo spSettingsValueInfo = availableSoftphoneInfos
                        .Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string spSettingValue = spSettingsValueInfo != null ? spSettingsValueInfo.Name : availableSoftphoneInfos[0].Name;

                    // Always passed as unprotected, whatever the password state or
                    // ProtectedParameterIds contain.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true,
                                                                new ListSettingValue(preferredSoftphoneNames, spSettingValue));

                    // The SoftphoneInFocus GUID is currently stored in PluginWrapper, which also caches a copy of the device PluginSettings object.
                    // This has caused problems in the past where the PluginSettings object was not in sync with the device, so we also need to 
                    // compare SoftphoneInFocus here so the edit controls are updated.
                    if (pluginWrapper.SoftphoneInFocus != spGuid)
                    {
                        pluginWrapper.SoftphoneInFocus = spGuid;
                        pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    // BUTTON CONFIGURATION
                    int intCrossTap = device.GetIntegerParameter(3650, -1);
                    int intCrossPress = device.GetIntegerParameter(3670, -1);
                    int intCrossDown = device.GetIntegerParameter(3673, -1);
                    int intTriangleTap;
                    int intTrianglePress;
                    int intTriangleDown;
                    // A non-zero down value means a custom button is assigned. The tap row then
                    // shows the down value's function instead of the tap parameter, and the press
                    // row is reset to "No function" and disabled when that function is a custom
                    // button. For example, down 14 shows "Custom button 2" on the tap row and
                    // disables the press row.
                    if (intCrossDown == 0)
                    {
                        isProtected = IsParameterProtected(3650);
                        crossTapSettingEnabled = !isProtected;
                        deviceSettings[crossTapGuid] = new Setting(crossTapGuid, crossTapSettingName, crossTapSettingHelp, crossTapSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(intCrossTap)));
                        isProtected = IsParameterProtected(3670);
                        crossPressSettingEnabled = !isProtected;
                        deviceSettings[crossPressGuid] = new Setting(crossPressGuid, crossPressSettingName, crossPressSettingHelp, crossPressSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(pressFunctions), CustomButtonInt2String(intCrossPress)));
                    }
                    else
                    {
                        isProtected = IsParameterProtected(3650);
                        crossTapSettingEnabled = !isProtected;
                        deviceSettings[crossTapGuid] = new Setting(crossTapGuid, crossTapSettingName, crossTapSettingHelp, crossTapSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(intCrossDown)));
                        isProtected = IsParameterProtected(3670);
                        crossPressSettingEnabled = !isProtected && ((CustomButtonInt2String(intCrossDown) != tabFunctions[8]) &&
                            (CustomButtonInt2String(intCrossDown) != tabFunctions[9]) && (CustomButtonInt2String(intCrossDown) != tabFunctions[10]));
                        deviceSettings[crossPressGuid] = new Setting(crossPressGuid, crossPressSettingName, crossPressSettingHelp, crossPressSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
                    }
                    intTriangleTap = device.GetIntegerParameter(3651, -1);
                    intTrianglePress = device.GetIntegerParameter(3671, -1);
                    intTriangleDown = device.GetIntegerParameter(3674, -1);
                    // Same rule as the cross button, using the triangle's tap, press and down
                    // parameters.
                    if (intTriangleDown == 0)
                    {
                        isProtected = IsParameterProtected(3651);
                        triangleTapSettingEnabled = !isProtected;
                        deviceSettings[triangleTapGuid] = new Setting(triangleTapGuid, triangleTapSettingName, triangleTapSettingHelp, triangleTapSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(intTriangleTap)));
                        isProtected = IsParameterProtected(3671);
                        trianglePressSettingEnabled = !isProtected;
                        deviceSettings[trianglePressGuid] = new Setting(trianglePressGuid, trianglePressSettingName, trianglePressSettingHelp, trianglePressSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(pressFunctions), CustomButtonInt2String(intTrianglePress)));
                    }
                    else
                    {
                        isProtected = IsParameterProtected(3651);
                        triangleTapSettingEnabled = !isProtected;
                        deviceSettings[triangleTapGuid] = new Setting(triangleTapGuid, triangleTapSettingName, triangleTapSettingHelp, triangleTapSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(tabFunctions), CustomButtonInt2String(intTriangleDown)));
                        isProtected = IsParameterProtected(3671);
                        trianglePressSettingEnabled = !isProtected && ((CustomButtonInt2String(intTriangleDown) != tabFunctions[8]) &&
                            (CustomButtonInt2String(intTriangleDown) != tabFunctions[9]) && (CustomButtonInt2String(intTriangleDown) != tabFunctions[10]));
                        deviceSettings[trianglePressGuid] = new Setting(trianglePressGuid, trianglePressSettingName, trianglePressSettingHelp, trianglePressSettingEnabled, isProtected, false, true,
                            new ListSettingValue(new List<string>(pressFunctions), pressFunctions[0]));
                    }

                    // VOICE_NBR, SPEED_DIAL_NBR and EMERGENCY_NBR
                    string voiceNbr = device.GetStringParameter(5082, -1);
                    isProtected = IsParameterProtected(5082);
                    voiceSettingEnabled = !isProtected;
                    deviceSettings[voiceNumberSettingGuid] = new Setting(voiceNumberSettingGuid, voiceNumberSettingName, voiceNumberSettingHelp, voiceSettingEnabled, isProtected, false, true,
                                                                  new TextSettingValue(voiceNbr, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                    string speedNbr = device.GetStringParameter(5083, -1);
                    isProtected = IsParameterProtected(5083);
                    speedSettingEnabled = !isProtected;
                    deviceSettings[speedNumberSettingGuid] = new Setting(speedNumberSettingGuid, speedNumberSettingName, speedNumberSettingHelp, speedSettingEnabled, isProtected, false, true,
                                                                  new TextSettingValue(speedNbr, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                    string emergencyNbr = device.GetStringParameter(7, -1);
                    isProtected = IsParameterProtected(7);
                    emergencySettingEnabled = !isProtected;
                    deviceSettings[emergencyNumberSettingGuid] = new Setting(emergencyNumberSettingGuid, emergencyNumberSettingName, emergencyNumberSettingHelp, emergencySettingEnabled, isProtected, false, true,
                                                                  new TextSettingValue(emergencyNbr, phoneNumberMinLength, phoneNumberMaxLength, phoneNumberRegex, phoneNumberRegexErrorMessage));
                }
                catch (System.Exception exc)
                {
                    Logger.Write(string.Format("LINK 265: UpdateSettingsFromDevice exception: {0}", exc));
                    throw;
                }

                // Reached only when every read above succeeded, because a failure rethrows out of
                // the method.
                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// True while at least one setting changed through SetSetting has not yet been written by
        /// ApplySettings.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Does nothing; every setting here is built with its invoke flag false.
        /// </summary>
        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Writes each queued setting to its device parameter in the fixed order below, whatever
        /// order the IDs were queued in. Each ID is removed only after its writes return, so when a
        /// write throws, that ID and all later ones stay queued for the next call and the exception
        /// is logged and rethrown.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("LINK 265: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            if (!HasUnsavedChanges())
            {
                return;
            }

            lock (pluginWrapper.deviceAccessLock)
            {
                if (pluginWrapper.device == null)
                {
                    return;
                }
                try
                {
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue setting = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The position of the chosen name is the raw value, so "Treble" writes 2.
                        int toneSetting = setting.Values.IndexOf(setting.Value);
                        device.SetParameter(5009, toneSetting, -1);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableLocalRingtoneGuid))
                    {
                        BoolSettingValue setting = deviceSettings[enableLocalRingtoneGuid].Value as BoolSettingValue;
                        device.SetParameter(5061, setting.Value, -1);
                        unwrittenSettingIds.Remove(enableLocalRingtoneGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteGuid))
                    {
                        BoolSettingValue setting = deviceSettings[enableMuteGuid].Value as BoolSettingValue;
                        device.SetParameter(5051, setting.Value ? 20 : 0, -1);
                        unwrittenSettingIds.Remove(enableMuteGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableButtonSoundsGuid))
                    {
                        BoolSettingValue setting = deviceSettings[enableButtonSoundsGuid].Value as BoolSettingValue;
                        device.SetParameter(5086, setting.Value ? 255 : 0, -1);
                        unwrittenSettingIds.Remove(enableButtonSoundsGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneGuid))
                    {
                        ListSettingValue intSafeToneSettings = deviceSettings[safeToneGuid].Value as ListSettingValue;
                        int intSafeToneProtection = 0;
                        // Values are compared by their text: position 1 writes 3 and position 2
                        // writes 5, and anything else, including the first entry, writes 0.
                        if (intSafeToneSettings.Value == intSafeToneSettings.Values[1])
                        {
                            intSafeToneProtection = 3;
                        }
                        else if (intSafeToneSettings.Value == intSafeToneSettings.Values[2])
                        {
                            intSafeToneProtection = 5;
                        }
                        device.SetParameter(5004, intSafeToneProtection, -1);
                        unwrittenSettingIds.Remove(safeToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneLevel3LimitsGuid))
                    {
                        ListSettingValue intSafeToneSettings = deviceSettings[safeToneLevel3LimitsGuid].Value as ListSettingValue;
                        int safeToneSetting = intSafeToneSettings.Values.IndexOf(intSafeToneSettings.Value);
                        // Position back to dB: position 4 writes 79 + 4 * 3 = 91.
                        device.SetParameter(5080, 79 + safeToneSetting * 3, -1);
                        unwrittenSettingIds.Remove(safeToneLevel3LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneLevel5LimitsGuid))
                    {
                        ListSettingValue intSafeToneSettings = deviceSettings[safeToneLevel5LimitsGuid].Value as ListSettingValue;
                        int safeToneSetting = intSafeToneSettings.Values.IndexOf(intSafeToneSettings.Value);
                        // Same formula, so position 2 writes 85.
                        device.SetParameter(4016, 79 + safeToneSetting * 3, -1);
                        unwrittenSettingIds.Remove(safeToneLevel5LimitsGuid);
                    }

                    // TARGET_SOFTPHONE_GUID / PREFERRED_SOFTPHONE
                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                        // Matched by name, where the first match wins; a name not in the list
                        // falls back to the standard softphone.
                        var selectedInfo = availableSoftphoneInfos
                            .Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        Guid spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                        // Both the numeric preferred-softphone value and the GUID string are
                        // written; then SoftphoneInFocus is updated and announced so that
                        // listeners follow the new choice.
                        device.SetParameter(5057, ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid), -1);
                        device.SetParameter(10005, spGuid.ToString(), -1);
                        pluginWrapper.SoftphoneInFocus = spGuid;
                        pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }

                    int intTap;
                    int intDown;
                    // BUTTON CONFIGURATION
                    if (unwrittenSettingIds.Contains(crossTapGuid))
                    {
                        ListSettingValue setting = deviceSettings[crossTapGuid].Value as ListSettingValue;
                        // For tap rows the tap and down codes are written together. Choosing a
                        // normal function writes down 0 and so clears a custom button, while
                        // choosing a custom button writes tap 0; for example, "Custom button 1"
                        // writes tap 0 and down 13.
                        String2CustomButton(setting.Value, out intTap, out intDown);
                        device.SetParameter(3650, intTap, -1);
                        device.SetParameter(3673, intDown, -1);
                        unwrittenSettingIds.Remove(crossTapGuid);
                    }
                    if (unwrittenSettingIds.Contains(crossPressGuid))
                    {
                        ListSettingValue setting = deviceSettings[crossPressGuid].Value as ListSettingValue;
                        // Press rows write only the tap code and ignore the down code. A tap
                        // change queues this row through SetSetting, so it is written after the
                        // tap and down values above.
                        String2CustomButton(setting.Value, out intTap, out intDown);
                        device.SetParameter(3670, intTap, -1);
                        unwrittenSettingIds.Remove(crossPressGuid);
                    }
                    if (unwrittenSettingIds.Contains(triangleTapGuid))
                    {
                        ListSettingValue setting = deviceSettings[triangleTapGuid].Value as ListSettingValue;
                        String2CustomButton(setting.Value, out intTap, out intDown);
                        device.SetParameter(3651, intTap, -1);
                        device.SetParameter(3674, intDown, -1);
                        unwrittenSettingIds.Remove(triangleTapGuid);
                    }
                    if (unwrittenSettingIds.Contains(trianglePressGuid))
                    {
                        ListSettingValue setting = deviceSettings[trianglePressGuid].Value as ListSettingValue;
                        String2CustomButton(setting.Value, out intTap, out intDown);
                        device.SetParameter(3671, intTap, -1);
                        unwrittenSettingIds.Remove(trianglePressGuid);
                    }
                    // VOICE_NBR, SPEED_DIAL_NBR and EMERGENCY_NBR
                    if (unwrittenSettingIds.Contains(voiceNumberSettingGuid))
                    {
                        TextSettingValue setting = deviceSettings[voiceNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter(5082, setting.Value, -1);
                        unwrittenSettingIds.Remove(voiceNumberSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(speedNumberSettingGuid))
                    {
                        TextSettingValue setting = deviceSettings[speedNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter(5083, setting.Value, -1);
                        unwrittenSettingIds.Remove(speedNumberSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(emergencyNumberSettingGuid))
                    {
                        TextSettingValue setting = deviceSettings[emergencyNumberSettingGuid].Value as TextSettingValue;
                        device.SetParameter(7, setting.Value, -1);
                        unwrittenSettingIds.Remove(emergencyNumberSettingGuid);
                    }
                }
                catch (System.Exception exc)
                {
                    Logger.Write(string.Format("LINK 265: ApplySettings exception: {0}", exc));
                    throw;
                }

            }
        }

        /// <summary>
        /// Stores a new value in the map and queues its ID once; nothing is sent to the device
        /// until ApplySettings. Unknown IDs are logged and ignored. The replacement Setting keeps
        /// the old name, help, enabled and protection flags, so only the value changes. Changes to
        /// the protection choice and to the tap rows also rebuild the rows that depend on them.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("LINK 265: Change setting {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("LINK 265: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }
            Setting oldSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled,
                                             oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);

            // Changing the protection choice enables the matching limit row and disables the other
            // one, and each row keeps its previously chosen limit. The limit rows are not queued
            // here, so their values are written only if they were changed themselves.
            if (id == safeToneGuid)
            {
                ListSettingValue setting = newValue as ListSettingValue;
                bool isProtected = IsParameterProtected(5080);
                safeToneSettingLevel3LimitsEnabled = setting.Value == setting.Values[1] && !isProtected;
                ListSettingValue oldSetting1 = deviceSettings[safeToneLevel3LimitsGuid].Value as ListSettingValue;
                deviceSettings[safeToneLevel3LimitsGuid] = new Setting(safeToneLevel3LimitsGuid, safeToneLevel3LimitsSettingName, safeToneLevel3LimitsSettingHelp, safeToneSettingLevel3LimitsEnabled, isProtected, false, oldSetting.IncludeInConfigurationFile,
                                                            new ListSettingValue(new List<string>(safeToneLevel3LimitsSettingsValue), oldSetting1.Value));
                isProtected = IsParameterProtected(4016);
                safeToneSettingLevel5LimitsEnabled = setting.Value == setting.Values[2] && !isProtected;
                ListSettingValue oldSetting2 = deviceSettings[safeToneLevel5LimitsGuid].Value as ListSettingValue;
                deviceSettings[safeToneLevel5LimitsGuid] = new Setting(safeToneLevel5LimitsGuid, safeToneLevel5LimitsSettingName, safeToneLevel5LimitsSettingHelp, safeToneSettingLevel5LimitsEnabled, isProtected, false, oldSetting.IncludeInConfigurationFile,
                                                            new ListSettingValue(new List<string>(safeToneLevel5LimitsSettingsValue), oldSetting2.Value));
            }

            // Choosing a custom button for tap disables the press row and resets it to "No
            // function". Any other choice re-enables it, unless protected, and keeps its previous
            // value. An unprotected press row is queued as well, so its value reaches the device
            // together with the tap change.
            if (id == crossTapGuid)
            {
                string value = (newValue as ListSettingValue).Value;
                bool isPressProtected = IsParameterProtected(3670);
                // Custom buttons are recognised by their position in tabFunctions, so the entries
                // at positions 8 to 10 make the press row unavailable.
                bool isPressAvailable = (value != tabFunctions[8]) && (value != tabFunctions[9]) && (value != tabFunctions[10]);
                crossPressSettingEnabled = !isPressProtected && isPressAvailable;
                ListSettingValue oldPressSetting = deviceSettings[crossPressGuid].Value as ListSettingValue;
                deviceSettings[crossPressGuid] = new Setting(crossPressGuid, crossPressSettingName, crossPressSettingHelp, crossPressSettingEnabled,
                                               isPressProtected, false, oldSetting.IncludeInConfigurationFile,
                                                 new ListSettingValue(new List<string>(pressFunctions), isPressAvailable ? oldPressSetting.Value : pressFunctions[0]));
                // As the 'Cross button press action' follows this configuration, it should also be marked for update to device.
                if (!isPressProtected && !unwrittenSettingIds.Contains(crossPressGuid))
                {
                    unwrittenSettingIds.Add(crossPressGuid);
                }
            }
            // Same rule for the triangle button and its press row.
            if (id == triangleTapGuid)
            {
                string value = (newValue as ListSettingValue).Value;
                bool isPressProtected = IsParameterProtected(3671);
                bool isPressAvailable = (value != tabFunctions[8]) && (value != tabFunctions[9]) && (value != tabFunctions[10]);
                trianglePressSettingEnabled = !isPressProtected && isPressAvailable;
                ListSettingValue oldPressSetting = deviceSettings[trianglePressGuid].Value as ListSettingValue;
                deviceSettings[trianglePressGuid] = new Setting(trianglePressGuid, trianglePressSettingName, trianglePressSettingHelp, trianglePressSettingEnabled,
                                               isPressProtected, false, oldSetting.IncludeInConfigurationFile,
                                                 new ListSettingValue(new List<string>(pressFunctions), isPressAvailable ? oldPressSetting.Value : pressFunctions[0]));
                // As the 'Triangle button press action' follows this configuration, it should also be marked for update to device.
                if (!isPressProtected && !unwrittenSettingIds.Contains(trianglePressGuid))
                {
                    unwrittenSettingIds.Add(trianglePressGuid);
                }
            }

            // Rebuilds the groups so SettingsGroups returns the replaced Setting objects,
            // including any dependent rows changed above.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Parameter numbers that callers mark as protected. IsParameterProtected reads them during
        /// UpdateSettingsFromDevice and SetSetting, so a change shows up only at the next such
        /// call.
        /// </summary>
        public override List<int> ProtectedParameterIds { get; set; }

        public override bool SupportsResetSettingsToDefaultValues
        {
            // Depends on the password flag from the last UpdateSettingsFromDevice; before the
            // first update the flag is false, so reset is offered.
            get { return !isPasswordProtected; }
        }

        /// <summary>
        /// Starts a restore on the device, clears the stored softphone GUID, waits until the device
        /// reports that the restore is done, and then rereads all settings. The nested lock in
        /// UpdateSettingsFromDevice is taken on the same thread, which a C# lock allows.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("LINK 265: Resetting settings to default values");
            lock (pluginWrapper.deviceAccessLock)
            {
                if (pluginWrapper.device == null)
                {
                    return;
                }
                try
                {
                    // Writing 1 to parameter 5048 starts the restore; the loop below waits for as
                    // long as the same parameter reads 0.
                    device.SetParameter(5048, 1, -1);

                    // Clear the WindowsAudioRegister
                    device.SetParameter(10005, "00000000-0000-0000-0000-000000000000", -1);

                    // Wait for the restore to complete, to ensure no Read/Writes occour
                    try
                    {
                        // Polls every 500 ms with no upper bound; only a non-zero read or an
                        // exception ends the wait.
                        do
                        {
                            // Sleep with a 500 msec interval
                            System.Threading.Thread.Sleep(500);
                        }
                        while (device.GetIntegerParameter(5048, -1) == 0);
                    }
                    catch (System.Exception)
                    {
                        // Assume a disconnection has occurred because the device restarted
                        // so ignore the exception
                    }
                    // Raised before the reread below, once the restore has finished or the
                    // connection has dropped.
                    pluginWrapper.NotifyPropertyChanged("Settings");
                }
                catch (System.Exception exc)
                {
                    Logger.Write("LINK 265: ResetSettingsToDefaultValues exception: " + exc.Message);
                    throw;
                }
                // Outside the try, so a failure while rereading comes from
                // UpdateSettingsFromDevice with that method's own log message.
                UpdateSettingsFromDevice();
            }
        }

        /// <summary>
        /// Replaces the softphone choices with the standard softphone followed by the given list,
        /// then makes sure the device's stored softphone GUID is one of them, choosing and writing
        /// a replacement if it is not. It then rebuilds the preferred softphone row and corrects
        /// the numeric preferred-softphone parameter when it disagrees with the GUID. Device errors
        /// inside the try are logged and not rethrown. With no device the setter returns before
        /// touching the list, so the old choices stay.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (pluginWrapper.deviceAccessLock)
                {
                    if (pluginWrapper.device == null)
                    {
                        return;
                    }

                    List<SoftphoneInfo> listOfSoftphones = value;
                    // Save the updated list
                    availableSoftphoneInfos.Clear();
                    // The standard entry always sits at position 0; other code uses
                    // availableSoftphoneInfos[0] as the fallback name.
                    availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                    foreach (SoftphoneInfo info in listOfSoftphones)
                    {
                        availableSoftphoneInfos.Add(info);
                    }

                    try
                    {
                        // Get the current Softphone (for use in updating the Settings)
                        string spGuidString = device.GetStringParameter(10005, -1);
                        // Read up front so the comparison at the end can tell whether parameter
                        // 5057 needs rewriting.
                        int currentPreferredSoftphone = device.GetIntegerParameter(5057, -1);
                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(spGuidString);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("LINK 265: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }

                        // The standard softphone counts as available, so a device already set to
                        // it is left alone. An unreadable GUID becomes Guid.Empty, which matches
                        // only if some entry has that Id.
                        bool isCurrentSoftphoneAvailable = availableSoftphoneInfos
                            .Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).Any();

                        if (!isCurrentSoftphoneAvailable)
                        {
                            // Try to locate a new softphone and notify software
                            SoftphoneInfo lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                            // Replacement order: when the device reports IsLyncCompliant, the
                            // IsLyncSoftphone entry, else the standard softphone. Otherwise, the
                            // first IsSdkSoftphone entry; then the IsLyncSoftphone entry if the
                            // supplied list held exactly one softphone; then the first supplied
                            // entry not flagged IsLyncSoftphone; then the IsLyncSoftphone entry,
                            // then standard. An empty supplied list goes straight to the standard
                            // softphone.
                            if (device.IsLyncCompliant)
                            {
                                // Device is Gold device
                                if (lyncSoftphoneInfo != null)
                                {
                                    // Use the Lync client
                                    spGuid = lyncSoftphoneInfo.Id;

                                }
                                else
                                {
                                    // Lync not running. Use the standard softphone
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            else
                            {
                                // Locate any supporting softphone (the first in the array - but not Lync)
                                SoftphoneInfo sdkSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                                if (sdkSoftphoneInfo != null)
                                {
                                    spGuid = sdkSoftphoneInfo.Id;
                                }
                                else if ((lyncSoftphoneInfo != null) && (listOfSoftphones.Count == 1))
                                {
                                    // We are dealing with a SDK device (BIZ 2400) which is capable of running the Lync softphone. However a Lync client does not seem to be running
                                    spGuid = lyncSoftphoneInfo.Id;
                                }
                                else if (listOfSoftphones.Count > 0)
                                {
                                    // No softphone matches the preferred : Look for any softphone
                                    spGuid = Guid.Empty;
                                    // Walks the supplied list rather than availableSoftphoneInfos,
                                    // so the standard entry is never picked by this loop.
                                    foreach (SoftphoneInfo softphoneInfo in listOfSoftphones)
                                    {
                                        if (!softphoneInfo.IsLyncSoftphone)
                                        {
                                            spGuid = softphoneInfo.Id;
                                            break;
                                        }
                                    }

                                    // Didn't locate a softphone in the list of valid softphones
                                    if (spGuid.Equals(Guid.Empty))
                                    {
                                        if (lyncSoftphoneInfo != null)
                                        {
                                            // Connect to Lync
                                            spGuid = lyncSoftphoneInfo.Id;
                                        }
                                        else
                                        {
                                            // Connect to the standard softphone
                                            spGuid = standardSoftphoneGuid;
                                        }
                                    }
                                }
                                else
                                {
                                    // PC has no softphones installed
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            // Written only when the stored GUID was not available; a GUID that
                            // matches an entry leaves the device untouched here.
                            device.SetParameter(10005, spGuid.ToString(), -1);
                        }

                        List<string> preferredSoftphoneNames = availableSoftphoneInfos
                            .Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        SoftphoneInfo spSettingsValueInfo = availableSoftphoneInfos
                            .Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        string spSettingValue = spSettingsValueInfo != null ? spSettingsValueInfo.Name : availableSoftphoneInfos[0].Name;

                        // Uses the current preferredSoftphoneSettingEnabled, which stays false
                        // until UpdateSettingsFromDevice has run once.
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true,
                                                                    new ListSettingValue(preferredSoftphoneNames, spSettingValue));

                        UpdateSettingsGroups();

                        // Make sure the PREFERRED_SOFTPHONE value matches the guid
                        int correctPreferredSoftphone = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                        // Compares against the value read at the start. For example, a GUID that
                        // is neither standard nor the IsLyncSoftphone entry needs 7, so a stored
                        // 255 is rewritten; a failed write is only logged.
                        if (correctPreferredSoftphone != currentPreferredSoftphone)
                        {
                            Logger.Write(string.Format("LINK 265: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", currentPreferredSoftphone, correctPreferredSoftphone));
                            try
                            {
                                device.SetParameter(5057, correctPreferredSoftphone, -1);
                            }
                            catch (System.Exception exc)
                            {
                                Logger.Write("LINK 265: Exception setting PREFERRED_SOFTPHONE: " + exc);
                            }
                        }
                    }
                    catch (System.Exception exc)
                    {
                        Logger.Write("LINK 265: Exception during initialization of preferred softphone: " + exc);
                    }
                }
            }
        }

        #endregion

        #region Private helpers

        /// <summary>
        /// Turns a device button code into its display name. The codes don't follow list order: 5
        /// gives "Hold/resume call" at position 3, and 9 gives "Reject incoming call" at position
        /// 4. Unknown codes give "No function".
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
                case SoftbuttonFunctions.SB_FLASH:
                    return tabFunctions[3];
                case SoftbuttonFunctions.SB_REJECT:
                    return tabFunctions[4];
                case SoftbuttonFunctions.SB_REDIAL:
                    return tabFunctions[5];
                case SoftbuttonFunctions.SB_VOICE_MAIL:
                    return tabFunctions[6];

                case SoftbuttonFunctions.SB_SPEED_DIAL:
                    return tabFunctions[7];
                case SoftbuttonFunctions.SB_BUTTON_1:
                    return tabFunctions[8];
                case SoftbuttonFunctions.SB_BUTTON_2:
                    return tabFunctions[9];
                case SoftbuttonFunctions.SB_BUTTON_3:
                    return tabFunctions[10];
                default:
                    return pressFunctions[0];
            }
        }

        /// <summary>
        /// Inverse of CustomButtonInt2String, split into two codes. Normal functions set tabPress
        /// and leave down 0; custom buttons 1 to 3 set down to 13, 14 or 15 and leave tabPress 0.
        /// </summary>
        private void String2CustomButton(string text, out int tabPress, out int down)
        {
            if (text == tabFunctions[0])
            {
                tabPress = 0;
                down = 0;
                return;
            }
            if (text == tabFunctions[1])
            {
                tabPress = 1;
                down = 0;
                return;
            }
            if (text == tabFunctions[2])
            {
                tabPress = 2;
                down = 0;
                return;
            }

            if (text == tabFunctions[3])
            {
                tabPress = 5;
                down = 0;
                return;
            }
            if (text == tabFunctions[4])
            {
                tabPress = 9;
                down = 0;
                return;
            }
            if (text == tabFunctions[5])
            {
                tabPress = 6;
                down = 0;
                return;
            }
            if (text == tabFunctions[6])
            {
                tabPress = 7;
                down = 0;
                return;
            }
            if (text == tabFunctions[7])
            {
                tabPress = 12;
                down = 0;
                return;
            }
            if (text == tabFunctions[8])
            {
                tabPress = 0;
                down = 13;
                return;
            }
            if (text == tabFunctions[9])
            {
                tabPress = 0;
                down = 14;
                return;
            }
            if (text == tabFunctions[10])
            {
                tabPress = 0;
                down = 15;
                return;
            }
            // Text that matches no entry, including null, yields 0 for both codes, the same as "No
            // function".
            tabPress = down = 0;
        }

        /// <summary>
        /// Rebuilds all four group objects from the current map. Setting objects are replaced
        /// rather than changed, so this must run after every change for SettingsGroups to show it.
        /// It indexes the map directly, so every listed key must exist. The order inside each list
        /// is the display order, which differs from the order in which the map was filled.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            List<Setting> generalSettings = new List<Setting>
            {
                deviceSettings[toneSettingGuid],
                deviceSettings[safeToneGuid],
                deviceSettings[safeToneLevel3LimitsGuid],
                deviceSettings[safeToneLevel5LimitsGuid],
                deviceSettings[enableMuteGuid],
                deviceSettings[enableLocalRingtoneGuid],
                deviceSettings[enableButtonSoundsGuid]
            };
            List<Setting> softphoneSettings = new List<Setting>
            {
                deviceSettings[preferredSoftphoneGuid]
            };

            List<Setting> buttonConfigurationSettings = new List<Setting>
            {
                deviceSettings[crossTapGuid],
                deviceSettings[crossPressGuid],
                deviceSettings[triangleTapGuid],
                deviceSettings[trianglePressGuid],
                deviceSettings[voiceNumberSettingGuid],
                deviceSettings[speedNumberSettingGuid],
                deviceSettings[emergencyNumberSettingGuid]
            };

            // Only the audio group passes true as the fourth argument.
            generalGroup = new SettingsGroup(generalGroupGuid, generalGroupName, null, true, generalSettings);
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, softphoneSettings);
            buttonConfigurationGroup = new SettingsGroup(buttonConfigurationGroupGuid, buttonConfigurationGroupName, buttonConfigurationGrouphelp, false, buttonConfigurationSettings);
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>
            {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid],
                deviceSettings[skuNoGuid]
            });
        }

        /// <summary>
        /// Maps a softphone GUID to the numeric value written to parameter 5057: 255 for the
        /// standard softphone, 0 for the IsLyncSoftphone entry, and 7 for anything else, including
        /// GUIDs not in the list.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            // Looks up the IsLyncSoftphone entry in the current list, so the same GUID can map to
            // 0 or 7 depending on what the AvailableSoftphones setter last supplied.
            SoftphoneInfo lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            int id;
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                // Standard softphone
                id = 255;
            }
            else if (lyncSoftphoneInfo != null && spGuid.Equals(lyncSoftphoneInfo.Id))
            {
                // Microsoft Lync
                id = 0;
            }
            else
            {
                // SDK
                id = 7;
            }
            return id;
        }

        /// <summary>
        /// Treats the device as password protected when parameter 5016 holds any non-zero byte. The
        /// flag is reset first, and any exception while reading leaves it false.
        /// </summary>
        private void CheckForPassword()
        {
            // Check if any bytes are non-zero
            isPasswordProtected = false;
            try
            {
                foreach (byte b in device.GetByteArrayParameter(5016, -1))
                {
                    if (b != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// A parameter is protected when it is listed in ProtectedParameterIds, or when the device
        /// is password protected, in which case every parameter counts as protected.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return ProtectedParameterIds.Contains(parameterId) || isPasswordProtected;
        }

        #endregion
    }
}
