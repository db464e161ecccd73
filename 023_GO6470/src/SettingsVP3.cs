/*
 * Exposes the configuration of a headset base to a host as groups of editable settings, keeping an
 * in-memory copy keyed by Guid, a list of edited but unwritten ids, and cached Enabled and
 * CanInvoke flags. The constructor reads fixed device data and builds every entry with placeholder
 * values. UpdateSettingsFromDevice replaces those entries with values read from the device.
 * SetSetting records edits in memory, Invoke writes a pending volume and sends a device command,
 * and ApplySettings writes pending edits back, entering the device's configuration update mode for
 * the edits that need it. Every change stores a new Setting object, so UpdateSettingsGroups must
 * run afterwards for SettingsGroups to show it, and the AvailableSoftphones setter rebuilds the
 * preferred-softphone choices and may rewrite the device's target softphone.
 */
namespace GO6470
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using DeviceApi;

    /// <summary>
    /// Settings
    /// </summary>
    class SettingsVP3 : SettingsBase
    {
        /// <summary>
        /// Marks the automatic hook lifter type. The constructor drops this value from the
        /// selectable list. When EHOOK_TYPE holds it, UpdateSettingsFromDevice shows the value of
        /// EHOOK_DETECTED_TYPE instead and disables the setting.
        /// </summary>
        private const int GNP_EHOOK_TYPE_AUTO = 8;

        /// <summary>
        /// Display names of the two built-in preferred-softphone entries. ApplySettings maps the
        /// selected list text back to a softphone by name and takes the first match, so a host
        /// softphone with one of these names is resolved by its position in
        /// availableSoftphoneInfos.
        /// </summary>
        private const string standardSoftphoneName = @"Standard softphone";
        private const string noneSoftphoneName = @"None (Audio only)";

        // Product information
        private const string productInfoGroupName = "Product Information";
        /// <summary>
        /// The product information entries are built once in the constructor as read-only static
        /// text. UpdateSettingsFromDevice does not refresh them.
        /// </summary>
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        // Headset
        private const string headsetGroupName = "Headset";
        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private const string voiceAnnouncementsSettingName = "Voice announcements";
        private const string voiceAnnouncementsSettingHelp = "Select which type of sound prompt you will hear when changing target phone (e.g. when you change from talking on your desk phone to talking on your softphone). 'English voice' will announce which phone has been selected. 'Tone signal' will play a melody (high-pitched melody for desk phone, and low-pitched melody for softphone).";
        private const string intelliToneSettingName = "Audio protection (IntelliTone)";
        private const string intelliToneSettingHelp = "Select a hearing protection level that matches the number of hours you spend using the headset each day. Brandex headsets provide these levels of hearing protection through a system called IntelliTone. All IntelliTone levels additionally provide PeakStop protection, which automatically suppresses sudden loud sounds, protecting your ears from acoustic shock.";
        private const string enableMuteReminderSettingName = "Mute reminder tone";
        private const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private const string enableTouchVolumeControlSettingName = "Headset volume touch control";
        private const string enableTouchVolumeControlSettingHelp = "Enable or disable volume touch control on the headset.";
        private const string enableTouchMuteControlSettingName = "Headset mute touch control";
        private const string enableTouchMuteControlSettingHelp = "Enable or disable mute touch control on the headset.";
        private const string disconnectHeadsetControlSettingName = "Disconnect headset";
        private const string disconnectHeadsetControlSettingHelp = "Disconnect the headset from the base.";

        // Base
        private const string baseGroupName = "Base";
        private const string clickToneLevelSettingName = "Touch screen click tone volume";
        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the touch screen.";
        private const string backlightLevelSettingName = "Touch screen backlight level";
        private const string backlightLevelSettingHelp = "Select the brightness level for the touch screen.";
        private const string dimDelaySettingName = "Touch screen dimmer delay";
        private const string dimDelaySettingHelp = "Select the dimming (in seconds) delay for the touch screen (after a period of inactivity). The touch screen will brighten when touched or when there is an incoming call.";
        private const string langPackName = "Touch screen language pack";
        private const string langPackHelp = "Language pack. NOTE: The language pack can only be changed by a firmware update.";
        private const string languageSettingName = "Touch screen language";
        private const string languageSettingHelp = "Select whcih language is displayed on the touch screen.";
        private const string wirelessRangeSettingName = "Wireless range";
        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        private const string powerSaveModeSettingName = "Power save mode";
        private const string powerSaveModeSettingHelp = "Enable or disable power save mode. When enabled, the headset saves power at the expense of slightly reduced Bluetooth range.";

        // Softphone
        private const string softphoneGroupName = "Softphone (PC)";
        private const string enableSoftphoneSettingName = "Connect to softphone (PC)";
        private const string enableSoftphoneSettingHelp = "Enable or disable softphone support. When disabled the device cannot play audio from the PC.";
        /// <summary>
        /// Three settings share the display name "Base ringtone volume", one each for softphone,
        /// desk phone and mobile phone. They differ only by group and Guid, and every lookup in
        /// this class goes by Guid.
        /// </summary>
        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";
        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";
        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the green handset button on the touch screen or tapping the Multi-function button on the headset. This setting applies only when the phone target is set to softphone on the touch screen.";
        private const string enableWidebandAudioSettingName = "PC wideband audio";
        private const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private const string pcAudioControlControlSettingName = "PC audio";
        private const string pcAudioControlControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";
        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";

        // Deskphone
        private const string deskphoneGroupName = "Desk Phone";
        private const string connectToDeskPhoneSettingName = "Connect to desk phone";
        private const string connectToDeskPhoneSettingHelp = "Enable or disable connections to a desk phone.";
        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";
        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the touch screen. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";
        private const string hookLifterSettingName = "Hook lifter type";
        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";
        private const string micLevelSettingName = "Microphone level";
        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        private const string clearDialToneSwitchSettingName = "Clear dial-tone switch";
        private const string clearDialToneSwitchSettingHelp = "Select a desk phone audio connection standard. The default setting is 'A'.";

        // Mobile phone
        private const string mobilephoneGroupName = "Mobile Phone";
        private const string mobileRingtoneVolumeSettingName = "Base ringtone volume";
        private const string mobileRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a mobile phone.";
        private const string pairedMobilePhoneSettingName = "Connected mobile phone";
        private const string pairedMobilePhoneSettingHelp = "Shows the name of the connected mobile phone, if available.";

        /// <summary>
        /// Handle used for every parameter read, write and command in this class. It is the device
        /// passed to the constructor; pluginDevice.device is only tested for null before a refresh
        /// or an apply.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Owner object. It provides deviceAccessLock and receives SoftphoneInFocus,
        /// ShowCommunicationLinkControl and property-change notifications from this class.
        /// </summary>
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Current Setting per Guid. Entries are not edited in place: each refresh or edit stores a
        /// new Setting, so the groups built by UpdateSettingsGroups hold the old objects until that
        /// method runs again. The constructor fills every key that UpdateSettingsGroups and
        /// SetSetting later index.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Holds each id at most once, because SetSetting checks before adding. ApplySettings and
        /// Invoke remove ids as they write them, UpdateSettingsFromDevice clears the list, and
        /// HasUnsavedChanges reports whether it is non-empty.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds; // Changed setting ids since last time device was updated or setting was changed

        // Stores the parameter id for those setting values that have constraints based on the availability of PwdProtected
        private readonly int[] passwordProtectedIds = new int[] { 5004, 5035, 5017, 5006, 4006, 5018, 5020, 5019, 5021, 5049 };

        /// <summary>
        /// Parameter ids the host marked as protected through the ProtectedParameterIds setter. Ids
        /// are only added, never removed, and IsParameterProtected consults this list.
        /// </summary>
        private List<int> protectedParameterIds;
        /// <summary>
        /// Identities of the built-in standard and none entries.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps these two GUIDs directly rather than
        /// through a SoftphoneInfo lookup.
        /// </summary>
        private Guid standardSoftphoneGuid = new Guid(@"2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        private Guid noneSoftphoneGuid = new Guid(@"0DF82E80-5035-49C8-93C1-6FC74661CAEE");
        /// <summary>
        /// Choices for the preferred softphone setting. Both the constructor and the
        /// AvailableSoftphones setter put the standard entry first and the none entry last, so
        /// index 0 is the standard entry, which is used as the shown name whenever the device's
        /// target GUID matches nothing.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        /// <summary>
        /// Device-supported preferred softphone codes read in the constructor. It stays empty if
        /// the constructor's reads fail before reaching PREFERRED_SOFTPHONES_SUP, and then every
        /// converted code is replaced with the GS SDK code.
        /// </summary>
        private readonly List<int> supportedSoftphoneIds;
        /// <summary>
        /// Second byte of PROD_INFO_B0_B1. A value above zero makes the base group show wireless
        /// range and lets UpdateSettingsFromDevice read TX_POWER; zero, which is also the value
        /// left when the constructor's reads throw first, shows power save mode instead.
        /// </summary>
        private readonly int servicePackLevel;
        /// <summary>
        /// Last known on or off state of DH_UNDOCK. ApplySettings compares the edited value with
        /// it, writes DH_UNDOCK only when they differ, and then stores the written state here.
        /// </summary>
        private bool deskphoneOpenLinkOnUndockInitialState;
        /// <summary>
        /// True when the last refresh read WIZARD_MODE as anything other than 2. While it is true,
        /// every ApplySettings call that has pending changes enters configuration mode and writes
        /// WIZARD_MODE = 2; only UpdateSettingsFromDevice changes the flag.
        /// </summary>
        private bool isSetupWizardShownOnTouchScreen;
        /// <summary>
        /// Set by CheckForPassword during each refresh. When true, the ids in passwordProtectedIds
        /// count as protected and SupportsResetSettingsToDefaultValues returns false.
        /// </summary>
        private bool isPasswordProtected;

        // Product information
        private SettingsGroup productInfoGroup;
        private readonly Guid productInfoGroupGuid = new Guid(@"C5FC97F2-C913-4269-93B1-F05BAD954CB1");
        private readonly Guid audioNameGuid = new Guid(@"D5730DB9-DBFB-4F59-A757-DB571533C1AA");
        private readonly Guid fwVersionGuid = new Guid(@"50C7E6FD-2A18-4681-91BB-9F723E552D59");
        private readonly Guid lyncCompliantGuid = new Guid(@"C7C11E86-6475-48CA-838F-EDBAEE6AEEE2");
        private readonly Guid skuNoGuid = new Guid(@"A18AC1E8-61CB-4DBE-A32E-CC6D0701F8D1");

        // Headset
        private SettingsGroup headsetGroup;
        private readonly Guid headsetGroupGuid = new Guid(@"9428C469-E674-4C92-BD8F-3F2C69FEE3FF");
        private readonly Guid toneSettingGuid = new Guid(@"6A5BA69D-31E0-4F4D-87FC-629B9E521ABA");
        /// <summary>
        /// The index in this array equals the HD_TONE value read and written by this class, so
        /// "Normal" is 0 and "Treble" is 2.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };
        /// <summary>
        /// The fields ending in Enabled cache each setting's Enabled flag. They are false until the
        /// first UpdateSettingsFromDevice, so every entry built from them in the constructor starts
        /// disabled; SetSetting recomputes some of them when a parent switch is edited.
        /// </summary>
        private bool toneSettingEnabled;
        private readonly Guid voiceAnnouncementsGuid = new Guid(@"DB44F9F1-B021-4571-A8F0-5F8636AFC787");
        /// <summary>
        /// Index 0 corresponds to VOICE_ANNOUNCEMENTS = true and index 1 to false, both on read and
        /// on write.
        /// </summary>
        private readonly string[] voiceAnnouncementsSettingValueNames = new string[] { "English voice", "Tone signal" };
        private bool voiceAnnouncementsSettingEnabled;
        private readonly Guid intelliToneGuid = new Guid(@"F7BCF2C2-0F94-4280-B31E-A7EF5D625DFE");
        /// <summary>
        /// The index equals the INTELITONE_PROTECT value, 0 to 4.
        /// </summary>
        private readonly string[] intelliToneSettingValueNames = new string[] { "Basic protection against sound spikes", "Level 1: Less than 4 hours talk time a day", "Level 2: 4 to 8 hours talk time a day", "Level 3: More than 8 hours talk time a day", "Level 4: Australian TT4 standard" };
        private bool intelliToneSettingEnabled;
        private readonly Guid enableMuteReminderGuid = new Guid(@"A2649AB0-8498-4852-8751-C34336A041D1");
        private bool enableMuteReminderSettingEnabled;
        private readonly Guid enableTouchVolumeGuid = new Guid(@"0BC83DC4-63F4-461B-8D16-F9BEAC7F081E");
        private bool enableTouchVolumeControlSettingEnabled;
        private readonly Guid enableTouchMuteControlGuid = new Guid(@"4199015D-A4B2-4B66-9219-11F669CC3054");
        private bool enableTouchMuteControlSettingEnabled;
        /// <summary>
        /// Button-type entry. It holds no device value and acts only through Invoke, which sends
        /// BT_BREAK.
        /// </summary>
        private readonly Guid disconnectHeadsetControlGuid = new Guid(@"420B20E5-B243-4BA0-94FC-F9684B17A54F");

        // Base
        private SettingsGroup baseGroup;
        private readonly Guid baseGroupGuid = new Guid(@"04507D17-4A59-470D-8B21-F5D1D2FC8E81");
        private readonly Guid clickToneLevelGuid = new Guid(@"9F2A5CD2-B335-4E93-8210-6BE8A0A21793");
        /// <summary>
        /// The index equals TAP_VOLUME, so "Off" is 0. SetSetting and the refresh both treat "Off"
        /// as not invocable.
        /// </summary>
        private readonly string[] clickToneLevelSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };
        private bool clickToneLevelSettingEnabled;
        /// <summary>
        /// Feeds the Setting's CanInvoke flag. It is true for every click tone level except "Off"
        /// and is recomputed on each refresh and each edit of this setting.
        /// </summary>
        private bool clickToneLevelSettingCanInvoke;
        private readonly Guid backlightLevelGuid = new Guid(@"A4F18345-60F8-4B63-9BC7-137D01C013EA");
        /// <summary>
        /// The index is TSC_LIGHT minus one: the device value 1 maps to "1 (Darkest)" and 10 to "10
        /// (Brightest)".
        /// </summary>
        private readonly string[] backlightLevelSettingValueNames = new string[] { "1 (Darkest)", "2", "3", "4", "5", "6", "7", "8", "9", "10 (Brightest)" };
        private bool backlightLevelSettingEnabled;
        private readonly Guid dimDelayGuid = new Guid(@"7B30E3BC-FC6E-4CB5-BFED-0F552607B27F");
        /// <summary>
        /// Parallel to dimDelaySettingValues: the name at an index is shown, and the number at the
        /// same index is the TSC_DIM_DELAY value in seconds that ApplySettings writes.
        /// </summary>
        private readonly string[] dimDelaySettingValueNames = new string[] { "Never dim", "10", "30", "60", "90", "120" };
        /// <summary>
        /// The refresh picks the entry nearest to the device value, so device values between these
        /// points are rounded to one of them.
        /// </summary>
        private readonly int[] dimDelaySettingValues = new int[] { 0, 10, 30, 60, 90, 120 };
        private bool dimDelaySettingEnabled;
        private readonly Guid langPackGuid = new Guid(@"299F338F-CF10-4EF0-8D15-FA7FC81E734E");
        private readonly Guid languageGuid = new Guid(@"67BB4DE7-998B-472A-A7D2-707E45825D7B");
        /// <summary>
        /// Filled in the constructor from DEVICE_LANGUAGES as parallel arrays of names and device
        /// language ids. Both stay empty if that parameter is missing, empty or unreadable.
        /// </summary>
        private readonly string[] languageSettingValueNames = new string[0];
        private readonly int[] languageSettingValues = new int[0];
        private bool languageSettingEnabled;
        private readonly Guid wirelessRangeGuid = new Guid(@"9AC0006F-EF06-45F4-8EEA-E7180ACBF9F6");
        /// <summary>
        /// The index is TX_POWER minus one on read, and the last TX_POWER write in ApplySettings is
        /// index plus one.
        /// </summary>
        private readonly string[] wirelessRangeSettingValueNames = new string[] { "Normal", "Low", "Very low" };
        private bool wirelessRangeSettingEnabled;
        private readonly Guid powerSaveModeGuid = new Guid(@"D9A25C38-B61C-485E-A3EE-C0316BF01B79");
        private bool powerSaveModeSettingEnabled;

        // Softphone
        private SettingsGroup softphoneGroup;
        private readonly Guid softphoneGroupGuid = new Guid(@"437F1996-2043-4DF9-BB75-0818CE74771A");
        private readonly Guid enableSoftphoneGuid = new Guid(@"C829BE0A-91AB-44B1-941B-C4085049992D");
        private bool enableSoftphoneSettingEnabled;
        private readonly Guid softphoneRingtoneVolumeGuid = new Guid(@"FA2056B6-85B3-42D4-80FA-DCAE6DCCBBB0");
        /// <summary>
        /// The index equals SFT_RING_VOL, with "Off" at 0.
        /// </summary>
        private readonly string[] softphoneRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };
        private bool softphoneRingtoneVolumeSettingEnabled;
        /// <summary>
        /// CanInvoke flag for the softphone ringtone entry, whose Invoke path sends
        /// SFT_RING_COMMAND. It is false only when the level is "Off".
        /// </summary>
        private bool softphoneRingtoneVolumeCanInvoke;
        private readonly Guid openPhoneLineOnUndockGuid = new Guid(@"85BCF626-7B7A-42B1-BC6C-C38EC0206BAD");
        private bool openPhoneLineOnUndockSettingEnabled;
        private readonly Guid enableWidebandAudioGuid = new Guid(@"DCF3C3C2-3C9C-471F-98C5-7B37B80DC659");
        private bool enableWidebandAudioSettingEnabled;
        private readonly Guid preferredSoftphoneGuid = new Guid(@"E2A5651E-31FD-49FD-BDE2-5AA112F75828");
        private bool preferredSoftphoneSettingEnabled;
        private readonly Guid pcAudioControlGuid = new Guid(@"1D5D611F-C4F8-4705-92C4-F595EEFC9BA3");
        private bool pcAudioControlControlSettingEnabled;
        private readonly Guid enableCommunicationLinkControlGuid = new Guid(@"7EDC0D8B-8091-4DE6-8800-E029251D03D9");
        private bool enableCommunicationLinkControlSettingEnabled;

        // Deskphone
        private SettingsGroup deskphoneGroup;
        private readonly Guid deskphoneGroupGuid = new Guid(@"F601E61B-4503-426F-86E9-5CBB06469B30");
        private readonly Guid connectToDeskPhoneGuid = new Guid(@"31999710-66A8-48DB-AF55-FB57450EE65F");
        private bool connectToDeskPhoneSettingEnabled;
        private readonly Guid deskphoneRingtoneVolumeGuid = new Guid(@"A7A3DA16-688A-4094-BAE4-64A128AEE521");
        /// <summary>
        /// The index equals DH_RING_VOL. The matching CanInvoke flag is false only for "Off".
        /// </summary>
        private readonly string[] deskphoneRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };
        private bool deskphoneRingtoneVolumeSettingEnabled;
        private bool deskphoneRingtoneVolumeCanInvoke;
        private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid(@"73F121C7-56AC-4B86-9DAC-823C635A79BB");
        private bool deskphoneOpenPhoneOnUndockSettingEnabled;
        private readonly Guid hookLifterGuid = new Guid(@"3E9872ED-D62F-4623-BE82-764DEF7CA3ED");
        /// <summary>
        /// Parallel arrays filled from EHOOK_TYPES_SUP without the automatic type. The device code
        /// at an index is what ApplySettings writes to EHOOK_TYPE for the name at the same index.
        /// </summary>
        private readonly string[] hookLifterSettingValueNames = new string[0];
        private readonly int[] hookLifterSettingValues = new int[0];
        private bool hookLifterSettingEnabled;
        private readonly Guid micLevelGuid = new Guid(@"FE0CED73-0D88-4919-91B6-C2F5C226D0E9");
        /// <summary>
        /// The index equals DH_MELLOW_LEVEL, 0 for "1 (Lowest)" to 12 for "13 (Loudest)".
        /// </summary>
        private readonly string[] micLevelSettingValueNames = new string[] { "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)", "8", "9", "10", "11", "12", "13 (Loudest)" };
        private bool micLevelSettingEnabled;
        private readonly Guid clearDialToneSwitchGuid = new Guid(@"FEBDC546-E66C-47AC-BBFE-86C519408757");
        /// <summary>
        /// The index is DH_CLEAR_SWITCH minus one: device value 1 is "A" and 7 is "G".
        /// </summary>
        private readonly string[] clearDialToneSwitchSettingValueNames = new string[] { "A", "B", "C", "D", "E", "F", "G" };
        private bool clearDialToneSwitchSettingEnabled;

        // Mobile phone
        private SettingsGroup mobilephoneGroup;
        private readonly Guid mobilephoneGroupGuid = new Guid(@"EE1E193E-EB6C-449B-BF79-AFF1D21501D2");
        private readonly Guid mobileRingtoneVolumeGuid = new Guid(@"E978D374-3498-4CBB-BC84-03214ABC3ABB");
        /// <summary>
        /// The index equals MH_RING_VOL. The matching CanInvoke flag is false only for "Off".
        /// </summary>
        private readonly string[] mobileRingtoneVolumeSettingValueNames = new string[] { "Off", "Low", "Medium", "High" };
        private bool mobileRingtoneVolumeSettingEnabled;
        private bool mobileRingtoneVolumeCanInvoke;
        /// <summary>
        /// Read-only text entry rebuilt from BT_ADDRESS on each refresh; it starts as "None".
        /// </summary>
        private readonly Guid pairedMobilePhoneGuid = new Guid(@"CC7CAE78-CDF3-4549-AFBF-6CF052E02919");

        /// Initializes a new instance of the SettingsVP3 class.
        public SettingsVP3(IDevice device, PluginDevice pluginDevice)
        {
            // Fallback texts for the read-only entries. They remain when a read below throws, and
            // for the SKU also when the read returns null or an empty string.
            string deviceSkuNo = @"N/A";
            string upgradeString = string.Empty;
            string deviceRegionName = string.Empty;
            string deviceAudioName = @"N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();
            this.protectedParameterIds = new List<int>();
            // The list starts with only the standard and none entries. Host softphones are
            // inserted between them later by the AvailableSoftphones setter.
            this.availableSoftphoneInfos = new List<SoftphoneInfo>()
            {
                new SoftphoneInfo()
                {
                    Id = this.standardSoftphoneGuid,
                    Name = standardSoftphoneName
                },
                new SoftphoneInfo()
                {
                    Id = this.noneSoftphoneGuid,
                    Name = noneSoftphoneName
                }
            };

            this.supportedSoftphoneIds = new List<int>();

            // All device reads share one try block, so the first failure skips every later read.
            // The language, hook lifter and softphone lists then stay empty, servicePackLevel
            // stays 0, and the exception is only logged, so construction still completes.
            try
            {
                // The audio name is used as returned, whereas the SKU below keeps "N/A" unless a
                // non-empty string comes back.
                deviceAudioName = device.GetStringParameter((int)ParameterId.AUDIO_NAME);

                string deviceSku = device.GetStringParameter((int)ParameterId.SKU_NUMBER);
                if (!String.IsNullOrEmpty(deviceSku))
                {
                    deviceSkuNo = deviceSku;
                }

                // The region name is shown later as the read-only language pack entry.
                deviceRegionName = Utilities.GetRegionName(device.GetIntegerParameter((int)ParameterId.PROD_REGION_ID));

                // Only the second byte of this array is kept as servicePackLevel. The whole array
                // goes to Utilities for the text shown in parentheses after the firmware version.
                byte[] productionInfo = this.device.GetByteArrayParameter((int)ParameterId.PROD_INFO_B0_B1);
                this.servicePackLevel = productionInfo[1];
                upgradeString = Utilities.GetValueAndServicePackString(productionInfo);

                // Byte 0 is the language count, followed by one 16-bit id per language read with
                // BitConverter in the machine's byte order. With a count of 2, the ids come from
                // bytes 1 to 2 and 3 to 4, and names[i] and values[i] always describe the same
                // language.
                byte[] languages = this.device.GetByteArrayParameter((int)ParameterId.DEVICE_LANGUAGES);
                if (languages != null && languages.Length > 0)
                {
                    int langCount = languages[0];
                    this.languageSettingValues = new int[langCount];
                    this.languageSettingValueNames = new string[langCount];
                    for (int i = 0; i < langCount; ++i)
                    {
                        int id = BitConverter.ToInt16(languages, 1 + (i * 2));
                        this.languageSettingValues[i] = id;
                        this.languageSettingValueNames[i] = Utilities.GetLanguageName(id);
                    }
                }

                // Byte 0 is the count, then one byte per hook lifter type. Entries equal to
                // GNP_EHOOK_TYPE_AUTO are skipped, so for the bytes {3, a, 8, b} the selectable
                // values become {a, b}, each with its matching name.
                byte[] supportedEhooks = this.device.GetByteArrayParameter((int)ParameterId.EHOOK_TYPES_SUP);
                if (supportedEhooks != null && supportedEhooks.Length > 0)
                {
                    int ehookCount = supportedEhooks[0];
                    var ehookIds = new List<int>();
                    var ehookProtocolNames = new List<string>();
                    for (int i = 1; i <= ehookCount; ++i)
                    {
                        int ehookValue = supportedEhooks[i];
                        if (ehookValue != GNP_EHOOK_TYPE_AUTO)
                        {
                            ehookIds.Add(ehookValue);
                            ehookProtocolNames.Add(Utilities.GetEhookProtocolName(ehookValue));
                        }
                    }

                    this.hookLifterSettingValues = ehookIds.ToArray();
                    this.hookLifterSettingValueNames = ehookProtocolNames.ToArray();
                }

                // Same count-prefixed layout, with one byte per supported preferred softphone
                // code.
                byte[] supportedPreferredSoftphones = this.device.GetByteArrayParameter((int)ParameterId.PREFERRED_SOFTPHONES_SUP);
                if (supportedPreferredSoftphones != null && supportedPreferredSoftphones.Length > 0)
                {
                    int preferredSoftphonesCount = supportedPreferredSoftphones[0];
                    for (int i = 1; i <= preferredSoftphonesCount; ++i)
                    {
                        this.supportedSoftphoneIds.Add((int)supportedPreferredSoftphones[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logged; the object is still built with whatever the reads above managed to
                // fill.
                Logger.Write("GO 6470: SettingVP3 constructor exception: " + ex.ToString());
            }

            // The Setting arguments are id, name, help, Enabled, IsProtected, CanInvoke,
            // IncludeInConfigurationFile and value. The product information entries are enabled,
            // not protected, not invocable and left out of the configuration file.
            this.deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(deviceAudioName));
            // The firmware version text is followed by upgradeString in parentheses; the
            // parentheses are empty if the production info read did not complete.
            this.deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0} ({1})", this.device.FirmwareVersion.ToString(3), upgradeString)));
            // Shows "Yes" only when the device's product id equals GO6470_MS_PID.
            this.deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(this.device.ProductId == GO6470_MS_PID ? "Yes" : "No"));
            this.deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(deviceSkuNo));

            // Editable entries get placeholder values, either the first list item or false, and
            // the cached Enabled flags, which are still false here. UpdateSettingsFromDevice
            // replaces them with device values.
            this.deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.toneSettingValueNames), this.toneSettingValueNames[0]));
            this.deviceSettings[voiceAnnouncementsGuid] = new Setting(voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, this.voiceAnnouncementsSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.voiceAnnouncementsSettingValueNames), this.voiceAnnouncementsSettingValueNames[0]));
            this.deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, this.intelliToneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.intelliToneSettingValueNames), this.intelliToneSettingValueNames[0]));
            this.deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, this.enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableTouchVolumeGuid] = new Setting(enableTouchVolumeGuid, enableTouchVolumeControlSettingName, enableTouchVolumeControlSettingHelp, this.enableTouchVolumeControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableTouchMuteControlGuid] = new Setting(enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, this.enableTouchMuteControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            // Button entry: always enabled, invocable and excluded from the configuration file.
            // Invoke handles it by sending BT_BREAK.
            this.deviceSettings[disconnectHeadsetControlGuid] = new Setting(disconnectHeadsetControlGuid, disconnectHeadsetControlSettingName, disconnectHeadsetControlSettingHelp, true, false, true, false, new ButtonSettingValue("Disconnect"));

            this.deviceSettings[clickToneLevelGuid] = new Setting(clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, this.clickToneLevelSettingEnabled, false, true, this.clickToneLevelSettingCanInvoke, new ListSettingValue(new List<string>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[0]));
            this.deviceSettings[backlightLevelGuid] = new Setting(backlightLevelGuid, backlightLevelSettingName, backlightLevelSettingHelp, this.backlightLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.backlightLevelSettingValueNames), this.backlightLevelSettingValueNames[0]));
            this.deviceSettings[dimDelayGuid] = new Setting(dimDelayGuid, dimDelaySettingName, dimDelaySettingHelp, this.dimDelaySettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.dimDelaySettingValueNames), this.dimDelaySettingValueNames[0]));
            // Read-only language pack text taken from the region name; it is empty if that read
            // did not complete.
            this.deviceSettings[langPackGuid] = new Setting(langPackGuid, langPackName, langPackHelp, true, false, false, false, new StaticTextSettingValue(deviceRegionName));
            // The language list is empty when the device language table could not be read. The
            // first entry, or an empty name when there is none, is used as the initial value here.
            this.deviceSettings[languageGuid] = new Setting(languageGuid, languageSettingName, languageSettingHelp, this.languageSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.languageSettingValueNames), this.languageSettingValueNames.FirstOrDefault() ?? string.Empty));
            // Both the wireless range and power save entries are always stored, but
            // UpdateSettingsGroups shows wireless range only when servicePackLevel is above zero
            // and power save mode otherwise.
            this.deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeSettingHelp, this.wirelessRangeSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.wirelessRangeSettingValueNames), this.wirelessRangeSettingValueNames[0]));
            this.deviceSettings[powerSaveModeGuid] = new Setting(powerSaveModeGuid, powerSaveModeSettingName, powerSaveModeSettingHelp, this.powerSaveModeSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            this.deviceSettings[enableSoftphoneGuid] = new Setting(enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, this.enableSoftphoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, this.softphoneRingtoneVolumeSettingEnabled, false, this.softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[0]));
            this.deviceSettings[openPhoneLineOnUndockGuid] = new Setting(openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, this.openPhoneLineOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableWidebandAudioGuid] = new Setting(enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, this.enableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));
            // The choices come from availableSoftphoneInfos, so at this point only the standard
            // and none names are offered, with standard selected.
            List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValues), preferredSoftphoneSettingGuidValues[0]));
            this.deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlControlSettingName, pcAudioControlControlSettingHelp, this.pcAudioControlControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, this.enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            this.deviceSettings[connectToDeskPhoneGuid] = new Setting(connectToDeskPhoneGuid, connectToDeskPhoneSettingName, connectToDeskPhoneSettingHelp, this.connectToDeskPhoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            this.deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, this.deskphoneRingtoneVolumeSettingEnabled, false, this.deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[0]));
            this.deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, this.deskphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));
            // The hook lifter list starts empty and is filled only when EHOOK_TYPES_SUP is read
            // successfully. The first entry, or an empty name when there is none, is used as the
            // initial value.
            this.deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, this.hookLifterSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.hookLifterSettingValueNames), this.hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty));
            this.deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp, this.micLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[0]));
            this.deviceSettings[clearDialToneSwitchGuid] = new Setting(clearDialToneSwitchGuid, clearDialToneSwitchSettingName, clearDialToneSwitchSettingHelp, this.clearDialToneSwitchSettingEnabled, false, false, true, new ListSettingValue(new List<string>(this.clearDialToneSwitchSettingValueNames), this.clearDialToneSwitchSettingValueNames[0]));

            this.deviceSettings[mobileRingtoneVolumeGuid] = new Setting(mobileRingtoneVolumeGuid, mobileRingtoneVolumeSettingName, mobileRingtoneVolumeSettingHelp, this.mobileRingtoneVolumeSettingEnabled, false, this.mobileRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.mobileRingtoneVolumeSettingValueNames), this.mobileRingtoneVolumeSettingValueNames[0]));
            // Stays "None" until the first refresh reads BT_ADDRESS.
            this.deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, true, false, false, false, new StaticTextSettingValue("None"));

            // Builds the groups once so SettingsGroups has objects to return right after
            // construction. This needs every key UpdateSettingsGroups reads to be present, which
            // the assignments above ensure.
            this.UpdateSettingsGroups();
        }

        /// <inheritdoc />
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            // Settings are offered for every firmware version.
            get { return true; }
        }

        /// <inheritdoc />
        public override bool HasSettings
        {
            // Settings are always reported as present, whatever the device reads returned.
            get { return true; }
        }

        /// <inheritdoc />
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // Returns a new read-only wrapper around the group objects current at the moment of
            // the call, in the order headset, base, softphone, desk phone, mobile phone and
            // product information. Groups rebuilt later by UpdateSettingsGroups do not appear in a
            // collection obtained earlier.
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup>
                    {
                        this.headsetGroup,
                        this.baseGroup,
                        this.softphoneGroup,
                        this.deskphoneGroup,
                        this.mobilephoneGroup,
                        this.productInfoGroup
                    });
            }
        }

        /// <inheritdoc />
        public override void UpdateSettingsFromDevice()
        {
            // Replaces every editable entry with device values. Pending edits are discarded first,
            // even if the refresh then returns early or fails. A device value outside a name array
            // makes the index throw; the outer catch logs it and rethrows, leaving the entries
            // already replaced in place and the groups not rebuilt.
            Logger.Write("GO 6470: UpdateSettingsFromDevice");
            this.unwrittenSettingIds.Clear();

            try
            {
                // Holds the plugin's device lock for the whole refresh, so it cannot run at the
                // same time as ApplySettings, which takes the same lock.
                lock (this.pluginDevice.deviceAccessLock)
                {
                    // A null plugin device ends the refresh silently, with the pending edits
                    // already cleared.
                    if (this.pluginDevice.device == null)
                    {
                        return;
                    }

                    // Must run before any IsParameterProtected call below, because those results
                    // depend on the password flag it sets.
                    this.CheckForPassword();

                    // Headset

                    bool isProtected;
                    // Each block below follows one pattern: read the value, ask
                    // IsParameterProtected, cache Enabled as not protected (for some entries also
                    // gated by a parent switch), and store a new Setting whose selected item is
                    // found by indexing the names with the device value.
                    int toneSettingValue = this.device.GetIntegerParameter((int)ParameterId.HD_TONE);
                    isProtected = this.IsParameterProtected((int)ParameterId.HD_TONE);
                    // Protection both disables the entry and is stored in IsProtected, so the host
                    // can tell a protected entry from one disabled by a parent switch.
                    this.toneSettingEnabled = !isProtected;
                    this.deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.toneSettingValueNames), this.toneSettingValueNames[toneSettingValue]));

                    // true selects "English voice" at index 0 and false selects "Tone signal".
                    bool voiceAnnouncements = this.device.GetBooleanParameter((int)ParameterId.VOICE_ANNOUNCEMENTS);
                    isProtected = this.IsParameterProtected((int)ParameterId.VOICE_ANNOUNCEMENTS);
                    this.voiceAnnouncementsSettingEnabled = !isProtected;
                    this.deviceSettings[voiceAnnouncementsGuid] = new Setting(voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, this.voiceAnnouncementsSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.voiceAnnouncementsSettingValueNames), this.voiceAnnouncementsSettingValueNames[voiceAnnouncements ? 0 : 1]));

                    int intelliToneLevelValue = this.device.GetIntegerParameter((int)ParameterId.INTELITONE_PROTECT);
                    isProtected = this.IsParameterProtected((int)ParameterId.INTELITONE_PROTECT);
                    this.intelliToneSettingEnabled = !isProtected;
                    // An INTELITONE_PROTECT value above 4 falls outside the five names and throws.
                    this.deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, this.intelliToneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.intelliToneSettingValueNames), this.intelliToneSettingValueNames[intelliToneLevelValue]));

                    // Any positive HD_TONE_MUTE value is shown as enabled; ApplySettings writes
                    // 0x14 for on and 0 for off.
                    int muteReminderValue = this.device.GetIntegerParameter((int)ParameterId.HD_TONE_MUTE);
                    isProtected = this.IsParameterProtected((int)ParameterId.HD_TONE_MUTE);
                    this.enableMuteReminderSettingEnabled = !isProtected;
                    this.deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, this.enableMuteReminderSettingEnabled, isProtected, false, true, new BoolSettingValue(muteReminderValue > 0));

                    // One SOFT_CTRL value carries both touch controls: bit 0x02 is volume and bit
                    // 0x01 is mute, so 0x03 shows both on and 0x01 only mute. Both entries share
                    // one protection check and one Enabled value.
                    int softControlsValue = this.device.GetIntegerParameter((int)ParameterId.SOFT_CTRL);
                    isProtected = this.IsParameterProtected((int)ParameterId.SOFT_CTRL);
                    this.enableTouchVolumeControlSettingEnabled = this.enableTouchMuteControlSettingEnabled = !isProtected;
                    this.deviceSettings[enableTouchVolumeGuid] = new Setting(enableTouchVolumeGuid, enableTouchVolumeControlSettingName, enableTouchVolumeControlSettingHelp, this.enableTouchVolumeControlSettingEnabled, isProtected, false, true, new BoolSettingValue((softControlsValue & 0x02) != 0));
                    this.deviceSettings[enableTouchMuteControlGuid] = new Setting(enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, this.enableTouchMuteControlSettingEnabled, isProtected, false, true, new BoolSettingValue((softControlsValue & 0x01) != 0));

                    // Base

                    int tscClickToneLevelValue = this.device.GetIntegerParameter((int)ParameterId.TAP_VOLUME);
                    isProtected = this.IsParameterProtected((int)ParameterId.TAP_VOLUME);
                    // CanInvoke is true for every level except 0, which is "Off". SetSetting
                    // applies the same rule to the chosen name.
                    this.clickToneLevelSettingEnabled = !isProtected;
                    this.clickToneLevelSettingCanInvoke = !(tscClickToneLevelValue == 0);
                    this.deviceSettings[clickToneLevelGuid] = new Setting(clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, this.clickToneLevelSettingEnabled, isProtected, this.clickToneLevelSettingCanInvoke, true, new ListSettingValue(new List<string>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[tscClickToneLevelValue]));

                    // TSC_LIGHT counts from 1, so the name index is the value minus one; for
                    // example 4 selects "4" at index 3.
                    int tscBacklightLevelValue = this.device.GetIntegerParameter((int)ParameterId.TSC_LIGHT);
                    isProtected = this.IsParameterProtected((int)ParameterId.TSC_LIGHT);
                    this.backlightLevelSettingEnabled = !isProtected;
                    this.deviceSettings[backlightLevelGuid] = new Setting(backlightLevelGuid, backlightLevelSettingName, backlightLevelSettingHelp, this.backlightLevelSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.backlightLevelSettingValueNames), this.backlightLevelSettingValueNames[tscBacklightLevelValue - 1]));

                    int tscDimDelayValue = this.device.GetIntegerParameter((int)ParameterId.TSC_DIM_DELAY);
                    isProtected = this.IsParameterProtected((int)ParameterId.TSC_DIM_DELAY);
                    // Finds the entry nearest to the device value; with the strict comparison a
                    // tie keeps the lower index. For 45 seconds the distances are 45, 35, 15, 15,
                    // 45 and 75, so index 2 ("30") wins over index 3 ("60"), and 200 maps to
                    // "120".
                    int dimDelayIndex = 0;
                    for (int j = 0; j < this.dimDelaySettingValues.Length; ++j)
                    {
                        if (Math.Abs(this.dimDelaySettingValues[j] - tscDimDelayValue) < Math.Abs(this.dimDelaySettingValues[dimDelayIndex] - tscDimDelayValue))
                        {
                            dimDelayIndex = j;
                        }
                    }

                    // A non-zero delay never shows as "Never dim": a device value of 3 is nearer 0
                    // than 10, so the loop picks index 0, and this step moves it to "10".
                    if ((tscDimDelayValue != 0) && (dimDelayIndex == 0))
                    {
                        dimDelayIndex = 1;
                    }

                    this.dimDelaySettingEnabled = !isProtected;
                    this.deviceSettings[dimDelayGuid] = new Setting(dimDelayGuid, dimDelaySettingName, dimDelaySettingHelp, this.dimDelaySettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.dimDelaySettingValueNames), this.dimDelaySettingValueNames[dimDelayIndex]));

                    int tscLanguage = this.device.GetIntegerParameter((int)ParameterId.TSC_LANGUAGE);
                    isProtected = this.IsParameterProtected((int)ParameterId.TSC_LANGUAGE);
                    this.languageSettingEnabled = !isProtected;
                    // A language id missing from the supported list falls back to the first
                    // language. With an empty list, ElementAtOrDefault returns null and the entry
                    // shows an empty name.
                    int tscLanguageIndex = Array.IndexOf(this.languageSettingValues, tscLanguage);
                    if (tscLanguageIndex < 0)
                    {
                        tscLanguageIndex = 0;
                    }

                    this.deviceSettings[languageGuid] = new Setting(languageGuid, languageSettingName, languageSettingHelp, this.languageSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.languageSettingValueNames), this.languageSettingValueNames.ElementAtOrDefault(tscLanguageIndex) ?? string.Empty));

                    // TX_POWER is read only when the service pack level allows the wireless range
                    // entry. Otherwise that entry keeps its constructor placeholder and stays
                    // disabled.
                    if (this.servicePackLevel > 0)
                    {
                        int wirelessRangeValue = this.device.GetIntegerParameter((int)ParameterId.TX_POWER);
                        isProtected = this.IsParameterProtected((int)ParameterId.TX_POWER);
                        this.wirelessRangeSettingEnabled = !isProtected;
                        // TX_POWER 1 maps to "Normal", 2 to "Low" and 3 to "Very low".
                        this.deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeSettingHelp, this.wirelessRangeSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.wirelessRangeSettingValueNames), this.wirelessRangeSettingValueNames[wirelessRangeValue - 1]));
                    }

                    bool powerSaveModeValue = this.device.GetBooleanParameter((int)ParameterId.POWER_SAVE_MODE);
                    isProtected = this.IsParameterProtected((int)ParameterId.POWER_SAVE_MODE);
                    this.powerSaveModeSettingEnabled = !isProtected;
                    // Power save mode is refreshed regardless of servicePackLevel, even when
                    // UpdateSettingsGroups will not show it.
                    this.deviceSettings[powerSaveModeGuid] = new Setting(powerSaveModeGuid, powerSaveModeSettingName, powerSaveModeSettingHelp, this.powerSaveModeSettingEnabled, isProtected, false, true, new BoolSettingValue(powerSaveModeValue));
                    
                    // Softphone

                    bool sftEnable = this.device.GetBooleanParameter((int)ParameterId.SFT_ENABLE);
                    // sftEnable gates the Enabled flag of every dependent softphone entry below,
                    // so they are disabled while softphone support is off even when they are not
                    // protected. SetSetting repeats the same gating when the switch is edited.
                    isProtected = this.IsParameterProtected((int)ParameterId.SFT_ENABLE);
                    this.enableSoftphoneSettingEnabled = !isProtected;
                    this.deviceSettings[enableSoftphoneGuid] = new Setting(enableSoftphoneGuid, enableSoftphoneSettingName, enableSoftphoneSettingHelp, this.enableSoftphoneSettingEnabled, isProtected, false, true, new BoolSettingValue(sftEnable));

                    int sftRingtCrescDelay = this.device.GetIntegerParameter((int)ParameterId.SFT_RING_VOL);
                    isProtected = this.IsParameterProtected((int)ParameterId.SFT_RING_VOL);
                    this.softphoneRingtoneVolumeSettingEnabled = (sftEnable && !isProtected);
                    // CanInvoke follows the same rule as the click tone: only level 0, "Off",
                    // cannot be invoked.
                    this.softphoneRingtoneVolumeCanInvoke = !(sftRingtCrescDelay == 0);
                    this.deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, this.softphoneRingtoneVolumeSettingEnabled, isProtected, this.softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[sftRingtCrescDelay]));

                    bool openLinkOnUndock = this.device.GetBooleanParameter((int)ParameterId.SFT_UNDOCK);
                    isProtected = this.IsParameterProtected((int)ParameterId.SFT_UNDOCK);
                    this.openPhoneLineOnUndockSettingEnabled = (sftEnable && !isProtected);
                    this.deviceSettings[openPhoneLineOnUndockGuid] = new Setting(openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, this.openPhoneLineOnUndockSettingEnabled, isProtected, false, true, new BoolSettingValue(openLinkOnUndock));

                    bool wideband = this.device.GetBooleanParameter((int)ParameterId.WIDEBAND);
                    isProtected = this.IsParameterProtected((int)ParameterId.WIDEBAND);
                    this.enableWidebandAudioSettingEnabled = (sftEnable && !isProtected);
                    this.deviceSettings[enableWidebandAudioGuid] = new Setting(enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, this.enableWidebandAudioSettingEnabled, isProtected, false, true, new BoolSettingValue(wideband));

                    // The target softphone is stored on the device as GUID text.
                    string preferredSoftphone = this.device.GetStringParameter((int)ParameterId.TARGET_SOFTPHONE_GUID);
                    // The device string should parse as a GUID. A malformed value is logged and
                    // leaves spGuid as Guid.Empty.
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(preferredSoftphone);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("GO 6470: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // Enabled here follows sftEnable alone, and IsProtected is stored as false.
                    this.preferredSoftphoneSettingEnabled = sftEnable;
                    List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    
                    // A GUID that matches no entry shows the first entry, which is the standard
                    // softphone.
                    SoftphoneInfo currentSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string currentVoipSoftphoneName = (currentSoftphone != null) ? currentSoftphone.Name : this.availableSoftphoneInfos[0].Name;
                    this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, currentVoipSoftphoneName));

                    // The plugin's SoftphoneInFocus mirrors the device's target GUID, even when
                    // that GUID matched no list entry. Listeners are notified only when the value
                    // actually changes.
                    if (this.pluginDevice.SoftphoneInFocus != spGuid)
                    {
                        this.pluginDevice.SoftphoneInFocus = spGuid;
                        this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    bool pcAudioEnabled = this.device.GetBooleanParameter((int)ParameterId.PC_AUDIO_ENABLED);
                    isProtected = this.IsParameterProtected((int)ParameterId.PC_AUDIO_ENABLED);
                    this.pcAudioControlControlSettingEnabled = (sftEnable && !isProtected);
                    this.deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlControlSettingName, pcAudioControlControlSettingHelp, this.pcAudioControlControlSettingEnabled, isProtected, false, true, new BoolSettingValue(pcAudioEnabled));

                    // PC_AUDIO_BTN_ENABLED is read only when the device supports it. Otherwise the
                    // entry keeps its previous Setting, which after construction is disabled and
                    // off.
                    if (this.device.IsParameterSupported((int)ParameterId.PC_AUDIO_BTN_ENABLED))
                    {
                        bool pcAudioButtonEnabled = this.device.GetBooleanParameter((int)ParameterId.PC_AUDIO_BTN_ENABLED);
                        // Enabled depends on sftEnable only, and IsProtected is stored as false.
                        this.enableCommunicationLinkControlSettingEnabled = sftEnable;
                        this.deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, this.enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(pcAudioButtonEnabled));
                    }

                    // Deskphone

                    var dhPresent = this.device.GetBooleanParameter((int)ParameterId.DH_PRESENT);
                    // dhPresent gates the Enabled flag of the desk phone entries below in the same
                    // way sftEnable gates the softphone ones.
                    isProtected = this.IsParameterProtected((int)ParameterId.DH_PRESENT);
                    this.connectToDeskPhoneSettingEnabled = !isProtected;
                    this.deviceSettings[connectToDeskPhoneGuid] = new Setting(connectToDeskPhoneGuid, connectToDeskPhoneSettingName, connectToDeskPhoneSettingHelp, this.connectToDeskPhoneSettingEnabled, isProtected, false, true, new BoolSettingValue(dhPresent));
                    int dhRingtoneCrescDelay = this.device.GetIntegerParameter((int)ParameterId.DH_RING_VOL);
                    isProtected = this.IsParameterProtected((int)ParameterId.DH_RING_VOL);
                    this.deskphoneRingtoneVolumeSettingEnabled = (dhPresent && !isProtected);
                    // CanInvoke is false only for level 0, "Off".
                    this.deskphoneRingtoneVolumeCanInvoke = !(dhRingtoneCrescDelay == 0);
                    this.deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, this.deskphoneRingtoneVolumeSettingEnabled, isProtected, this.deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[dhRingtoneCrescDelay]));

                    int dhOpenLinkOnUndock = this.device.GetIntegerParameter((int)ParameterId.DH_UNDOCK);
                    isProtected = this.IsParameterProtected((int)ParameterId.DH_UNDOCK);
                    this.deskphoneOpenPhoneOnUndockSettingEnabled = (dhPresent && !isProtected);
                    // Any non-zero DH_UNDOCK value counts as on. The on or off state is remembered
                    // so ApplySettings can skip the write when the edit matches what the device
                    // already holds.
                    this.deskphoneOpenLinkOnUndockInitialState = !(dhOpenLinkOnUndock == 0x00);
                    this.deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, this.deskphoneOpenPhoneOnUndockSettingEnabled, isProtected, false, true, new BoolSettingValue(!(dhOpenLinkOnUndock == 0x00)));

                    // In automatic mode the detected type is shown, and the entry is disabled
                    // because ehookTypeAuto forces Enabled to false.
                    int dhHookLifterType = this.device.GetIntegerParameter((int)ParameterId.EHOOK_TYPE);
                    bool ehookTypeAuto = (dhHookLifterType == GNP_EHOOK_TYPE_AUTO);
                    if (ehookTypeAuto)
                    {
                        dhHookLifterType = this.device.GetIntegerParameter((int)ParameterId.EHOOK_DETECTED_TYPE);
                    }

                    isProtected = this.IsParameterProtected((int)ParameterId.EHOOK_TYPE);
                    this.hookLifterSettingEnabled = (dhPresent && !isProtected) && !ehookTypeAuto;
                    // IndexOf returns -1 when the device type is missing from the supported list.
                    // The first entry, or an empty name when there is none, is then shown.
                    int dhHookLifterTypeIndex = Array.IndexOf(this.hookLifterSettingValues, dhHookLifterType);
                    string dhHookLifterTypeName = (dhHookLifterTypeIndex >= 0) ? this.hookLifterSettingValueNames[dhHookLifterTypeIndex] : (this.hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty);
                    this.deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, this.hookLifterSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.hookLifterSettingValueNames), dhHookLifterTypeName));

                    // DH_MELLOW_LEVEL indexes the names directly; a value above 12 falls outside
                    // the list and throws.
                    int dhMicLevel = this.device.GetIntegerParameter((int)ParameterId.DH_MELLOW_LEVEL);
                    isProtected = this.IsParameterProtected((int)ParameterId.DH_MELLOW_LEVEL);
                    this.micLevelSettingEnabled = (dhPresent && !isProtected);
                    this.deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp, this.micLevelSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[dhMicLevel]));
                    // DH_CLEAR_SWITCH counts from 1: 1 shows "A" and 7 shows "G".
                    int dhClearSwitch = this.device.GetIntegerParameter((int)ParameterId.DH_CLEAR_SWITCH);
                    isProtected = this.IsParameterProtected((int)ParameterId.DH_CLEAR_SWITCH);
                    this.clearDialToneSwitchSettingEnabled = (dhPresent && !isProtected);
                    this.deviceSettings[clearDialToneSwitchGuid] = new Setting(clearDialToneSwitchGuid, clearDialToneSwitchSettingName, clearDialToneSwitchSettingHelp, this.clearDialToneSwitchSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(this.clearDialToneSwitchSettingValueNames), this.clearDialToneSwitchSettingValueNames[dhClearSwitch - 1]));

                    // Mobile Phone

                    int mhRingtCrescDelay = this.device.GetIntegerParameter((int)ParameterId.MH_RING_VOL);
                    // The mobile ringtone volume has no parent switch; only protection decides
                    // Enabled.
                    isProtected = this.IsParameterProtected((int)ParameterId.MH_RING_VOL);
                    this.mobileRingtoneVolumeSettingEnabled = !isProtected;
                    this.mobileRingtoneVolumeCanInvoke = !(mhRingtCrescDelay == 0);
                    this.deviceSettings[mobileRingtoneVolumeGuid] = new Setting(mobileRingtoneVolumeGuid, mobileRingtoneVolumeSettingName, mobileRingtoneVolumeSettingHelp, this.mobileRingtoneVolumeSettingEnabled, isProtected, this.mobileRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<string>(this.mobileRingtoneVolumeSettingValueNames), this.mobileRingtoneVolumeSettingValueNames[mhRingtCrescDelay]));
                    string mobilePhoneDescription = @"None";
                    // Byte 0 decides whether a phone is shown as connected. When it is non-zero,
                    // the bytes after it up to the first zero byte are decoded as UTF-8 and shown
                    // as the phone name.
                    byte[] btAddress = this.device.GetByteArrayParameter((int)ParameterId.BT_ADDRESS);
                    if (btAddress[0] != 0)
                    {
                        // All BT addresses are 48bit and therefore always followed by a zero byte
                        // Addr, 1, 2, 3, 4, 5, 6, Zero, and then nulls              
                        int maxIndex = btAddress.Length - 1;
                        // maxIndex keeps index + 1 inside the array, so when no zero byte follows,
                        // the name runs to the last byte.
                        int index = 0;
                        // Advances while the next byte is non-zero, so index ends as the name
                        // length. For {x, 'A', 'B', 0, ...} it stops at 2 and the name is "AB"; if
                        // byte 1 is zero the name is empty and "Yes" is shown instead.
                        while (index < maxIndex && btAddress[index + 1] != 0)
                        {
                            ++index;
                        }

                        var btName = Encoding.UTF8.GetString(btAddress, 1, index);
                        mobilePhoneDescription = btName.Length == 0 ? "Yes" : btName;
                    }

                    // Rebuilt on every refresh as read-only text. After it the groups are rebuilt
                    // so SettingsGroups shows the refreshed values, and the setup wizard flag is
                    // read last; any WIZARD_MODE other than 2 makes the next ApplySettings with
                    // pending changes enter configuration mode.
                    this.deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, true, false, false, false, new StaticTextSettingValue(mobilePhoneDescription));

                    // Refesh Settings Group
                    this.UpdateSettingsGroups();

                    // Touch screen setup wizard
                    this.isSetupWizardShownOnTouchScreen = (this.device.GetIntegerParameter((int)ParameterId.WIZARD_MODE) != 2);

                    Logger.Write("GO 6470: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown to the caller.
                Logger.Write(string.Format("GO 6470: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }
        }

        /// <inheritdoc />
        public override bool HasUnsavedChanges()
        {
            // True while any edited id has not been written. Entries are removed as ApplySettings
            // or Invoke writes them, and a refresh clears them all.
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <inheritdoc />
        public override void Invoke(Guid id)
        {
            // Handles the invocable entries. For the click tone and the three ringtone volumes, a
            // pending edit of that same entry is written first, using the selected name's position
            // in the name array as the device level, for example "Medium" becomes 2, and is
            // removed from the pending list; then the matching trigger command is sent. Ids other
            // than those five do nothing.
            try
            {
                if (id == clickToneLevelGuid)
                {
                    // Writing the pending level first means the command runs against the edited
                    // level, not the one stored on the device before the edit.
                    if (this.unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue tscClickToneLevelValue = this.deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        int tscClickToneLevelIndex = Array.IndexOf(this.clickToneLevelSettingValueNames, tscClickToneLevelValue.Value);
                        this.device.SetParameter((int)ParameterId.TAP_VOLUME, tscClickToneLevelIndex);
                        this.unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }

                    // The trigger is sent even when no edit was pending, using the level already
                    // on the device.
                    this.device.SendCommand((int)ParameterId.TAP_TONE_TRIGGER);
                }

                if (id == softphoneRingtoneVolumeGuid)
                {
                    if (this.unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue sftRingtCrescDelayValue = this.deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int sftRingtCrescDelayIndex = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, sftRingtCrescDelayValue.Value);
                        this.device.SetParameter((int)ParameterId.SFT_RING_VOL, sftRingtCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }

                    // Same sequence for the softphone ringtone: flush a pending level, then send
                    // SFT_RING_COMMAND.
                    this.device.SendCommand((int)ParameterId.SFT_RING_COMMAND);
                }

                if (id == deskphoneRingtoneVolumeGuid)
                {
                    if (this.unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue dhRingtoneCrescDelayValue = this.deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int dhRingtoneCrescDelayIndex = Array.IndexOf(this.deskphoneRingtoneVolumeSettingValueNames, dhRingtoneCrescDelayValue.Value);
                        this.device.SetParameter((int)ParameterId.DH_RING_VOL, dhRingtoneCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }

                    // Same sequence for the desk phone ringtone, ending with DH_RING_COMMAND.
                    this.device.SendCommand((int)ParameterId.DH_RING_COMMAND);
                }

                if (id == mobileRingtoneVolumeGuid)
                {
                    if (this.unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        ListSettingValue mhRingtCrescDelayValue = this.deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        int mhRingtCrescDelayIndex = Array.IndexOf(this.mobileRingtoneVolumeSettingValueNames, mhRingtCrescDelayValue.Value);
                        this.device.SetParameter((int)ParameterId.MH_RING_VOL, mhRingtCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }

                    // Same sequence for the mobile phone ringtone, ending with MH_RING_COMMAND.
                    this.device.SendCommand((int)ParameterId.MH_RING_COMMAND);
                }

                if (id == disconnectHeadsetControlGuid)
                {
                    this.device.SendCommand((int)ParameterId.BT_BREAK);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and rethrown; an id already removed from the pending list
                // stays removed if only the command failed.
                Logger.Write(string.Format("GO 6470: Invoke exception: {0}", ex));
                throw;
            }
        }

        /// <inheritdoc />
        public override void ApplySettings()
        {
            // Writes pending edits in a fixed order. Simple parameters are written directly, while
            // language, wireless range, softphone enable, desk phone connect, preferred softphone
            // and hook lifter edits, and a shown setup wizard, go through the device's
            // configuration update mode. Each id is removed right after its write, so after a
            // failure only the unwritten ones remain pending.
            Logger.Write(string.Format("GO 6470: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));
            // With nothing pending the method returns before taking the lock, so a shown setup
            // wizard alone does not cause a write.
            if (!HasUnsavedChanges())
            {
                return;
            }

            lock (this.pluginDevice.deviceAccessLock)
            {
                // A null plugin device returns silently and leaves every edit pending.
                if (this.pluginDevice.device == null)
                {
                    return;
                }

                // updateMode records whether configuration mode was entered, so the finally block
                // knows whether to send END_CFG_UPDATE. updateException holds the failure to
                // rethrow once that block has run; a failure inside the finally block replaces an
                // earlier one.
                bool updateMode = false;
                Exception updateException = null;
                try
                {
                    // Headset
                    if (this.unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        // List entries are written by the position of the selected text in the
                        // entry's own Values list, which matches the device value for tone,
                        // IntelliTone, click tone, ringtone and microphone levels.
                        ListSettingValue toneSettingValue = this.deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        int toneIndex = toneSettingValue.Values.IndexOf(toneSettingValue.Value);
                        this.device.SetParameter((int)ParameterId.HD_TONE, toneIndex);
                        this.unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(voiceAnnouncementsGuid))
                    {
                        ListSettingValue voiceAnnouncementsValue = this.deviceSettings[voiceAnnouncementsGuid].Value as ListSettingValue;
                        // Position 0 ("English voice") writes true and any other position writes
                        // false.
                        bool voiceAnnouncements = voiceAnnouncementsValue.Values.IndexOf(voiceAnnouncementsValue.Value) == 0;
                        this.device.SetParameter((int)ParameterId.VOICE_ANNOUNCEMENTS, voiceAnnouncements);
                        this.unwrittenSettingIds.Remove(voiceAnnouncementsGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(intelliToneGuid))
                    {
                        ListSettingValue intelliToneLevelValue = this.deviceSettings[intelliToneGuid].Value as ListSettingValue;
                        int intelliToneIndex = intelliToneLevelValue.Values.IndexOf(intelliToneLevelValue.Value);
                        this.device.SetParameter((int)ParameterId.INTELITONE_PROTECT, intelliToneIndex);
                        this.unwrittenSettingIds.Remove(intelliToneGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(enableMuteReminderGuid))
                    {
                        BoolSettingValue muteReminderValue = this.deviceSettings[enableMuteReminderGuid].Value as BoolSettingValue;
                        // On writes 0x14 and off writes 0; the refresh treats any positive value
                        // as on.
                        this.device.SetParameter((int)ParameterId.HD_TONE_MUTE, muteReminderValue.Value ? 0x14 : 0x00);
                        this.unwrittenSettingIds.Remove(enableMuteReminderGuid);
                    }

                    // Both touch controls live in SOFT_CTRL, so an edit to either one rewrites the
                    // value from both current entries.
                    if (this.unwrittenSettingIds.Contains(enableTouchVolumeGuid) || this.unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                    {
                        BoolSettingValue enableTouchVolumeValue = this.deviceSettings[enableTouchVolumeGuid].Value as BoolSettingValue;
                        BoolSettingValue enableTouchMuteControlValue = this.deviceSettings[enableTouchMuteControlGuid].Value as BoolSettingValue;
                        int softCtrlValue = this.device.GetIntegerParameter((int)ParameterId.SOFT_CTRL);
                        // The current value is read first so other bits survive: & 0xFC keeps only
                        // bits 2 to 7 and clears the two control bits. For a device value 0x07
                        // with volume on and mute off, 0x07 & 0xFC = 0x04, then | 0x02 gives 0x06.
                        softCtrlValue &= 0xFC;
                        if (enableTouchMuteControlValue.Value)
                        {
                            softCtrlValue |= 0x01;
                        }

                        if (enableTouchVolumeValue.Value)
                        {
                            softCtrlValue |= 0x02;
                        }

                        this.device.SetParameter((int)ParameterId.SOFT_CTRL, softCtrlValue);
                        // Both ids are cleared, because the single write covered both entries.
                        if (this.unwrittenSettingIds.Contains(enableTouchVolumeGuid))
                        {
                            this.unwrittenSettingIds.Remove(enableTouchVolumeGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                        {
                            this.unwrittenSettingIds.Remove(enableTouchMuteControlGuid);
                        }
                    }

                    // Base
                    if (this.unwrittenSettingIds.Contains(pcAudioControlGuid))
                    {
                        BoolSettingValue pcAudioEnabledValue = this.deviceSettings[pcAudioControlGuid].Value as BoolSettingValue;
                        // Written as a plain boolean with no configuration mode.
                        this.device.SetParameter((int)ParameterId.PC_AUDIO_ENABLED, pcAudioEnabledValue.Value);
                        this.unwrittenSettingIds.Remove(pcAudioControlGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                    {
                        BoolSettingValue enableSoftphoneCommunicationLinkValue = this.deviceSettings[enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        // After writing PC_AUDIO_BTN_ENABLED, the same value is stored as a local
                        // parameter under both product ids, but only when a preferred softphone
                        // change is also pending.
                        this.device.SetParameter((int)ParameterId.PC_AUDIO_BTN_ENABLED, enableSoftphoneCommunicationLinkValue.Value);
                        if (this.unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            this.device.SetLocalParameter(GO6470_UC_PID, (int)ParameterId.PC_AUDIO_BTN_ENABLED, enableSoftphoneCommunicationLinkValue.Value);
                            this.device.SetLocalParameter(GO6470_MS_PID, (int)ParameterId.PC_AUDIO_BTN_ENABLED, enableSoftphoneCommunicationLinkValue.Value);
                        }

                        this.unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);
                        // The plugin's ShowCommunicationLinkControl follows the written value and
                        // listeners are notified, whether or not the local copies were stored.
                        this.pluginDevice.ShowCommunicationLinkControl = enableSoftphoneCommunicationLinkValue.Value;
                        this.pluginDevice.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }

                    if (this.unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue tscClickToneLevelValue = this.deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        int tscClickToneLevelIndex = tscClickToneLevelValue.Values.IndexOf(tscClickToneLevelValue.Value);
                        // The list position is the TAP_VOLUME level, 0 for "Off" to 3 for "High".
                        this.device.SetParameter((int)ParameterId.TAP_VOLUME, tscClickToneLevelIndex);
                        this.unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(backlightLevelGuid))
                    {
                        ListSettingValue tscBacklightLevelValue = this.deviceSettings[backlightLevelGuid].Value as ListSettingValue;
                        int tscBacklightLevelIndex = tscBacklightLevelValue.Values.IndexOf(tscBacklightLevelValue.Value);
                        // The list position is zero-based while TSC_LIGHT starts at 1, so "3" at
                        // position 2 writes 3.
                        this.device.SetParameter((int)ParameterId.TSC_LIGHT, tscBacklightLevelIndex + 1);
                        this.unwrittenSettingIds.Remove(backlightLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(dimDelayGuid))
                    {
                        ListSettingValue tscDimDelayValue = this.deviceSettings[dimDelayGuid].Value as ListSettingValue;
                        int tscDimDelayIndex = tscDimDelayValue.Values.IndexOf(tscDimDelayValue.Value);
                        // The position selects the seconds value from the parallel array: "60" is
                        // position 3 and writes 60, and "Never dim" writes 0.
                        this.device.SetParameter((int)ParameterId.TSC_DIM_DELAY, this.dimDelaySettingValues[tscDimDelayIndex]);
                        this.unwrittenSettingIds.Remove(dimDelayGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(powerSaveModeGuid))
                    {
                        BoolSettingValue powerSaveModeValue = this.deviceSettings[powerSaveModeGuid].Value as BoolSettingValue;
                        bool powerSaveMode = powerSaveModeValue.Value;
                        // Written directly here; a wireless range edit in configuration mode below
                        // also writes POWER_SAVE_MODE, after this one.
                        this.device.SetParameter((int)ParameterId.POWER_SAVE_MODE, powerSaveMode);
                        this.unwrittenSettingIds.Remove(powerSaveModeGuid);
                    }
                    
                    // Softphone
                    if (this.unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue sftRingtCrescDelayValue = this.deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int sftRingtCrescDelayIndex = sftRingtCrescDelayValue.Values.IndexOf(sftRingtCrescDelayValue.Value);
                        // The position is written as the SFT_RING_VOL level.
                        this.device.SetParameter((int)ParameterId.SFT_RING_VOL, sftRingtCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(openPhoneLineOnUndockGuid))
                    {
                        BoolSettingValue openLinkOnUndock = this.deviceSettings[openPhoneLineOnUndockGuid].Value as BoolSettingValue;
                        // The softphone undock switch is written as a plain boolean, unlike the
                        // desk phone one, which uses a numeric value.
                        this.device.SetParameter((int)ParameterId.SFT_UNDOCK, openLinkOnUndock.Value);
                        this.unwrittenSettingIds.Remove(openPhoneLineOnUndockGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(enableWidebandAudioGuid))
                    {
                        BoolSettingValue widebandValue = this.deviceSettings[enableWidebandAudioGuid].Value as BoolSettingValue;
                        this.device.SetParameter((int)ParameterId.WIDEBAND, widebandValue.Value);
                        this.unwrittenSettingIds.Remove(enableWidebandAudioGuid);
                    }

                    // Deskphone
                    if (this.unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue dhRingtoneCrescDelayValue = this.deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int dhRingtoneCrescDelayIndex = dhRingtoneCrescDelayValue.Values.IndexOf(dhRingtoneCrescDelayValue.Value);
                        // The position is written as the DH_RING_VOL level.
                        this.device.SetParameter((int)ParameterId.DH_RING_VOL, dhRingtoneCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(deskphoneOpenPhoneOnUndockGuid))
                    {
                        BoolSettingValue openLinkOnUndock = this.deviceSettings[deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                        // Skips the write when the edit matches the last known device state. On
                        // writes 0x3F and off writes 0, and the written state becomes the new
                        // baseline; the pending id is cleared either way.
                        if (openLinkOnUndock.Value != this.deskphoneOpenLinkOnUndockInitialState)
                        {
                            this.device.SetParameter((int)ParameterId.DH_UNDOCK, openLinkOnUndock.Value ? 0x3F : 0x00);
                            this.deskphoneOpenLinkOnUndockInitialState = openLinkOnUndock.Value;
                        }

                        this.unwrittenSettingIds.Remove(deskphoneOpenPhoneOnUndockGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(micLevelGuid))
                    {
                        ListSettingValue micLevelValue = this.deviceSettings[micLevelGuid].Value as ListSettingValue;
                        int micLevelIndex = micLevelValue.Values.IndexOf(micLevelValue.Value);
                        // The position is written as the DH_MELLOW_LEVEL value.
                        this.device.SetParameter((int)ParameterId.DH_MELLOW_LEVEL, micLevelIndex);
                        this.unwrittenSettingIds.Remove(micLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(clearDialToneSwitchGuid))
                    {
                        ListSettingValue clearDialToneSwitchValue = this.deviceSettings[clearDialToneSwitchGuid].Value as ListSettingValue;
                        int clearDialToneSwitchIndex = clearDialToneSwitchValue.Values.IndexOf(clearDialToneSwitchValue.Value);
                        // Position 0 ("A") writes 1 and position 6 ("G") writes 7, the inverse of
                        // the refresh mapping.
                        this.device.SetParameter((int)ParameterId.DH_CLEAR_SWITCH, clearDialToneSwitchIndex + 1);
                        this.unwrittenSettingIds.Remove(clearDialToneSwitchGuid);
                    }

                    // Mobilephone
                    if (this.unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        ListSettingValue mhRingtCrescDelayValue = this.deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        int mhRingtCrescDelayIndex = mhRingtCrescDelayValue.Values.IndexOf(mhRingtCrescDelayValue.Value);
                        // The position is written as the MH_RING_VOL level.
                        this.device.SetParameter((int)ParameterId.MH_RING_VOL, mhRingtCrescDelayIndex);
                        this.unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }

                    // Configuration mode is needed for these edits or for turning off the setup
                    // wizard. If the device does not report ENTERING_CFG_ALLOWED, the thrown
                    // exception leaves all of these ids pending, while the direct writes above are
                    // already done and cleared.
                    if ((this.unwrittenSettingIds.Contains(languageGuid) || this.unwrittenSettingIds.Contains(wirelessRangeGuid)) ||
                        (this.unwrittenSettingIds.Contains(enableSoftphoneGuid) || 
                         this.unwrittenSettingIds.Contains(connectToDeskPhoneGuid) || 
                         this.unwrittenSettingIds.Contains(preferredSoftphoneGuid) || 
                         this.unwrittenSettingIds.Contains(hookLifterGuid)) ||
                        this.isSetupWizardShownOnTouchScreen)
                    {
                        Logger.Write("GO 6470: Entering configuration update mode");
                        if (!this.device.GetBooleanParameter((int)ParameterId.ENTERING_CFG_ALLOWED))
                        {
                            // This exception reaches the catch below with updateMode still false,
                            // so the finally block rebuilds the groups instead of sending
                            // END_CFG_UPDATE, and the exception is then rethrown.
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        // Set only after the permission check has passed, so END_CFG_UPDATE is
                        // sent only when the mode was entered.
                        updateMode = true;

                        // The softphone switch is handled before the preferred softphone: turning
                        // softphone support off drops a pending preferred softphone change, which
                        // is then not written.
                        if (this.unwrittenSettingIds.Contains(enableSoftphoneGuid))
                        {
                            BoolSettingValue sftEnableValue = this.deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                            bool sftEnable = sftEnableValue.Value;
                            this.device.SetParameter((int)ParameterId.SFT_ENABLE, sftEnable);
                            this.unwrittenSettingIds.Remove(enableSoftphoneGuid);

                            if (!sftEnable && this.unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                            {
                                this.unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                            }
                        }

                        // Likewise, turning the desk phone connection off drops a pending hook
                        // lifter change before it is written.
                        if (this.unwrittenSettingIds.Contains(connectToDeskPhoneGuid))
                        {
                            BoolSettingValue dhPresentValue = this.deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue;
                            bool dhPresent = dhPresentValue.Value;
                            this.device.SetParameter((int)ParameterId.DH_PRESENT, dhPresent);
                            this.unwrittenSettingIds.Remove(connectToDeskPhoneGuid);

                            if (!dhPresent && this.unwrittenSettingIds.Contains(hookLifterGuid))
                            {
                                this.unwrittenSettingIds.Remove(hookLifterGuid);
                            }
                        }

                        if (this.unwrittenSettingIds.Contains(languageGuid))
                        {
                            ListSettingValue tscLanguageValue = this.deviceSettings[languageGuid].Value as ListSettingValue;
                            int tscLanguageIndex = tscLanguageValue.Values.IndexOf(tscLanguageValue.Value);
                            // The selected name's position picks the device language id from the
                            // parallel array.
                            this.device.SetParameter((int)ParameterId.TSC_LANGUAGE, this.languageSettingValues[tscLanguageIndex]);
                            this.unwrittenSettingIds.Remove(languageGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(wirelessRangeGuid))
                        {
                            ListSettingValue wirelessRangeValue = this.deviceSettings[wirelessRangeGuid].Value as ListSettingValue;
                            int wirelessRangeIndex = wirelessRangeValue.Values.IndexOf(wirelessRangeValue.Value);
                            // Each case writes TX_POWER and POWER_SAVE_MODE: "Normal" and "Low"
                            // turn power save on, "Very low" turns it off. The TX_POWER write
                            // after the switch sets position plus one, so "Normal" ends at 1 and
                            // "Very low" at 3, which the refresh maps back to the same names.
                            switch (wirelessRangeIndex)
                            {
                                case 0:
                                    this.device.SetParameter((int)ParameterId.TX_POWER, 3);
                                    this.device.SetParameter((int)ParameterId.POWER_SAVE_MODE, true);
                                    break;
                                case 1:
                                    this.device.SetParameter((int)ParameterId.TX_POWER, 2);
                                    this.device.SetParameter((int)ParameterId.POWER_SAVE_MODE, true);
                                    break;
                                case 2:
                                    this.device.SetParameter((int)ParameterId.TX_POWER, 1);
                                    this.device.SetParameter((int)ParameterId.POWER_SAVE_MODE, false);
                                    break;
                            }

                            this.device.SetParameter((int)ParameterId.TX_POWER, wirelessRangeIndex + 1);
                            this.unwrittenSettingIds.Remove(wirelessRangeGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(hookLifterGuid))
                        {
                            ListSettingValue hookLifterTypeValue = this.deviceSettings[hookLifterGuid].Value as ListSettingValue;
                            int hookLifterTypeIndex = hookLifterTypeValue.Values.IndexOf(hookLifterTypeValue.Value);
                            // The selected name's position picks the device hook lifter code from
                            // the parallel array.
                            this.device.SetParameter((int)ParameterId.EHOOK_TYPE, this.hookLifterSettingValues[hookLifterTypeIndex]);
                            this.unwrittenSettingIds.Remove(hookLifterGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            ListSettingValue setting = this.deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            var selectedInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                            // Looks the selected name up in availableSoftphoneInfos; if no entry
                            // has that name, the standard softphone is used.
                            Guid selectedSoftphoneGuid = selectedInfo != null ? selectedInfo.Id : this.standardSoftphoneGuid;

                            // PREFERRED_SOFTPHONE receives the converted device code and
                            // TARGET_SOFTPHONE_GUID the GUID text.
                            this.device.SetParameter((int)ParameterId.PREFERRED_SOFTPHONE, this.ConvertSoftphoneGuidToPreferredSoftphoneId(selectedSoftphoneGuid));
                            this.device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());

                            // The GUID is also stored as a local parameter under the other product
                            // id, so both product ids hold the same target; any other product id
                            // gets no copy.
                            if (this.device.ProductId == GO6470_UC_PID)
                            {
                                this.device.SetLocalParameter(GO6470_MS_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                            }
                            else if (this.device.ProductId == GO6470_MS_PID)
                            {
                                this.device.SetLocalParameter(GO6470_UC_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                            }

                            // SoftphoneInFocus is set and notified every time here, whereas the
                            // refresh notifies only on change.
                            this.pluginDevice.SoftphoneInFocus = selectedSoftphoneGuid;
                            this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                            this.unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }

                        // Turn off touch screen setup wizard
                        if (this.isSetupWizardShownOnTouchScreen)
                        {
                            Logger.Write("GO 6470: Turn off touch screen setup wizard");
                            // Writing 2 is what makes a later refresh set
                            // isSetupWizardShownOnTouchScreen to false; the flag itself stays
                            // unchanged until then.
                            this.device.SetParameter((int)ParameterId.WIZARD_MODE, 2);
                        }
                    }

                    Logger.Write("GO 6470: ApplySettings done");
                }
                catch (Exception ex)
                {
                    // The failure is kept and rethrown after the finally block, so configuration
                    // mode is still ended first.
                    updateException = ex;
                    Logger.Write(string.Format("GO 6470: ApplySettings exception: {0}", ex));
                }
                finally
                {
                    try
                    {
                        // After configuration mode only END_CFG_UPDATE is sent and the groups are
                        // not rebuilt here; otherwise the groups are rebuilt and a "Settings"
                        // change is announced.
                        if (updateMode)
                        {
                            Logger.Write("GO 6470: Leaving configuration update mode");
                            this.device.SendCommand((int)ParameterId.END_CFG_UPDATE);
                        }
                        else
                        {
                            this.UpdateSettingsGroups();
                            this.pluginDevice.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here replaces any earlier one, so only the last exception
                        // reaches the caller.
                        updateException = ex;
                    }
                }

                if (updateException != null)
                {
                    // Rethrown after the finally block, still inside the lock.
                    throw updateException;
                }
            }
        }

        /// <inheritdoc />
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Records an edit in memory only; nothing reaches the device until ApplySettings or
            // Invoke. The entry keeps its metadata and gets the new value, and the groups are
            // rebuilt at the end.
            Logger.Write(string.Format("GO 6470: Change setting {0}", id));
            if (!this.deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("GO 6470: Setting '{0}' does not exist in the plugin", id));
                // Unknown ids are logged and ignored, with no pending entry added.
                return;
            }

            // Keeps each id once in the pending list, however often it is edited.
            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            Setting settings = this.deviceSettings[id];
            // A new Setting is stored because entries are replaced, not modified; name, help,
            // Enabled, protection, CanInvoke and the inclusion flag are copied from the old entry.
            this.deviceSettings[id] = new Setting(settings.Id, settings.Name, settings.HelpText, settings.Enabled, settings.IsProtected, settings.CanInvoke, settings.IncludeInConfigurationFile, newValue);
            
            if (id == clickToneLevelGuid)
            {
                ListSettingValue tscClickToneLevelValue = this.deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                // For the click tone and the three ringtone volumes, CanInvoke is recomputed from
                // the chosen text: every choice except "Off" can be invoked, and the entry is
                // stored again with that flag.
                this.clickToneLevelSettingCanInvoke = !tscClickToneLevelValue.Value.Equals("Off");
                this.deviceSettings[clickToneLevelGuid] = new Setting(settings.Id, settings.Name, settings.HelpText, settings.Enabled, settings.IsProtected, this.clickToneLevelSettingCanInvoke, settings.IncludeInConfigurationFile, newValue);
            }

            if (id == softphoneRingtoneVolumeGuid)
            {
                ListSettingValue sftRingtCrescDelayValue = this.deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.softphoneRingtoneVolumeCanInvoke = !sftRingtCrescDelayValue.Value.Equals("Off");
                this.deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(settings.Id, settings.Name, settings.HelpText, settings.Enabled, settings.IsProtected, this.softphoneRingtoneVolumeCanInvoke, settings.IncludeInConfigurationFile, newValue);
            }

            if (id == deskphoneRingtoneVolumeGuid)
            {
                ListSettingValue dhRingtoneCrescDelayValue = this.deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.deskphoneRingtoneVolumeCanInvoke = !dhRingtoneCrescDelayValue.Value.Equals("Off");
                this.deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(settings.Id, settings.Name, settings.HelpText, settings.Enabled, settings.IsProtected, this.deskphoneRingtoneVolumeCanInvoke, settings.IncludeInConfigurationFile, newValue);
            }

            if (id == mobileRingtoneVolumeGuid)
            {
                ListSettingValue mhRingtCrescDelayValue = this.deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                this.mobileRingtoneVolumeCanInvoke = !mhRingtCrescDelayValue.Value.Equals("Off");
                this.deviceSettings[mobileRingtoneVolumeGuid] = new Setting(settings.Id, settings.Name, settings.HelpText, settings.Enabled, settings.IsProtected, this.mobileRingtoneVolumeCanInvoke, settings.IncludeInConfigurationFile, newValue);
            }

            // Editing the softphone switch recomputes Enabled for each dependent softphone entry
            // as the new switch value and not protected. Values and the other flags are copied
            // unchanged.
            if (id == enableSoftphoneGuid)
            {
                BoolSettingValue sftEnableValue = this.deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue;
                bool sftEnable = sftEnableValue.Value;

                Setting setting = this.deviceSettings[softphoneRingtoneVolumeGuid];
                // Protection uses the password flag from the last refresh and the ids supplied by
                // the host.
                this.softphoneRingtoneVolumeSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.SFT_RING_VOL);
                this.deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.softphoneRingtoneVolumeSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[openPhoneLineOnUndockGuid];
                this.openPhoneLineOnUndockSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.SFT_UNDOCK);
                this.deviceSettings[openPhoneLineOnUndockGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.openPhoneLineOnUndockSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[enableWidebandAudioGuid];
                this.enableWidebandAudioSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.WIDEBAND);
                this.deviceSettings[enableWidebandAudioGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.enableWidebandAudioSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[preferredSoftphoneGuid];
                // For the preferred softphone, protection is checked against PREFERRED_SOFTPHONE.
                this.preferredSoftphoneSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.PREFERRED_SOFTPHONE);
                this.deviceSettings[preferredSoftphoneGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.preferredSoftphoneSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[pcAudioControlGuid];
                this.pcAudioControlControlSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.PC_AUDIO_ENABLED);
                this.deviceSettings[pcAudioControlGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.pcAudioControlControlSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[enableCommunicationLinkControlGuid];
                this.enableCommunicationLinkControlSettingEnabled = sftEnable && !this.IsParameterProtected((int)ParameterId.PC_AUDIO_BTN_ENABLED);
                this.deviceSettings[enableCommunicationLinkControlGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.enableCommunicationLinkControlSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);
            }

            // Editing the desk phone switch gates its dependent entries the same way, using each
            // entry's own parameter for the protection check.
            if (id == connectToDeskPhoneGuid)
            {
                BoolSettingValue dhPresentValue = this.deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue;
                bool dhPresent = dhPresentValue.Value;

                Setting setting = this.deviceSettings[deskphoneRingtoneVolumeGuid];
                this.deskphoneRingtoneVolumeSettingEnabled = dhPresent && !this.IsParameterProtected((int)ParameterId.DH_RING_VOL);
                this.deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.deskphoneRingtoneVolumeSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[deskphoneOpenPhoneOnUndockGuid];
                this.deskphoneOpenPhoneOnUndockSettingEnabled = dhPresent && !this.IsParameterProtected((int)ParameterId.DH_UNDOCK);
                this.deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.deskphoneOpenPhoneOnUndockSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[hookLifterGuid];
                this.hookLifterSettingEnabled = dhPresent && !this.IsParameterProtected((int)ParameterId.EHOOK_TYPE);
                this.deviceSettings[hookLifterGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.hookLifterSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[micLevelGuid];
                this.micLevelSettingEnabled = dhPresent && !this.IsParameterProtected((int)ParameterId.DH_MELLOW_LEVEL);
                this.deviceSettings[micLevelGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.micLevelSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);

                setting = this.deviceSettings[clearDialToneSwitchGuid];
                this.clearDialToneSwitchSettingEnabled = dhPresent && !this.IsParameterProtected((int)ParameterId.DH_CLEAR_SWITCH);
                this.deviceSettings[clearDialToneSwitchGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, this.clearDialToneSwitchSettingEnabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, setting.Value);
            }

            // Rebuilt so SettingsGroups returns the replaced Setting objects.
            this.UpdateSettingsGroups();
        }

        /// <inheritdoc />
        public override List<int> ProtectedParameterIds
        {
            // Merges the given ids into protectedParameterIds without duplicates; ids from earlier
            // calls are kept, so the set only grows. The effect shows on the next refresh or
            // switch edit, which call IsParameterProtected.
            set
            {
                foreach (var id in value)
                {
                    if (!this.protectedParameterIds.Contains(id))
                    {
                        this.protectedParameterIds.Add(id);
                    }
                }
            }
        }

        /// <inheritdoc />
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reflects the password check from the last refresh. Before any refresh the flag
                // is false, so reset is offered.
                return !this.isPasswordProtected;
            }
        }

        /// <inheritdoc />
        public override void ResetSettingsToDefaultValues()
        {
            // Requires permission to enter configuration mode and throws without it. With
            // permission, the PC audio button flag and target softphone GUID are reset and
            // mirrored to the other product id, a full factory reset is requested and polled, and
            // END_CFG_UPDATE is sent in a finally block.
            Logger.Write("GO 6470: Resetting settings to default values");
            try
            {
                if (this.device.GetBooleanParameter((int)ParameterId.ENTERING_CFG_ALLOWED))
                {
                    // These two parameters are written before the factory reset command, and the
                    // same two are set as local parameters under the other product id.
                    this.device.SetParameter((int)ParameterId.PC_AUDIO_BTN_ENABLED, false);

                    this.device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                    if(this.device.ProductId == GO6470_UC_PID)
                    {
                        this.device.SetLocalParameter(GO6470_MS_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        this.device.SetLocalParameter(GO6470_MS_PID, (int)ParameterId.PC_AUDIO_BTN_ENABLED, false);
                    }
                    else if(this.device.ProductId == GO6470_MS_PID)
                    {
                        this.device.SetLocalParameter(GO6470_UC_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        this.device.SetLocalParameter(GO6470_UC_PID, (int)ParameterId.PC_AUDIO_BTN_ENABLED, false);
                    }
                   
                    try
                    {
                        try
                        {
                            // Reset parameters to default values
                            this.device.SetParameter((int)ParameterId.FULL_FACTORY_RESET_COMMAND, 1);
                            // The reset command is written first, then FULL_FACTORY_RESET_COMMAND
                            // is polled every 500 ms while it reads 0. A read or write failure
                            // ends the wait silently, so END_CFG_UPDATE in the finally block still
                            // runs.
                            try
                            {
                                do
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                                while (this.device.GetIntegerParameter((int)ParameterId.FULL_FACTORY_RESET_COMMAND) == 0);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    finally
                    {
                        // Sent whether the reset and the poll succeeded or not, ending the
                        // configuration mode entered for the reset.
                        this.device.SendCommand((int)ParameterId.END_CFG_UPDATE);
                    }
                }
                else
                {
                    Logger.Write("GO 6470: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // Thrown without any write, so no configuration mode is left open.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged here, not the stack trace, before the exception is
                // rethrown.
                Logger.Write("GO 6470: ResetSettingsToDefaultValues exception: " + ex.Message);
                throw;
            }
        }

        /// <inheritdoc />
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            // Rebuilds the choice list as the standard entry, the host entries in their given
            // order, then the none entry. The device's target GUID is kept if it is in the new
            // list; otherwise a replacement is chosen and written. The preferred entry is rebuilt,
            // and PREFERRED_SOFTPHONE is updated in configuration mode when its converted code
            // differs.
            set
            {
                List<SoftphoneInfo> softphoneInfos = value;
                this.availableSoftphoneInfos.Clear();
                // New standard and none entries are created on every assignment, keeping the
                // standard entry first and the none entry last.
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                {
                    this.availableSoftphoneInfos.Add(softphoneInfo);
                }

                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName });
                
                try
                {
                    // Both values are read before any change, so spId is the device's code from
                    // before this setter and is compared with the final choice at the end.
                    string preferredSoftphone = this.device.GetStringParameter((int)ParameterId.TARGET_SOFTPHONE_GUID);
                    int spId = this.device.GetIntegerParameter((int)ParameterId.PREFERRED_SOFTPHONE);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(preferredSoftphone);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("GO 6470: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // An unparsable GUID leaves spGuid as Guid.Empty, which leads to choosing a
                    // replacement unless an entry has that id.
                    bool isCurrentSoftphoneInAvailableSoftphoneList = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    if (!isCurrentSoftphoneInAvailableSoftphoneList)
                    {
                        // For GO6470_MS_PID, the first entry flagged IsLyncSoftphone is chosen, or
                        // the standard softphone when there is none.
                        SoftphoneInfo currentUnifiedCommunicationSoftphone = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        if (this.device.ProductId == GO6470_MS_PID)
                        {
                            if (currentUnifiedCommunicationSoftphone != null)
                            {
                                spGuid = currentUnifiedCommunicationSoftphone.Id;
                            }
                            else
                            {
                                spGuid = this.standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // For other product ids, the first entry flagged IsSdkSoftphone wins.
                            // Otherwise an IsLyncSoftphone entry is chosen only when the host gave
                            // exactly one softphone; with more, the first host entry not flagged
                            // IsLyncSoftphone is taken. For the host list [A flagged
                            // IsLyncSoftphone, B], B is chosen; for [A] alone, A is chosen.
                            SoftphoneInfo currentUnifiedCommunicationSoftphoneSdk = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (currentUnifiedCommunicationSoftphoneSdk != null)
                            {
                                spGuid = currentUnifiedCommunicationSoftphoneSdk.Id;
                            }
                            else if (currentUnifiedCommunicationSoftphone != null && softphoneInfos.Count == 1)
                            {
                                spGuid = currentUnifiedCommunicationSoftphone.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                spGuid = Guid.Empty;
                                foreach (var unifiedCommunicationSoftphoneSdk in softphoneInfos)
                                {
                                    if (!unifiedCommunicationSoftphoneSdk.IsLyncSoftphone)
                                    {
                                        spGuid = unifiedCommunicationSoftphoneSdk.Id;
                                        break;
                                    }
                                }

                                // When every host entry is flagged IsLyncSoftphone, the flagged
                                // entry found earlier is used, and the standard softphone only
                                // when there is none.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (currentUnifiedCommunicationSoftphone != null)
                                    {
                                        spGuid = currentUnifiedCommunicationSoftphone.Id;
                                    }
                                    else
                                    {
                                        spGuid = this.standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // With no host softphones at all, the standard softphone is
                                // chosen.
                                spGuid = this.standardSoftphoneGuid;
                            }
                        }

                        // The replacement is written to the device and mirrored under the other
                        // product id, as ApplySettings does. A target that was already in the list
                        // is not rewritten.
                        this.device.SetParameter((int)ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        if (this.device.ProductId == GO6470_UC_PID)
                        {
                            this.device.SetLocalParameter(GO6470_MS_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                        else if (this.device.ProductId == GO6470_MS_PID)
                        {
                            this.device.SetLocalParameter(GO6470_UC_PID, (int)ParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                    }

                    // Rebuilds the preferred-softphone entry with the new choices and selection;
                    // its Enabled flag is the cached one from the last refresh or switch edit, and
                    // the groups are rebuilt so the host sees it.
                    List<string> preferredSoftphoneSettingGuidValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    SoftphoneInfo currentSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // A chosen GUID not in the list, which can only happen for a kept or
                    // replacement id that matches nothing, shows the standard entry at index 0.
                    string currentVoipSoftphoneName = (currentSoftphone != null) ? currentSoftphone.Name : this.availableSoftphoneInfos[0].Name;
                    this.deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, currentVoipSoftphoneName));
                    this.UpdateSettingsGroups();

                    // Writes PREFERRED_SOFTPHONE only if the code for the chosen GUID differs from
                    // the one read earlier, and this write alone goes through configuration mode.
                    int frameworkSpId = this.ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                    if (frameworkSpId != spId)
                    {
                        Logger.Write(string.Format("GO 6470: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", spId, frameworkSpId));
                        if (this.device.GetBooleanParameter((int)ParameterId.ENTERING_CFG_ALLOWED))
                        {
                            try
                            {
                                this.device.SetParameter((int)ParameterId.PREFERRED_SOFTPHONE, frameworkSpId);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("GO 6470: Exception setting PREFERRED_SOFTPHONE: " + ex);
                            }

                            // Sent even when the write above failed, so the configuration mode
                            // entered here is always ended.
                            this.device.SendCommand((int)ParameterId.END_CFG_UPDATE);
                        }
                        else
                        {
                            // Without permission nothing is written and the device keeps its
                            // earlier code.
                            Logger.Write("GO 6470: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures from this point are logged and not passed to the caller; the list
                    // rebuilt above stays in effect.
                    Logger.Write("GO 6470: Exception during initialization of preferred softphone: " + ex);
                }
            }
        }

        /// <summary>
        /// Recreates all six groups from the current deviceSettings. Every Guid it reads must be
        /// present, or the dictionary lookup throws, which is why the constructor fills every key
        /// before its first call.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            var headsetSettings = new List<Setting>
            {
                this.deviceSettings[toneSettingGuid],
                this.deviceSettings[voiceAnnouncementsGuid],
                this.deviceSettings[intelliToneGuid],
                this.deviceSettings[enableMuteReminderGuid],
                this.deviceSettings[enableTouchVolumeGuid],
                this.deviceSettings[enableTouchMuteControlGuid],
                this.deviceSettings[disconnectHeadsetControlGuid]
            };

            this.headsetGroup = new SettingsGroup(headsetGroupGuid, headsetGroupName, null, true, headsetSettings);

            var baseSettings = new List<Setting>
            {
                this.deviceSettings[clickToneLevelGuid],
                this.deviceSettings[backlightLevelGuid],
                this.deviceSettings[dimDelayGuid],
                this.deviceSettings[langPackGuid],
                this.deviceSettings[languageGuid]
            };

            // The base group takes wireless range when servicePackLevel is above zero and power
            // save mode otherwise, so only one of the two is ever shown.
            baseSettings.Add(this.servicePackLevel > 0 ? this.deviceSettings[wirelessRangeGuid] : this.deviceSettings[powerSaveModeGuid]);
            this.baseGroup = new SettingsGroup(baseGroupGuid, baseGroupName, null, false, baseSettings);

            var softphoneSettings = new List<Setting>
            {
                this.deviceSettings[enableSoftphoneGuid],
                this.deviceSettings[preferredSoftphoneGuid],
                this.deviceSettings[openPhoneLineOnUndockGuid],
                this.deviceSettings[enableWidebandAudioGuid],
                this.deviceSettings[softphoneRingtoneVolumeGuid],
                this.deviceSettings[pcAudioControlGuid],
                this.deviceSettings[enableCommunicationLinkControlGuid],
            };

            this.softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, softphoneSettings);

            var deskphoneSettings = new List<Setting>
            {
                this.deviceSettings[connectToDeskPhoneGuid],
                this.deviceSettings[deskphoneRingtoneVolumeGuid],
                this.deviceSettings[hookLifterGuid],
                this.deviceSettings[clearDialToneSwitchGuid],
                this.deviceSettings[micLevelGuid],
                this.deviceSettings[deskphoneOpenPhoneOnUndockGuid]
            };

            this.deskphoneGroup = new SettingsGroup(deskphoneGroupGuid, deskphoneGroupName, null, false, deskphoneSettings);

            var mobilephoneSettings = new List<Setting>
            {
                this.deviceSettings[mobileRingtoneVolumeGuid],
                this.deviceSettings[pairedMobilePhoneGuid],
            };

            this.mobilephoneGroup = new SettingsGroup(mobilephoneGroupGuid, mobilephoneGroupName, null, false, mobilephoneSettings);

            var productInfoSettings = new List<Setting>
            {
                this.deviceSettings[audioNameGuid],
                this.deviceSettings[fwVersionGuid],
                this.deviceSettings[lyncCompliantGuid],
                this.deviceSettings[skuNoGuid]
            };

            this.productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, productInfoSettings);
        }

        /// <summary>
        /// Maps a softphone GUID to the device code: standard gives 0xFF, none gives 0x8, a listed
        /// host softphone gives its GnpPreferredSoftphoneId, and a GUID matching no entry keeps the
        /// initial 0xFF.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            // The lookup uses the current availableSoftphoneInfos, so a host softphone is only
            // known after the AvailableSoftphones setter has added it.
            SoftphoneInfo currentSoftphone = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            int spId = 0xFF;
            if (spGuid.Equals(this.standardSoftphoneGuid))
            {
                spId = 0xFF;
            }
            else if (spGuid.Equals(this.noneSoftphoneGuid))
            {
                spId = 0x8;
            }
            else if (currentSoftphone != null)
            {
                spId = currentSoftphone.GnpPreferredSoftphoneId;
            }

            // The check uses the list read in the constructor; if that list is empty, every result
            // becomes the GS SDK code.
            if (!this.supportedSoftphoneIds.Contains(spId))
            {
                // Override preferred softphone with GS SDK, if current one are not supported on this base
                spId = (int)PreferredSoftphoneId.GNP_PREFERRED_SOFTPHONE_GS_SDK;
            }

            return spId;
        }

        /// <summary>
        /// Recomputes isPasswordProtected on every refresh: it is reset to false, then set to true
        /// as soon as any byte of PASSWORD_USER is non-zero. A read failure, including a null
        /// array, leaves it false.
        /// </summary>
        private void CheckForPassword()
        {
            this.isPasswordProtected = false;
            try
            {
                byte[] rawPassword = this.device.GetByteArrayParameter((int)ParameterId.PASSWORD_USER);
                foreach (byte b in rawPassword)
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
        /// A parameter counts as protected when the host listed it, or when a password is set and
        /// the id is in passwordProtectedIds. The password part reflects the last CheckForPassword,
        /// so it is only current after a refresh.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId) || (isPasswordProtected && passwordProtectedIds.Contains(parameterId));
        }
    }
}
