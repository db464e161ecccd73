/*
 * Exposes a device's headset, base, softphone, desk phone, mobile phone and product options as
 * grouped Setting objects and moves their values to and from numbered device parameters. The
 * constructor reads fixed device facts and seeds a placeholder Setting for every id.
 * UpdateSettingsFromDevice then replaces each entry with the device value, its protection and an
 * Enabled flag tied to the matching master toggle. SetSetting stores edits and queues their ids,
 * ApplySettings writes the queued ids (some only inside the device's configuration mode), and
 * Invoke writes and triggers one volume level. Every change builds a new Setting, so
 * UpdateSettingsGroups must run afterwards for SettingsGroups to hand out current objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace PRO94X0Family
{
    /// <summary>
    /// Implements the SettingsBase overrides for one device: the IDevice handle and the cached
    /// Setting objects live side by side in this instance, and every public member reads or
    /// replaces entries in deviceSettings by their Guid key.
    /// </summary>
    internal class SettingsPerformanceAdvancedVP3 : SettingsBase
    {
        /// <summary>
        /// Product ids of three sibling variants. ApplySettings, ResetSettingsToDefaultValues and
        /// the AvailableSoftphones setter compare device.ProductId with them and copy
        /// TARGET_SOFTPHONE_GUID, and sometimes HOST_COMMUNICATION_LINK_CONTROL, to the ids it does
        /// not match through SetLocalParameter, so all three hold the same value.
        /// </summary>
        private const int ADVANCED_PERFORMANCE_UC_PID = 0x1041;
        private const int ADVANCED_PERFORMANCE_MS_PID = 0x1042;
        private const int ADVANCED_PERFORMANCE_NO_AUDIO_PID = 0x1043;
        /// <summary>
        /// Hook lifter type value that marks automatic detection. The constructor filters it out of
        /// the selectable hook lifter list and uses it only to set supportsAutoEhookDetection;
        /// UpdateSettingsFromDevice treats a PHONE_EHOOK_PROTOCOL read of this value as "auto on";
        /// ApplySettings writes it when the auto detection box is checked.
        /// </summary>
        private const int GNP_EHOOK_TYPE_AUTO = 8;

        // Device parameter ids
        private const int HSET_NAME = 4;
        /// <summary>
        /// Byte array read once in the constructor: byte 0 becomes valuePackLevel, byte 1
        /// servicePackLevel, and the whole array is passed on to build the firmware version suffix.
        /// </summary>
        private const int VALUE_SERVICE_PACK = 3500;
        /// <summary>
        /// Byte array read once in the constructor; only its first two bytes are compared to set
        /// isDolphinAdvancedVariant.
        /// </summary>
        private const int DEVICE_PID = 3508;
        /// <summary>
        /// Byte array with a leading result byte followed by a null-terminated UTF-8 name; parsed
        /// in UpdateSettingsFromDevice only when mobile connections are on.
        /// </summary>
        private const int BONDED_MOBILE_INFORMATION = 3509;
        private const int PC_AUDIO = 4006;
        private const int T_DIMMERINTELLITONELEVEL = 5004;
        private const int ENABLE_SOFTPHONE_WIDEBAND = 5006;
        private const int ENABLE_PHONE_WIDEBAND = 5008;
        /// <summary>
        /// Its integer value is used directly as an index into toneSettingValueNames, and
        /// ApplySettings writes back the index of the chosen name.
        /// </summary>
        private const int T_DIMMER_MODE = 5009;
        private const int TOUCHSCREEN_CLICK_VOL = 5010;
        private const int TOUCHSCREEN_DIMMER_TIMER = 5011;
        private const int TOUCHSCREEN_BACKLIGHT = 5012;
        private const int GNP_RING_VOLUME_SETTING = 5013;
        private const int GNP_RINGTONE_VOLUME_SETTING = 5014;
        private const int MOBILE_RINGTONE_VOLUME = 5015;
        /// <summary>
        /// Read by CheckForPassword; the bytes decide isPasswordProtected, which widens
        /// IsParameterProtected to the ids in passwordProtectedIds.
        /// </summary>
        private const int SET_CONFIGURATION_PASSWORD = 5016;
        private const int ENABLE_SOFTPHONE = 5017;
        private const int ENABLE_PHONE = 5018;
        private const int PHONE_EHOOK_PROTOCOL = 5019;
        private const int PHONE_CLEARDIALTONE_SWITCH = 5020;
        private const int PHONE_MIC_VOLUME = 5021;
        private const int NOTIFY_BEEPS = 5022;
        private const int TOUCHSCREEN_LANGUAGE = 5023;
        private const int LANGUAGE_PACK_REGION = 5024;
        private const int TOUCHSCREEN_LANGUAGES = 5027;
        /// <summary>
        /// Reading this boolean asks the device for configuration mode. A false result means the
        /// request was refused, and callers then throw or log instead of writing; each granted
        /// request is closed by sending APPLY_CONFIGURATION.
        /// </summary>
        private const int CONFIGURATION_MODE_REQUEST = 5028;
        /// <summary>
        /// Command that closes a granted configuration mode; sent by ApplySettings,
        /// ResetSettingsToDefaultValues and the AvailableSoftphones setter after their writes.
        /// </summary>
        private const int APPLY_CONFIGURATION = 5029;
        private const int WIRELESS_RANGE = 5035;
        /// <summary>
        /// Byte array laid out as a count byte followed by one type byte per entry; parsed in the
        /// constructor into the hook lifter lists.
        /// </summary>
        private const int SUPPORTED_EHOOK_TYPES = 5036;
        private const int ENABLE_MOBILE = 5037;
        /// <summary>
        /// Integer read at the end of UpdateSettingsFromDevice; any value other than 2 sets
        /// isSetupWizardShownOnTouchScreen, and ApplySettings writes 2 inside configuration mode.
        /// </summary>
        private const int UI_WIZARD_STATE = 5038;
        /// <summary>
        /// The three APPLY_RINGTONE_VOLUME_* commands and APPLY_TOUCHSCREEN_CLICK_VOL are sent only
        /// by Invoke, after any pending level for the same setting has been written.
        /// </summary>
        private const int APPLY_RINGTONE_VOLUME_SOFTPHONE = 5039;
        private const int APPLY_RINGTONE_VOLUME_DESKPHONE = 5040;
        private const int APPLY_RINGTONE_VOLUME_MOBILE = 5041;
        private const int APPLY_TOUCHSCREEN_CLICK_VOL = 5042;
        private const int ENABLED_DECT_REGION = 5046;
        private const int ENABLE_CALLRECORDING = 5047;
        /// <summary>
        /// Written with 1 by ResetSettingsToDefaultValues, which then polls the same id until it
        /// reads non-zero.
        /// </summary>
        private const int RESET_PARAMETERS = 5048;
        private const int HSET_PROD_NO = 5050;
        private const int GNP_MIC_REMIND_DURATION = 5051;
        private const int GNP_PHONE_LINE_AUDIO_UNDOCK = 5054;
        private const int GNP_DIRECT_LINK_AUDIO_UNDOCK = 5055;
        /// <summary>
        /// Numeric form of the preferred softphone, produced by
        /// ConvertSoftphoneGuidToPreferredSoftphoneId and written next to the string form in
        /// TARGET_SOFTPHONE_GUID.
        /// </summary>
        private const int PREFERRED_SOFTPHONE = 5057;
        private const int DETECTED_EHOOK_TYPE = 5058;
        /// <summary>
        /// Byte array with a count byte followed by one softphone id per byte; it fills
        /// supportedSoftphoneIds, the set of numeric ids the device accepts.
        /// </summary>
        private const int SUPPORTED_SOFTPHONES = 5059;
        private const int HS_CONFERENCE_MODE = 5060;
        private const int ENABLE_RINGINHS = 5061;
        private const int WPL_ALERT_ENABLE_RINGTONE = 5062;
        private const int PLC_ALERT_ENABLE_RINGTONE = 5063;
        /// <summary>
        /// Bit field shared by two settings: bit 1 drives the volume touch control entry and bit 0
        /// the mute touch control entry; ApplySettings keeps the remaining bits as read from the
        /// device.
        /// </summary>
        private const int ENABLE_TOUCH_CONTROLS = 5066;
        private const int ACCEPT_INCOMING_CALL_ON_UNDOCK = 5089;
        private const int COMFORT_NOISE_LEVEL = 5091;
        private const int ENABLE_CALLPRIORITY = 5092;
        private const int ENABLE_CALLMERGING = 5093;
        private const int ENABLE_HSCONFERENCE = 5094;
        private const int HOST_COMMUNICATION_LINK_CONTROL = 10004;
        /// <summary>
        /// String parameter holding a GUID in text form; parsed with new Guid, and a failed parse
        /// is logged and treated as Guid.Empty.
        /// </summary>
        private const int TARGET_SOFTPHONE_GUID = 10005;

        /// <summary>
        /// All parameter reads and writes go through this handle, while the presence check in
        /// UpdateSettingsFromDevice and ApplySettings looks at pluginWrapper.device instead.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Supplies deviceAccessLock, the device presence check, SoftphoneInFocus,
        /// ShowCommunicationLinkControl and NotifyPropertyChanged to the methods below.
        /// </summary>
        private readonly IPluginWrapper pluginWrapper;

        // Current setting for each id and a list of ids not written to device yet
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// SetSetting adds each edited id once; ApplySettings and Invoke remove an id right after
        /// its write returns, so ids whose write failed or was not reached stay queued;
        /// UpdateSettingsFromDevice clears the list, dropping pending edits. HasUnsavedChanges only
        /// tests whether it is non-empty.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;        // changes not applied yet

        // Supported softphones
        private readonly List<int> supportedSoftphoneIds;

        // Device specific features
        private readonly bool supportsAutoEhookDetection;
        /// <summary>
        /// Set only in the constructor. When false, the clear dial-tone switch and the three mobile
        /// phone entries are never created, so the code touches those keys only under this flag or
        /// after SetSetting has confirmed the id exists.
        /// </summary>
        private readonly bool isDolphinAdvancedVariant;

        // VALUE_PACK: Features that were added in later value packs
        private readonly int valuePackLevel;
        // SERVICE_PACK: Features that were added in later service packs
        private readonly int servicePackLevel;

        // Setting if deskphone connection shall be opened when the headset is lifted from the base
        private bool deskphoneOpenLinkOnUndockInitialState;
        // Setting if the touch screen is displaying the setup wizard 
        private bool isSetupWizardShownOnTouchScreen;
        // Setting if password protected parameters can be written.
        private bool isPasswordProtected;
        // Individual parameters that can be write protected without a password.
        private List<int> protectedParameterIds;
        // password protected parameter IDs
        private readonly int[] passwordProtectedIds = 
        {
            5004, // T_DIMMERINTELLITONELEVEL
            5035, // WIRELESS_RANGE
            5047, // ENABLE_CALLRECORDING
            5094, // ENABLE_HSCONFERENCE
            5017, // ENABLE_SOFTPHONE
            5006, // ENABLE_SOFTPHONE_WIDEBAND
            5018, // ENABLE_PHONE
            5020, // PHONE_CLEARDIALTONE_SWITCH
            5008, // ENABLE_PHONE_WIDEBAND
            5019, // PHONE_EHOOK_PROTOCOL
            5021, // PHONE_MIC_VOLUME
            5061, // ENABLE_RINGINHS
            4006, // PC_AUDIO
        };

        /// <summary>
        /// Display names of the two built-in softphone choices. The preferred softphone setting
        /// stores a display name, so ApplySettings maps the chosen name back to an Id by string
        /// comparison with these entries.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName = "None (Audio only)";
        /// <summary>
        /// Choices for the preferred softphone. It starts with the two built-in entries, and the
        /// AvailableSoftphones setter rebuilds it as the standard entry, then the third-party
        /// entries, then the none entry; index 0 is therefore always the standard softphone, which
        /// UpdateSettingsFromDevice and the setter use as the fallback selection.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos = new List<SoftphoneInfo>()
        {
            new SoftphoneInfo(){Id=standardSoftphoneGuid, Name=standardSoftphoneName},
            new SoftphoneInfo(){Id=noneSoftphoneGuid, Name=noneSoftphoneName}
        };

        // Product Information
        private const string productInfoGroupName = "Product Information";
        /// <summary>
        /// Each group field is rebuilt by UpdateSettingsGroups from the Setting objects current at
        /// that moment; all are null until the constructor's final call.
        /// </summary>
        private SettingsGroup productInfoGroup;
        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");
        // Setting names
        private const string audioNameName = "Windows audio device name";
        private const string fwVersionName = "Firmware version";
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string skuNoName = "Part number";
        private const string dectRegionName = "DECT region";
        // Help strings
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private const string skuNoHelp = "Stock keeping unit number.";
        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";
        // GUIDs
        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");
        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");
        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");
        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        // Headset
        private const string headsetGroupName = "Headset";
        private SettingsGroup headsetGroup;
        // Setting names
        private const string toneSettingName = "Tone setting";
        private const string voiceAnnouncementsSettingName = "Voice announcements";
        private const string intelliToneSettingName = "Audio protection (IntelliTone)";
        private const string enableRingtoneInHeadsetSettingName = "Ringtone in headset";
        private const string enableMuteReminderSettingName = "Mute reminder tone";
        private const string enableTouchVolumeControlSettingName = "Headset volume touch control";
        private const string enableTouchMuteControlSettingName = "Headset mute touch control";
        // Help strings
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private const string voiceAnnouncementsSettingHelp = "Select which type of sound prompt you will hear when changing target phone (e.g. when you change from talking on your desk phone to talking on your softphone). \'English voice\' will announce which phone has been selected. \'Tone signal\' will play a melody (high-pitched melody for desk phone, and low-pitched melody for softphone).";
        private const string intelliToneSettingHelp = "Select a hearing protection level that matches the number of hours you spend using the headset each day. Fenlario headsets provide these levels of hearing protection through a system called IntelliTone. All IntelliTone levels additionally provide PeakStop protection, which automatically suppresses sudden loud sounds, protecting your ears from acoustic shock.";
        private const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls.";
        private const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private const string enableTouchVolumeControlSettingHelp = "Enable or disable volume touch control on the headset.";
        private const string enableTouchMuteControlSettingHelp = "Enable or disable mute touch control on the headset.";
        // GUIDs
        static private readonly Guid toneSettingGuid = new Guid("855BABC3-C19C-4DF4-9A13-2D3293645A54");
        static private readonly Guid voiceAnnouncementsGuid = new Guid("14ED7C4D-0AA4-4FBD-9753-C975FEFC5B7A");
        static private readonly Guid intelliToneGuid = new Guid("BE86655B-E2E2-4756-B521-561D30FDD247");
        static private readonly Guid enableRingtoneInHeadsetGuid = new Guid("9C21D83E-A22D-4378-A371-32AD52E848AB");
        static private readonly Guid enableMuteReminderGuid = new Guid("05229980-0D06-4477-B96D-D71C771A8DF7");
        static private readonly Guid enableTouchVolumeGuid = new Guid("018E20E5-94DC-4A10-BB83-5A489E2D0F67");
        static private readonly Guid enableTouchMuteControlGuid = new Guid("3BB66CF4-1F43-4E0C-93A0-D678BECE521B");
        // Current setting for each setting
        private bool toneSettingEnabled;
        /// <summary>
        /// The position of each name equals the T_DIMMER_MODE value: a device value of 1 shows
        /// "Bass", and choosing "Treble" writes 2.
        /// </summary>
        private readonly string[] toneSettingValueNames = 
        { 
            "Normal", 
            "Bass", 
            "Treble" 
        };
        /// <summary>
        /// Each *Enabled field is recomputed as "not protected", combined with its master toggle
        /// for dependent settings, in UpdateSettingsFromDevice or SetSetting. These fields start
        /// false, so the constructor's placeholders for editable settings begin disabled.
        /// </summary>
        private bool voiceAnnouncementsSettingEnabled;
        /// <summary>
        /// Index 0 corresponds to NOTIFY_BEEPS reading true and index 1 to false; ApplySettings
        /// writes true only when index 0 is chosen.
        /// </summary>
        private readonly string[] voiceAnnouncementsSettingValueNames = 
        { 
            "English voice", 
            "Tone signal" 
        };
        private bool intelliToneSettingEnabled;
        /// <summary>
        /// The T_DIMMERINTELLITONELEVEL value is the index into these five names, so the device
        /// value must lie in 0..4.
        /// </summary>
        private readonly string[] intelliToneSettingValueNames = 
        { 
            "Basic protection against sound spikes",
            "Level 1: Less than 4 hours talk time a day", 
            "Level 2: 4 to 8 hours talk time a day", 
            "Level 3: More than 8 hours talk time a day",
            "Level 4: Australian TT4 standard"
        };
        private bool enableRingtoneInHeadsetSettingEnabled;
        private bool enableMuteReminderSettingEnabled;
        private bool enableTouchVolumeControlSettingEnabled;
        private bool enableTouchMuteControlSettingEnabled;

        // Base
        private const string baseGroupName = "Base";
        private SettingsGroup baseGroup;
        private readonly Guid baseGroupGuid = new Guid("63ED11EF-C60A-442A-B0D5-AA24273842EB");
        // Setting names
        private const string acceptIncomingCallOnUndockName = "Accept incoming calls on undock";
        private const string clickToneLevelSettingName = "Touch screen click tone volume";
        private const string backlightLevelSettingName = "Touch screen backlight level";
        private const string dimDelaySettingName = "Touch screen dimmer delay";
        private const string langPackName = "Touch screen language pack";
        private const string languageSettingName = "Touch screen language";
        private const string wirelessRangeSettingName = "Wireless range";
        private const string enableRecordingSettingName = "Call recording";
        private const string enableCallMergingSettingName = "Call merging";
        private const string callPrioritySettingName = "Call priority";
        private const string enableHeadsetConferencingSettingName = "Headset conferencing";
        private const string headsetConferencingSettingName = "Headset conference mode";
        // Setting help texts
        private const string acceptIncomingCallOnUndockHelp = "Accept calls when the headset is lifted from the base.";
        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the touch screen.";
        private const string backlightLevelSettingHelp = "Select the brightness level for the touch screen.";
        private const string dimDelaySettingHelp = "Select the dimming (in seconds) delay for the touch screen (after a period of inactivity). The touch screen will brighten when touched or when there is an incoming call.";
        private const string langPackHelp = "Language pack. NOTE: The language pack can only be changed by a firmware update.";
        private const string languageSettingHelp = "Select which language is displayed on the touch screen.";
        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        /// <summary>
        /// Used together with wirelessRangeWithUltraLowSettingValueNames when
        /// HasUltraLowWirelessRange is true; both choices must follow the same firmware test so the
        /// help matches the list.
        /// </summary>
        private const string wirelessRangeWithUltraLowSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low', 'Very low' or 'Ultra low'.";
        private const string enableRecordingSettingHelp = "When enabled, audio from calls on mobile phones or desk phones will be forwarded to PC. Additional software is required to handle the recording; the recording is not done by Fenlario Direct. You can, for example, use the Sound Recorder application in Windows.";
        private const string enableCallMergingSettingHelp = "Select if the product shall support call merging. If call merging is supported, ongoing calls can be merged so all participants in the calls can hear each other. A button will appear on the touch screen when calls are ready to be merged.";
        private const string callPrioritySettingHelp = "Select a call priority when you have an incoming call and you are already on a call. \'Active call priority\' continues the active call and place the new call on hold. \'New call priority\' continues the new call and place the active call on hold. This feature only works when the new call is initiated or answered on the phone, and not on the headset.";
        private const string enableHeadsetConferencingSettingHelp = "Enable or disable headset conferencing mode (connecting multiple headsets to the same call). The new headset will need to be docked in the cradle. After docking, a tone will be heard in the primary headset. Tap the Multi-function button on the primary headset to accept the new headset into the conference call.";
        private const string headsetConferencingSettingHelp = "Select a headset conference mode. The default mode will end a headset conference when the call ends. In permanent mode, the conference is not terminated when a call ends; only docking the primary headset or disconnection from all secondary headsets will end the conference.";
        // GUIDs
        static private readonly Guid clickToneLevelGuid = new Guid("8342C509-374D-4D06-9496-381C5BA81E11");
        static private readonly Guid backlightLevelGuid = new Guid("9AA63BED-B18E-432D-BA30-4D0C56968794");
        static private readonly Guid dimDelayGuid = new Guid("F7BE12CE-E76A-424F-A941-BF97669E3A64");
        static private readonly Guid langPackGuid = new Guid("6C121ED6-0351-43F9-B2E3-D8B661513852");
        static private readonly Guid languageGuid = new Guid("666FBF2D-EFDC-476D-8A72-49DB229D77B7");
        static private readonly Guid acceptIncomingCallOnUndockGuid = new Guid("D4C27D35-66CD-4DE2-A683-B85C8CFD6FD5");
        static private readonly Guid wirelessRangeGuid = new Guid("946C09C1-05D7-4D54-96AB-F3735C4E017D");
        static private readonly Guid enableRecordingGuid = new Guid("E2B459C3-7D0C-4462-A462-B3E9A23BB2E2");
        static private readonly Guid enableCallMergingGuid = new Guid("3F1FF68C-CFB7-4E0C-AE5C-58C356F05063");
        static private readonly Guid callPriorityGuid = new Guid("46872331-D21F-4FA8-ACA5-146859FA3C91");
        static private readonly Guid enableHeadsetConferencingGuid = new Guid("3B9BFABA-1C37-45A2-83C0-A3E56D85CAD0");
        static private readonly Guid headsetConferencingGuid = new Guid("4E0912E5-EB51-4172-AB5A-72D2F575D001");
        // Current setting for each setting
        private bool clickToneLevelSettingEnabled;
        /// <summary>
        /// True when the selected click tone level is not the first entry. UpdateSettingsFromDevice
        /// derives it from a non-zero device value and SetSetting from the chosen name not being
        /// "Off"; it is then passed into the rebuilt Setting.
        /// </summary>
        private bool clickToneLevelSettingCanInvoke;
        /// <summary>
        /// The TOUCHSCREEN_CLICK_VOL value is the index into these names (0..3), and both Invoke
        /// and ApplySettings write back the chosen index.
        /// </summary>
        private readonly string[] clickToneLevelSettingValueNames = 
        { 
            "Off", 
            "Low", 
            "Medium", 
            "High" 
        };
        private bool backlightLevelSettingEnabled;
        /// <summary>
        /// The device value is 1-based: a TOUCHSCREEN_BACKLIGHT value v selects entry v-1, and
        /// ApplySettings writes index+1, so 1 maps to "1 (Darkest)" and 10 to "10 (Brightest)".
        /// </summary>
        private readonly string[] backlightLevelSettingValueNames = 
        { 
            "1 (Darkest)", 
            "2", 
            "3", 
            "4", 
            "5", 
            "6", 
            "7", 
            "8", 
            "9", 
            "10 (Brightest)" 
        };
        private bool dimDelaySettingEnabled;
        /// <summary>
        /// Display names paired by position with dimDelaySettingValues; entry 0 pairs with 0
        /// seconds.
        /// </summary>
        private readonly string[] dimDelaySettingValueNames = 
        { 
            "Never dim", 
            "10", 
            "30", 
            "60", 
            "90", 
            "120" 
        };
        /// <summary>
        /// Seconds written to TOUCHSCREEN_DIMMER_TIMER for each entry of dimDelaySettingValueNames,
        /// in the same order. A device value that falls between entries is rounded to the nearest
        /// one on read.
        /// </summary>
        private readonly int[] dimDelaySettingValues = { 0, 10, 30, 60, 90, 120 };
        private bool languageSettingEnabled;
        /// <summary>
        /// Filled in the constructor from TOUCHSCREEN_LANGUAGES in step with languageSettingValues.
        /// It stays empty when that read fails or returns nothing, and the language setting then
        /// has no entries and an empty selection.
        /// </summary>
        private readonly string[] languageSettingValueNames;
        /// <summary>
        /// Device language codes, one per name in languageSettingValueNames.
        /// UpdateSettingsFromDevice finds the device code's position here, and ApplySettings writes
        /// the code at the chosen name's position.
        /// </summary>
        private readonly int[] languageSettingValues;
        private bool acceptIncomingCallOnUndockEnabled;
        /// <summary>
        /// WIRELESS_RANGE is 1-based: value 1 shows "Normal" and 3 shows "Very low"; ApplySettings
        /// writes index+1.
        /// </summary>
        private readonly string[] wirelessRangeSettingValueNames = 
        { 
            "Normal", 
            "Low", 
            "Very low" 
        };
        /// <summary>
        /// Same 1-based mapping with a fourth entry, so a device value of 4 is only displayable
        /// when this list is in use.
        /// </summary>
        private readonly string[] wirelessRangeWithUltraLowSettingValueNames = 
        { 
            "Normal", 
            "Low", 
            "Very low", 
            "Ultra low" 
        };
        private bool wirelessRangeSettingEnabled;
        private bool enableRecordingSettingEnabled;
        private bool enableCallMergingSettingEnabled;
        private bool callPrioritySettingEnabled;
        /// <summary>
        /// ENABLE_CALLPRIORITY reading true selects index 0; ApplySettings writes true only for
        /// index 0.
        /// </summary>
        private readonly string[] callPrioritySettingValueNames = 
        { 
            "Active call priority",
            "New call priority"
        };
        private bool enableHeadsetConferencingSettingEnabled;
        private bool headsetConferencingSettingEnabled;
        /// <summary>
        /// HS_CONFERENCE_MODE reading true selects index 0; ApplySettings writes true only for
        /// index 0.
        /// </summary>
        private readonly string[] headsetConferencingSettingValueNames = 
        { 
            "End headset conference after each call",
            "End headset conference when primary headset is docked"
        };

        // Softphone
        private const string softphoneGroupName = "Softphone (PC)";
        private SettingsGroup softphoneGroup;
        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");
        // Setting names
        private const string enableSoftphoneSettingName = "Connect to softphone (PC)";
        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";
        private const string enableWidebandAudioSettingName = "PC wideband audio";
        private const string enableComfortNoiseSettingName = "Comfort noise";
        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string pcAudioControlSettingName = "PC audio";
        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        // Setting help texts
        private const string enableSoftphoneSettingHelp = "Enable or disable softphone support. When disabled the device cannot play audio from the PC.";
        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";
        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the green handset button on the touch screen or tapping the Multi-function button on the headset. This setting applies only when the phone target is set to softphone on the touch screen.";
        private const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private const string enableComfortNoiseSettingHelp = "Enable or disable a comfort noise that is added to a call. This will make it possible to hear that call is still active even when nobody is speaking.";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private const string pcAudioControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";
        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. " +
            "The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";
        // GUIDs
        static private readonly Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        static private readonly Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");
        static private readonly Guid enableSoftphoneGuid = new Guid("DDD43640-1DC5-4EB6-B32B-18941FE4B833");
        static private readonly Guid softphoneRingtoneVolumeGuid = new Guid("7E6D6D34-A4FF-4B12-BA3C-D716D825C3C5");
        static private readonly Guid openPhoneLineOnUndockGuid = new Guid("B3D63D25-6ACE-40B2-ACC5-3AC4724A3ED7");
        static private readonly Guid enableWidebandAudioGuid = new Guid("14056611-5F27-4402-9F9D-50EE46C3B573");
        static private readonly Guid enableComfortNoiseGuid = new Guid("73D20FD7-7B0D-450E-AB3D-EF6063A92DF8");
        static private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");
        static private readonly Guid pcAudioControlGuid = new Guid("8CE896B5-11F8-48BE-82C4-78C12E2FA131");
        static private readonly Guid enableCommunicationLinkControlGuid = new Guid("255E4384-C43C-46B2-A45A-26C63631E3E3");
        // Current setting for each setting
        private bool enableSoftphoneSettingEnabled;
        private bool softphoneRingtoneVolumeSettingEnabled;
        private bool softphoneRingtoneVolumeCanInvoke;
        /// <summary>
        /// The GNP_RING_VOLUME_SETTING value indexes these names (0..3); Invoke and ApplySettings
        /// write back the index of the chosen name.
        /// </summary>
        private readonly string[] softphoneRingtoneVolumeSettingValueNames = 
        { 
            "Off", 
            "Low", 
            "Medium", 
            "High" 
        };
        private bool openPhoneLineOnUndockSettingEnabled;
        private bool enableWidebandAudioSettingEnabled;
        private bool enableComfortNoiseSettingEnabled;
        private bool preferredSoftphoneSettingEnabled;
        private bool pcAudioControlSettingEnabled;
        private bool enableCommunicationLinkControlSettingEnabled;

        // Deskphone
        private const string deskphoneGroupName = "Desk Phone";
        private SettingsGroup deskphoneGroup;
        private readonly Guid deskphoneGroupGuid = new Guid("B7620B06-78CB-41E7-990F-99E9D0319F14");
        // Setting names
        private const string connectToDeskPhoneSettingName = "Connect to desk phone";
        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        private const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";
        private const string autoHookLifterDetectionSettingName = "Automatic detection of hook lifter type";
        private const string hookLifterSettingName = "Hook lifter type";
        private const string micLevelSettingName = "Microphone level";
        private const string clearDialToneSwitchSettingName = "Clear dial-tone switch";
        // Setting help texts
        private const string connectToDeskPhoneSettingHelp = "Enable or disable connections to a desk phone.";
        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";
        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the touch screen. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";
        private const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private const string autoHookLifterDetectionSettingHelp = "When enabled the device will attempt to automatically detect the hook lifter type of the attached desk phone. Note that it may require an incoming desk phone call before the hook lifter type can be automatically determined.";
        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";
        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        private const string clearDialToneSwitchSettingHelp = "Select a desk phone audio connection standard. The default setting is 'A'.";
        // GUIDs
        static private readonly Guid connectToDeskPhoneGuid = new Guid("5F203EA0-B6B0-41C8-AC1F-876C431B6F0A");
        static private readonly Guid deskphoneRingtoneVolumeGuid = new Guid("55DE4D3B-71EA-4C76-8C8D-244E3D52F900");
        static private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("DF31FCA9-2875-4C95-B6E1-892095821915");
        static private readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("4399B0EE-C098-4991-9B9C-2961E3A7EC9A");
        static private readonly Guid autoHookLifterDetectionGuid = new Guid("77E2AAC6-BAE4-4E13-AA2D-2FFF7E485CAA");
        static private readonly Guid hookLifterGuid = new Guid("0F35402C-425F-4BD9-8F52-4A7C7B6BA79C");
        static private readonly Guid micLevelGuid = new Guid("C0AA3CA5-8675-4B46-941F-E60C45AE3F42");
        static private readonly Guid clearDialToneSwitchGuid = new Guid("13C3085B-981B-4DDB-9644-CAB3570326D6");
        // Current setting for each setting
        private bool connectToDeskPhoneSettingEnabled;
        private bool deskphoneRingtoneVolumeSettingEnabled;
        private bool deskphoneRingtoneVolumeCanInvoke;
        /// <summary>
        /// The GNP_RINGTONE_VOLUME_SETTING value indexes these names (0..3) in the same way as the
        /// softphone ringtone list.
        /// </summary>
        private readonly string[] deskphoneRingtoneVolumeSettingValueNames = 
        { 
            "Off", 
            "Low", 
            "Medium", 
            "High" 
        };
        private bool deskphoneOpenPhoneOnUndockSettingEnabled;
        private bool deskphoneEnableWidebandAudioSettingEnabled;
        private bool autoHookLifterDetectionSettingEnabled;
        private bool hookLifterSettingEnabled;
        /// <summary>
        /// Replaced in the constructor by the names of the device's supported types, without the
        /// auto type. The single "None" entry stays only when SUPPORTED_EHOOK_TYPES could not be
        /// read or came back empty; a count byte of 0 leaves the list empty, which is why later
        /// reads use FirstOrDefault and ElementAtOrDefault.
        /// </summary>
        private readonly string[] hookLifterSettingValueNames = 
        { 
            "None" 
        };
        /// <summary>
        /// Hook lifter type values in step with hookLifterSettingValueNames; ApplySettings writes
        /// the value at the chosen name's position.
        /// </summary>
        private readonly int[] hookLifterSettingValues = { 0 };
        private bool micLevelSettingEnabled;
        /// <summary>
        /// The PHONE_MIC_VOLUME value indexes these thirteen names (0..12), and ApplySettings
        /// writes the chosen index.
        /// </summary>
        private readonly string[] micLevelSettingValueNames = 
        { 
            "1 (Lowest)", 
            "2", 
            "3", 
            "4", 
            "5", 
            "6", 
            "7 (Medium)", 
            "8", 
            "9", 
            "10", 
            "11", 
            "12", 
            "13 (Loudest)" 
        };
        private bool clearDialToneSwitchSettingEnabled;
        /// <summary>
        /// PHONE_CLEARDIALTONE_SWITCH is 1-based: 1 shows "A" and 7 shows "G"; ApplySettings writes
        /// index+1.
        /// </summary>
        private readonly string[] clearDialToneSwitchSettingValueNames = 
        { 
            "A", 
            "B", 
            "C", 
            "D", 
            "E", 
            "F", 
            "G" 
        };

        // Mobilephone
        private const string mobilephoneGroupName = "Mobile Phone";
        private SettingsGroup mobilephoneGroup;
        private readonly Guid mobilephoneGroupGuid = new Guid("7B802768-F328-4733-90B3-69FEB0DE3177");
        // Setting names
        private const string connectToMobilePhoneSettingName = "Connect to mobile phone";
        private const string mobileRingtoneVolumeSettingName = "Base ringtone volume";
        private const string pairedMobilePhoneSettingName = "Connected mobile phone";
        // Setting help texts
        private const string connectToMobilePhoneSettingHelp = "Enable or disable connections to a mobile phone.";
        private const string mobileRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a mobile phone.";
        private const string pairedMobilePhoneSettingHelp = "Shows the name of the connected mobile phone, if available.";
        // GUIDs
        static private readonly Guid connectToMobilePhoneGuid = new Guid("209257D2-5E87-4F1E-9218-2F9BC924932D");
        static private readonly Guid mobileRingtoneVolumeGuid = new Guid("045241AD-40A2-4CD7-AEE3-C4524CAD0209");
        static private readonly Guid pairedMobilePhoneGuid = new Guid("5FAA519B-8B3F-4139-8631-9A27BF11BDE4");
        // Current setting for each setting
        private bool connectToMobilePhoneSettingEnabled;
        private bool mobileRingtoneVolumeSettingEnabled;
        private bool mobileRingtoneVolumeCanInvoke;
        /// <summary>
        /// The MOBILE_RINGTONE_VOLUME value indexes these names (0..3).
        /// </summary>
        private readonly string[] mobileRingtoneVolumeSettingValueNames = 
        { 
            "Off", 
            "Low", 
            "Medium", 
            "High" 
        };
        private bool pairedMobilePhoneSettingEnabled;

        /// <summary>
        /// Reads the fixed device facts first, then creates a placeholder Setting for every key
        /// that UpdateSettingsGroups will look up, and ends by building the groups. Placeholders
        /// hold the first list entry or false and mostly disabled flags; real values arrive only
        /// with UpdateSettingsFromDevice.
        /// </summary>
        public SettingsPerformanceAdvancedVP3(IDevice device, IPluginWrapper pluginWrapper)
        {
            this.device = device;
            this.pluginWrapper = pluginWrapper;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            protectedParameterIds = new List<int>();
            supportedSoftphoneIds = new List<int>();
            // Empty arrays rather than null, so the language setting below can still be built when
            // TOUCHSCREEN_LANGUAGES is never read.
            languageSettingValues = new int[0];
            languageSettingValueNames = new string[0];

            // These defaults are what the product information settings show for any fact whose
            // read below throws or returns nothing.
            string skuNo = "N/A";
            string fwSuffix = string.Empty;
            string dectRegion = string.Empty;
            string filteredLangPackNames = string.Empty;

            // Kept as the audio name when HSET_NAME is not supported.
            string audioName = "No audio (softphone disabled)";
            // A single try covers every read, so the first exception skips all reads after it;
            // those facts keep their defaults, but the constructor still goes on to build every
            // setting.
            try
            {
                if (device.IsParameterSupported(HSET_NAME))
                {
                    audioName = device.GetStringParameter(HSET_NAME, -1);
                }
                // Only the first two bytes are compared, and an array shorter than two bytes
                // leaves the variant flag false.
                byte[] pidArr = device.GetByteArrayParameter(DEVICE_PID, -1);
                if ((pidArr.Length >= 2) && (pidArr[0] == 0x00) && (pidArr[1] == 0x0C))
                {
                    isDolphinAdvancedVariant = true;
                }
                // An empty or null product number keeps "N/A".
                string productNumber = device.GetStringParameter(HSET_PROD_NO, -1);
                if (!string.IsNullOrEmpty(productNumber))
                {
                    skuNo = productNumber;
                }
                filteredLangPackNames = Utilities.GetRegionName(device.GetIntegerParameter(LANGUAGE_PACK_REGION, -1));
                dectRegion = Utilities.GetDectRegionName(device.GetIntegerParameter(ENABLED_DECT_REGION, -1));
                // Get VALUE_PACK and SERVICE_PACK
                byte[] VpSpArr = device.GetByteArrayParameter(VALUE_SERVICE_PACK, -1);
                // Requires at least three bytes, although only bytes 0 and 1 are stored; the full
                // array feeds the firmware version suffix.
                if ((VpSpArr != null) && (VpSpArr.Length > 2))
                {
                    // These two levels gate features throughout the class: a level above 3 in
                    // either one enables the call merging, call priority, conference toggle and
                    // comfort noise settings.
                    valuePackLevel = VpSpArr[0];
                    servicePackLevel = VpSpArr[1];

                    fwSuffix = Utilities.GetValueAndServicePackString(VpSpArr);
                }

                // Touch screen languages
                byte[] languagesArr = device.GetByteArrayParameter(TOUCHSCREEN_LANGUAGES, -1);
                // Layout is a count byte n followed by n 16-bit codes from offset 1. For example,
                // {2, 5, 0, 9, 0} yields codes 5 and 9 on a little-endian host, since BitConverter
                // follows the machine's byte order.
                if ((languagesArr != null) && (languagesArr.Length > 0))
                {
                    int languageCount = languagesArr[0];
                    languageSettingValues = new int[languageCount];
                    languageSettingValueNames = new string[languageCount];
                    for (int index = 0; index < languageCount; ++index)
                    {
                        // The array must hold 1 + 2n bytes; a shorter one makes BitConverter
                        // throw, which ends the constructor's reads early through the catch below.
                        int languageIndex = BitConverter.ToInt16(languagesArr, 1 + index * 2);
                        languageSettingValues[index] = languageIndex;
                        languageSettingValueNames[index] = Utilities.GetLanguageName(languageIndex);
                    }
                }

                // Ehook type and auto support
                byte[] ehookTypesArr = device.GetByteArrayParameter(SUPPORTED_EHOOK_TYPES, -1);
                // Layout is a count byte followed by one type per byte, so the array needs at
                // least count + 1 bytes for the loop below.
                if ((ehookTypesArr != null) && (ehookTypesArr.Length > 0))
                {
                    int ehookCount = ehookTypesArr[0];
                    var ehookSettingValues = new List<int>();
                    var ehookSettingValueNames = new List<string>();

                    for (int index = 1; index <= ehookCount; ++index)
                    {
                        // The auto type is not a selectable lifter; it only sets
                        // supportsAutoEhookDetection. For example, {3, 1, 8, 2} yields values {1,
                        // 2} and turns the flag on.
                        if (ehookTypesArr[index] != GNP_EHOOK_TYPE_AUTO)
                        {
                            ehookSettingValues.Add(ehookTypesArr[index]);
                            ehookSettingValueNames.Add(Utilities.GetEhookProtocolName(ehookTypesArr[index]));
                        }
                        else
                        {
                            supportsAutoEhookDetection = true;
                        }
                    }

                    // Assigning these readonly arrays is allowed inside the constructor; a count
                    // of 0 makes both of them empty.
                    hookLifterSettingValues = ehookSettingValues.ToArray();
                    hookLifterSettingValueNames = ehookSettingValueNames.ToArray();
                }

                // Get supported softphones
                supportedSoftphoneIds = new List<int>();
                // Same count-prefixed layout; ConvertSoftphoneGuidToPreferredSoftphoneId checks
                // these ids before a value is written to PREFERRED_SOFTPHONE.
                byte[] supportedSoftphoneArr = device.GetByteArrayParameter(SUPPORTED_SOFTPHONES, -1);
                if ((supportedSoftphoneArr != null) && (supportedSoftphoneArr.Length > 0))
                {
                    int supportedSoftphoneCount = supportedSoftphoneArr[0];
                    for (int index = 1; index <= supportedSoftphoneCount; ++index)
                    {
                        supportedSoftphoneIds.Add(supportedSoftphoneArr[index]);
                    }
                }
            }
            catch(Exception e)
            {
                // The exception is logged and not rethrown, so a device that answers only some
                // reads still gets a complete settings object built from defaults.
                Logger.Write("PRO 94X0: SettingsPerformanceAdvancedVP3 constructor exception: " + e);
            }

            // Product Information
            deviceSettings[audioNameGuid] = new Setting(
                audioNameGuid,
                audioNameName,
                audioNameHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(audioName));
            // Setting arguments are, in order, Id, Name, HelpText, Enabled, IsProtected,
            // CanInvoke, IncludeInConfigurationFile and value, as SetSetting's copies show. The
            // version text uses three version fields followed by the pack suffix in parentheses;
            // the suffix is empty when the pack bytes were not read.
            deviceSettings[fwVersionGuid] = new Setting(
                fwVersionGuid,
                fwVersionName,
                fwVersionHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue($"{device.FirmwareVersion.ToString(3)} ({fwSuffix})"));
            // Shows "Yes" or "No" from device.IsLyncCompliant; like the other product information
            // entries, it is enabled, not invokable and left out of the configuration file.
            deviceSettings[lyncCompliantGuid] = new Setting(
                lyncCompliantGuid,
                lyncCompliantName,
                lyncCompliantHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue((device.IsLyncCompliant) ? "Yes" : "No"));
            // Empty when ENABLED_DECT_REGION was not read.
            deviceSettings[dectRegionGuid] = new Setting(
                dectRegionGuid,
                dectRegionName,
                dectRegionHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(dectRegion));
            deviceSettings[skuNoGuid] = new Setting(
                skuNoGuid,
                skuNoName,
                skuNoHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(skuNo));

            // Headset
            deviceSettings[toneSettingGuid] = new Setting(
                toneSettingGuid,
                toneSettingName,
                toneSettingHelp,
                toneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(toneSettingValueNames),
                    toneSettingValueNames[0]));
            // At this point the headset Enabled flags are still false, because no protection check
            // has run yet.
            deviceSettings[voiceAnnouncementsGuid] = new Setting(
                voiceAnnouncementsGuid,
                voiceAnnouncementsSettingName,
                voiceAnnouncementsSettingHelp,
                voiceAnnouncementsSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(voiceAnnouncementsSettingValueNames),
                    voiceAnnouncementsSettingValueNames[0]));
            deviceSettings[intelliToneGuid] = new Setting(
                intelliToneGuid,
                intelliToneSettingName,
                intelliToneSettingHelp,
                intelliToneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(intelliToneSettingValueNames),
                    intelliToneSettingValueNames[0]));
            deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(
                enableRingtoneInHeadsetGuid,
                enableRingtoneInHeadsetSettingName,
                enableRingtoneInHeadsetSettingHelp,
                enableRingtoneInHeadsetSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableMuteReminderGuid] = new Setting(
                enableMuteReminderGuid,
                enableMuteReminderSettingName,
                enableMuteReminderSettingHelp,
                enableMuteReminderSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableTouchVolumeGuid] = new Setting(
                enableTouchVolumeGuid,
                enableTouchVolumeControlSettingName,
                enableTouchVolumeControlSettingHelp,
                enableTouchVolumeControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableTouchMuteControlGuid] = new Setting(
                enableTouchMuteControlGuid,
                enableTouchMuteControlSettingName,
                enableTouchMuteControlSettingHelp,
                enableTouchMuteControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // Base
            if (HasAcceptIncomingCallOnUndock())
            {
                // Created only for firmware 4.3.0 or later. UpdateSettingsFromDevice,
                // ApplySettings and UpdateSettingsGroups repeat the same firmware check, so this
                // key is never read when it was not created.
                deviceSettings[acceptIncomingCallOnUndockGuid] = new Setting(
                    acceptIncomingCallOnUndockGuid,
                    acceptIncomingCallOnUndockName,
                    acceptIncomingCallOnUndockHelp,
                    false,
                    false,
                    false,
                    true,
                    new BoolSettingValue(false));
            }
            deviceSettings[clickToneLevelGuid] = new Setting(
                clickToneLevelGuid,
                clickToneLevelSettingName,
                clickToneLevelSettingHelp,
                clickToneLevelSettingEnabled,
                false,
                true,
                clickToneLevelSettingCanInvoke,
                new ListSettingValue(
                    new List<string>(clickToneLevelSettingValueNames),
                    clickToneLevelSettingValueNames[0]));
            deviceSettings[backlightLevelGuid] = new Setting(
                backlightLevelGuid,
                backlightLevelSettingName,
                backlightLevelSettingHelp,
                backlightLevelSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(backlightLevelSettingValueNames),
                    backlightLevelSettingValueNames[0]));
            deviceSettings[dimDelayGuid] = new Setting(
                dimDelayGuid,
                dimDelaySettingName,
                dimDelaySettingHelp,
                dimDelaySettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(dimDelaySettingValueNames),
                    dimDelaySettingValueNames[0]));
            // Read-only text taken from the constructor's language pack lookup; it is never
            // written back to the device.
            deviceSettings[langPackGuid] = new Setting(
                langPackGuid,
                langPackName,
                langPackHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(filteredLangPackNames));
            // With no languages read, the list is empty and the selection is an empty string.
            deviceSettings[languageGuid] = new Setting(
                languageGuid,
                languageSettingName,
                languageSettingHelp,
                languageSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(languageSettingValueNames),
                    (languageSettingValueNames.Length > 0) ? languageSettingValueNames[0] : string.Empty));
            // The firmware test picks both help text and names; UpdateSettingsFromDevice repeats
            // it so the device value always indexes the same list shown here.
            string wirelessRangeHelp = (HasUltraLowWirelessRange()) ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
            string[] wirelessRangeValueNames = (HasUltraLowWirelessRange()) ? wirelessRangeWithUltraLowSettingValueNames : wirelessRangeSettingValueNames;
            deviceSettings[wirelessRangeGuid] = new Setting(
                wirelessRangeGuid,
                wirelessRangeSettingName,
                wirelessRangeHelp,
                wirelessRangeSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(wirelessRangeValueNames),
                    wirelessRangeValueNames[0]));
            deviceSettings[enableRecordingGuid] = new Setting(
                enableRecordingGuid,
                enableRecordingSettingName,
                enableRecordingSettingHelp,
                enableRecordingSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableCallMergingGuid] = new Setting(
                enableCallMergingGuid,
                enableCallMergingSettingName,
                enableCallMergingSettingHelp,
                enableCallMergingSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[callPriorityGuid] = new Setting(
                callPriorityGuid,
                callPrioritySettingName,
                callPrioritySettingHelp,
                callPrioritySettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(callPrioritySettingValueNames),
                    callPrioritySettingValueNames[0]));
            deviceSettings[enableHeadsetConferencingGuid] = new Setting(
                enableHeadsetConferencingGuid,
                enableHeadsetConferencingSettingName,
                enableHeadsetConferencingSettingHelp,
                enableHeadsetConferencingSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[headsetConferencingGuid] = new Setting(
                headsetConferencingGuid,
                headsetConferencingSettingName,
                headsetConferencingSettingHelp,
                headsetConferencingSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(headsetConferencingSettingValueNames),
                    headsetConferencingSettingValueNames[0]));

            // Softphone (PC) settings
            deviceSettings[enableSoftphoneGuid] = new Setting(
                enableSoftphoneGuid,
                enableSoftphoneSettingName,
                enableSoftphoneSettingHelp,
                enableSoftphoneSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            // CanInvoke comes from softphoneRingtoneVolumeCanInvoke, which stays false until the
            // first device read.
            deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(
                softphoneRingtoneVolumeGuid,
                softphoneRingtoneVolumeSettingName,
                softphoneRingtoneVolumeSettingHelp,
                softphoneRingtoneVolumeSettingEnabled,
                false,
                softphoneRingtoneVolumeCanInvoke,
                true,
                new ListSettingValue(
                    new List<string>(softphoneRingtoneVolumeSettingValueNames),
                    softphoneRingtoneVolumeSettingValueNames[0]));
            deviceSettings[openPhoneLineOnUndockGuid] = new Setting(
                openPhoneLineOnUndockGuid,
                openPhoneLineOnUndockSettingName,
                openPhoneLineOnUndockSettingHelp,
                openPhoneLineOnUndockSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableWidebandAudioGuid] = new Setting(
                enableWidebandAudioGuid,
                enableWidebandAudioSettingName,
                enableWidebandAudioSettingHelp,
                enableWidebandAudioSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableComfortNoiseGuid] = new Setting(
                enableComfortNoiseGuid,
                enableComfortNoiseSettingName,
                enableComfortNoiseSettingHelp,
                enableComfortNoiseSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // Only the two built-in names exist at this point, because the AvailableSoftphones
            // setter has not run yet, so the standard softphone is selected.
            var preferredSoftphoneSettingGuidValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(
                preferredSoftphoneGuid,
                preferredSoftphoneSettingName,
                preferredSoftphoneSettingHelp,
                preferredSoftphoneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(preferredSoftphoneSettingGuidValues),
                    preferredSoftphoneSettingGuidValues[0]));
            deviceSettings[pcAudioControlGuid] = new Setting(
                pcAudioControlGuid,
                pcAudioControlSettingName,
                pcAudioControlSettingHelp,
                pcAudioControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[enableCommunicationLinkControlGuid] = new Setting(
                enableCommunicationLinkControlGuid,
                enableCommunicationLinkControlSettingName,
                enableCommunicationLinkControlSettingHelp,
                enableCommunicationLinkControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // Deskphone settings
            deviceSettings[connectToDeskPhoneGuid] = new Setting(
                connectToDeskPhoneGuid,
                connectToDeskPhoneSettingName,
                connectToDeskPhoneSettingHelp,
                connectToDeskPhoneSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(
                deskphoneRingtoneVolumeGuid,
                deskphoneRingtoneVolumeSettingName,
                deskphoneRingtoneVolumeSettingHelp,
                deskphoneRingtoneVolumeSettingEnabled,
                false,
                deskphoneRingtoneVolumeCanInvoke,
                true,
                new ListSettingValue(
                    new List<string>(deskphoneRingtoneVolumeSettingValueNames),
                    deskphoneRingtoneVolumeSettingValueNames[0]));
            deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(
                deskphoneOpenPhoneOnUndockGuid,
                deskphoneOpenPhoneOnUndockSettingName,
                deskphoneOpenPhoneOnUndockSettingHelp,
                deskphoneOpenPhoneOnUndockSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));
            deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(
                deskphoneEnableWidebandAudioGuid,
                deskphoneEnableWidebandAudioSettingName,
                deskphoneEnableWidebandAudioSettingHelp,
                deskphoneEnableWidebandAudioSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // Created only when auto detection is supported. UpdateSettingsFromDevice later writes
            // this key on every read regardless, but the desk phone group lists it only when the
            // flag is set.
            if (supportsAutoEhookDetection)
            {
                deviceSettings[autoHookLifterDetectionGuid] = new Setting(
                    autoHookLifterDetectionGuid,
                    autoHookLifterDetectionSettingName,
                    autoHookLifterDetectionSettingHelp,
                    autoHookLifterDetectionSettingEnabled,
                    false,
                    false,
                    true,
                    new BoolSettingValue(false));
            }
            // FirstOrDefault with an empty-string fallback covers a device that reported zero hook
            // lifter types.
            deviceSettings[hookLifterGuid] = new Setting(
                hookLifterGuid,
                hookLifterSettingName,
                hookLifterSettingHelp,
                hookLifterSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(hookLifterSettingValueNames),
                    hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty));
            deviceSettings[micLevelGuid] = new Setting(
                micLevelGuid,
                micLevelSettingName,
                micLevelSettingHelp,
                micLevelSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(
                    new List<string>(micLevelSettingValueNames),
                    micLevelSettingValueNames[0]));
            // The clear dial-tone switch exists only for the variant; ApplySettings reaches it
            // only when SetSetting accepted its id, which needs this entry.
            if (isDolphinAdvancedVariant)
            {
                deviceSettings[clearDialToneSwitchGuid] = new Setting(
                    clearDialToneSwitchGuid,
                    clearDialToneSwitchSettingName,
                    clearDialToneSwitchSettingHelp,
                    clearDialToneSwitchSettingEnabled,
                    false,
                    false,
                    true,
                    new ListSettingValue(
                        new List<string>(clearDialToneSwitchSettingValueNames),
                        clearDialToneSwitchSettingValueNames[0]));
            }

            // Mobilephone settings
            if (isDolphinAdvancedVariant)
            {
                // The three mobile phone entries exist only for the variant, which is also the
                // only case in which SettingsGroups returns the mobile group.
                deviceSettings[connectToMobilePhoneGuid] = new Setting(
                    connectToMobilePhoneGuid,
                    connectToMobilePhoneSettingName,
                    connectToMobilePhoneSettingHelp,
                    connectToMobilePhoneSettingEnabled,
                    false,
                    false,
                    true,
                    new BoolSettingValue(false));
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(
                    mobileRingtoneVolumeGuid,
                    mobileRingtoneVolumeSettingName,
                    mobileRingtoneVolumeSettingHelp,
                    mobileRingtoneVolumeSettingEnabled,
                    false,
                    mobileRingtoneVolumeCanInvoke,
                    true,
                    new ListSettingValue(
                        new List<string>(mobileRingtoneVolumeSettingValueNames),
                        mobileRingtoneVolumeSettingValueNames[0]));
                // "None" is a placeholder until UpdateSettingsFromDevice parses
                // BONDED_MOBILE_INFORMATION.
                deviceSettings[pairedMobilePhoneGuid] = new Setting(
                    pairedMobilePhoneGuid,
                    pairedMobilePhoneSettingName,
                    pairedMobilePhoneSettingHelp,
                    true,
                    false,
                    false,
                    false,
                    new StaticTextSettingValue("None"));
            }

            // Must come after every entry is created, because UpdateSettingsGroups uses the
            // dictionary indexer, which throws KeyNotFoundException for a missing key.
            UpdateSettingsGroups();
        }

        // SettingsBase implementation:

        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return true; } }
        public override bool HasSettings { get { return true; } }

        /// <summary>
        /// Builds a new read-only list on every get from the group fields last set by
        /// UpdateSettingsGroups; the variant adds the mobile group just before product information.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get 
            {
                if (!isDolphinAdvancedVariant)
                {
                    return new ReadOnlyCollection<SettingsGroup>
                    (
                        new List<SettingsGroup>
                        {
                            headsetGroup,
                            baseGroup,
                            softphoneGroup,
                            deskphoneGroup,
                            productInfoGroup,
                        }
                    ); 
                }
                else
                {
                    return new ReadOnlyCollection<SettingsGroup>
                    (
                        new List<SettingsGroup>
                        {
                            headsetGroup,
                            baseGroup,
                            softphoneGroup,
                            deskphoneGroup,
                            mobilephoneGroup,
                            productInfoGroup,
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Re-reads every parameter under the device lock and replaces each Setting with the device
        /// value, IsProtected and an Enabled flag that joins protection with its master toggle.
        /// Pending edits are dropped first. A failed read is logged and rethrown: entries already
        /// replaced keep their new values, later ones keep the old, and the groups are not rebuilt
        /// because UpdateSettingsGroups is not reached.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("PRO 94X0: UpdateSettingsFromDevice");

            // All changes are removed
            unwrittenSettingIds.Clear();

            try
            {
                // ApplySettings takes the same lock, so its writes and these reads cannot overlap.
                lock (pluginWrapper.deviceAccessLock)
                {
                    // Returns with nothing read when the wrapper has no device;
                    // unwrittenSettingIds has already been cleared by then.
                    if (pluginWrapper.device == null) return;

                    // Get protections
                    CheckForPassword();
                    // Reused for each parameter below. CheckForPassword has just refreshed
                    // isPasswordProtected, which IsParameterProtected joins with the explicit
                    // protectedParameterIds.
                    bool isProtected;

                    // Headset
                    int intelliToneDimmerMode = device.GetIntegerParameter(T_DIMMER_MODE, -1);
                    isProtected = IsParameterProtected(T_DIMMER_MODE);
                    // A protected setting stays visible with IsProtected true but is disabled.
                    toneSettingEnabled = !isProtected;
                    // The device value is used as the list index, so T_DIMMER_MODE must read 0, 1
                    // or 2; any other value throws IndexOutOfRangeException and ends the whole
                    // update through the catch at the end.
                    deviceSettings[toneSettingGuid] = new Setting(
                        toneSettingGuid,
                        toneSettingName,
                        toneSettingHelp,
                        toneSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(toneSettingValueNames),
                            toneSettingValueNames[intelliToneDimmerMode]));

                    // Voice announcements
                    bool voiceAnnouncements = device.GetBooleanParameter(NOTIFY_BEEPS, -1);
                    isProtected = IsParameterProtected(NOTIFY_BEEPS);
                    voiceAnnouncementsSettingEnabled = !isProtected;
                    // true selects index 0 and false index 1, the inverse of ApplySettings, which
                    // writes true only for index 0.
                    deviceSettings[voiceAnnouncementsGuid] = new Setting(
                        voiceAnnouncementsGuid,
                        voiceAnnouncementsSettingName,
                        voiceAnnouncementsSettingHelp,
                        voiceAnnouncementsSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(voiceAnnouncementsSettingValueNames),
                            voiceAnnouncementsSettingValueNames[voiceAnnouncements ? 0 : 1]));

                    // Intelli tone
                    int intelliToneLevel = device.GetIntegerParameter(T_DIMMERINTELLITONELEVEL, -1);
                    isProtected = IsParameterProtected(T_DIMMERINTELLITONELEVEL);
                    intelliToneSettingEnabled = !isProtected;
                    // The level indexes the five names directly, so it must read 0..4.
                    deviceSettings[intelliToneGuid] = new Setting(
                        intelliToneGuid,
                        intelliToneSettingName,
                        intelliToneSettingHelp,
                        intelliToneSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(intelliToneSettingValueNames),
                            intelliToneSettingValueNames[intelliToneLevel]));

                    // Ring in headset
                    bool ringInHeadset = device.GetBooleanParameter(ENABLE_RINGINHS, -1);
                    isProtected = IsParameterProtected(ENABLE_RINGINHS);
                    enableRingtoneInHeadsetSettingEnabled = !isProtected;
                    // Only ENABLE_RINGINHS is read back, while ApplySettings writes the same value
                    // to two more alert parameters as well.
                    deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(
                        enableRingtoneInHeadsetGuid,
                        enableRingtoneInHeadsetSettingName,
                        enableRingtoneInHeadsetSettingHelp,
                        enableRingtoneInHeadsetSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(ringInHeadset));

                    // Mic mute reminder
                    int muteReminderValue = device.GetIntegerParameter(GNP_MIC_REMIND_DURATION, -1);
                    isProtected = IsParameterProtected(GNP_MIC_REMIND_DURATION);
                    enableMuteReminderSettingEnabled = !isProtected;
                    // Any positive duration shows as on: a device value of 20 reads true and 0
                    // reads false. ApplySettings writes 20 or 0.
                    deviceSettings[enableMuteReminderGuid] = new Setting(
                        enableMuteReminderGuid,
                        enableMuteReminderSettingName,
                        enableMuteReminderSettingHelp,
                        enableMuteReminderSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(muteReminderValue > 0));

                    // Touch control
                    int touchControlMode = device.GetIntegerParameter(ENABLE_TOUCH_CONTROLS, -1);
                    // Both touch control settings share one parameter, so they share one
                    // protection result and one Enabled value.
                    isProtected = IsParameterProtected(ENABLE_TOUCH_CONTROLS);
                    enableTouchVolumeControlSettingEnabled = enableTouchMuteControlSettingEnabled = !isProtected;
                    // Bit 1 is volume: a mode of 3 shows both on, 2 only volume, 1 only mute.
                    deviceSettings[enableTouchVolumeGuid] = new Setting(
                        enableTouchVolumeGuid,
                        enableTouchVolumeControlSettingName,
                        enableTouchVolumeControlSettingHelp,
                        enableTouchVolumeControlSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue((touchControlMode & 0x2) != 0));
                    deviceSettings[enableTouchMuteControlGuid] = new Setting(
                        enableTouchMuteControlGuid,
                        enableTouchMuteControlSettingName,
                        enableTouchMuteControlSettingHelp,
                        enableTouchMuteControlSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue((touchControlMode & 0x1) != 0));

                    // Base
                    int clickToneLevelValue = device.GetIntegerParameter(TOUCHSCREEN_CLICK_VOL, -1);
                    isProtected = IsParameterProtected(TOUCHSCREEN_CLICK_VOL);
                    clickToneLevelSettingEnabled = !isProtected;
                    // A level of 0 makes the setting non-invokable, matching SetSetting's test for
                    // the "Off" name.
                    clickToneLevelSettingCanInvoke = clickToneLevelValue != 0;
                    // The device value must be 0..3 to index the names.
                    deviceSettings[clickToneLevelGuid] = new Setting(
                        clickToneLevelGuid,
                        clickToneLevelSettingName,
                        clickToneLevelSettingHelp,
                        clickToneLevelSettingEnabled,
                        isProtected,
                        clickToneLevelSettingCanInvoke,
                        true,
                        new ListSettingValue(
                            new List<string>(clickToneLevelSettingValueNames),
                            clickToneLevelSettingValueNames[clickToneLevelValue]));

                    // The variable is reused for the backlight, dimmer timer, language and
                    // wireless range values below.
                    clickToneLevelValue = device.GetIntegerParameter(TOUCHSCREEN_BACKLIGHT, -1);
                    isProtected = IsParameterProtected(TOUCHSCREEN_BACKLIGHT);
                    backlightLevelSettingEnabled = !isProtected;
                    // The value must be 1..10; a 0 would index -1 and throw.
                    deviceSettings[backlightLevelGuid] = new Setting(
                        backlightLevelGuid,
                        backlightLevelSettingName,
                        backlightLevelSettingHelp,
                        backlightLevelSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(backlightLevelSettingValueNames),
                            backlightLevelSettingValueNames[clickToneLevelValue - 1]));

                    clickToneLevelValue = device.GetIntegerParameter(TOUCHSCREEN_DIMMER_TIMER, -1);
                    isProtected = IsParameterProtected(TOUCHSCREEN_DIMMER_TIMER);
                    // Picks the entry nearest the device value; the strict < keeps the earlier
                    // entry on a tie. For example, 45 is 15 away from both 30 and 60, so "30" is
                    // chosen; 200 rounds to "120".
                    int selectIndex = 0;
                    for (int i = 0; i < dimDelaySettingValues.Length; ++i)
                    {
                        if (Math.Abs(dimDelaySettingValues[i] - clickToneLevelValue) <
                            Math.Abs(dimDelaySettingValues[selectIndex] - clickToneLevelValue))
                        {
                            selectIndex = i;
                        }
                    }
                    // Make sure that the rounded result is NOT 0 if the parameter value is not 0
                    if (clickToneLevelValue != 0 && selectIndex == 0)
                    {
                        // For example, a device value of 4 is 4 away from 0 and 6 away from 10, so
                        // it would show "Never dim"; forcing index 1 shows "10" instead.
                        selectIndex = 1;
                    }
                    dimDelaySettingEnabled = !isProtected;
                    deviceSettings[dimDelayGuid] = new Setting(
                        dimDelayGuid,
                        dimDelaySettingName,
                        dimDelaySettingHelp,
                        dimDelaySettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(dimDelaySettingValueNames),
                            dimDelaySettingValueNames[selectIndex]));

                    clickToneLevelValue = device.GetIntegerParameter(TOUCHSCREEN_LANGUAGE, -1);
                    isProtected = IsParameterProtected(TOUCHSCREEN_LANGUAGE);
                    languageSettingEnabled = !isProtected;
                    // A device code missing from the list falls back to the first language.
                    int setIndex = Array.IndexOf(languageSettingValues, clickToneLevelValue);
                    if (setIndex < 0) setIndex = 0;
                    // The empty-list guard matters because setIndex 0 would not exist in an empty
                    // array.
                    deviceSettings[languageGuid] = new Setting(
                        languageGuid,
                        languageSettingName,
                        languageSettingHelp,
                        languageSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(languageSettingValueNames),
                            (languageSettingValueNames.Length > 0) ? languageSettingValueNames[setIndex] : string.Empty));

                    if (HasAcceptIncomingCallOnUndock())
                    {
                        bool acceptIncomingCallOnUndock = device.GetBooleanParameter(ACCEPT_INCOMING_CALL_ON_UNDOCK, -1);
                        isProtected = IsParameterProtected(ACCEPT_INCOMING_CALL_ON_UNDOCK);
                        acceptIncomingCallOnUndockEnabled = !isProtected;
                        deviceSettings[acceptIncomingCallOnUndockGuid] = new Setting(
                            acceptIncomingCallOnUndockGuid,
                            acceptIncomingCallOnUndockName,
                            acceptIncomingCallOnUndockHelp,
                            acceptIncomingCallOnUndockEnabled,
                            isProtected,
                            false,
                            true,
                            new BoolSettingValue(acceptIncomingCallOnUndock));
                    }

                    clickToneLevelValue = device.GetIntegerParameter(WIRELESS_RANGE, -1);
                    isProtected = IsParameterProtected(WIRELESS_RANGE);
                    wirelessRangeSettingEnabled = !isProtected;
                    // Same firmware test as the constructor, so the index below uses the list the
                    // setting was built with.
                    string wirelessRangeHelp = (HasUltraLowWirelessRange()) ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
                    string[] wirelessRangeValueNames = (HasUltraLowWirelessRange()) ? wirelessRangeWithUltraLowSettingValueNames : wirelessRangeSettingValueNames;
                    // 1-based: a read of 1 shows "Normal"; a read of 4 is valid only when the
                    // ultra low list is in use.
                    deviceSettings[wirelessRangeGuid] = new Setting(
                        wirelessRangeGuid,
                        wirelessRangeSettingName,
                        wirelessRangeHelp,
                        wirelessRangeSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(wirelessRangeValueNames),
                            wirelessRangeValueNames[clickToneLevelValue - 1]));

                    bool enableRecording = device.GetBooleanParameter(ENABLE_CALLRECORDING, -1);
                    isProtected = IsParameterProtected(ENABLE_CALLRECORDING);
                    enableRecordingSettingEnabled = !isProtected;
                    deviceSettings[enableRecordingGuid] = new Setting(
                        enableRecordingGuid,
                        enableRecordingSettingName,
                        enableRecordingSettingHelp,
                        enableRecordingSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(enableRecording));

                    // Starts false so that on low packs, where the conference toggle is not read,
                    // the conference mode setting below depends only on the pack levels.
                    bool confEnabled = false;
                    // On packs of 3 or below these three entries keep their constructor
                    // placeholders, and UpdateSettingsGroups leaves them out of the base group.
                    if (valuePackLevel > 3 || servicePackLevel > 3)
                    {
                        confEnabled = device.GetBooleanParameter(ENABLE_HSCONFERENCE, -1);
                        isProtected = IsParameterProtected(ENABLE_HSCONFERENCE);
                        enableHeadsetConferencingSettingEnabled = !isProtected;
                        deviceSettings[enableHeadsetConferencingGuid] = new Setting(
                            enableHeadsetConferencingGuid,
                            enableHeadsetConferencingSettingName,
                            enableHeadsetConferencingSettingHelp,
                            enableHeadsetConferencingSettingEnabled,
                            isProtected,
                            false,
                            true,
                            new BoolSettingValue(confEnabled));

                        bool callMerging = device.GetBooleanParameter(ENABLE_CALLMERGING, -1);
                        isProtected = IsParameterProtected(ENABLE_CALLMERGING);
                        enableCallMergingSettingEnabled = !isProtected;
                        deviceSettings[enableCallMergingGuid] = new Setting(
                            enableCallMergingGuid,
                            enableCallMergingSettingName,
                            enableCallMergingSettingHelp,
                            enableCallMergingSettingEnabled,
                            isProtected,
                            false,
                            true,
                            new BoolSettingValue(callMerging));

                        bool callPriority = device.GetBooleanParameter(ENABLE_CALLPRIORITY, -1);
                        isProtected = IsParameterProtected(ENABLE_CALLPRIORITY);
                        callPrioritySettingEnabled = !isProtected;
                        deviceSettings[callPriorityGuid] = new Setting(
                            callPriorityGuid,
                            callPrioritySettingName,
                            callPrioritySettingHelp,
                            callPrioritySettingEnabled,
                            isProtected,
                            false,
                            true,
                            new ListSettingValue(
                                new List<string>(callPrioritySettingValueNames),
                                callPrioritySettingValueNames[callPriority ? 0 : 1]));
                    }

                    bool headsetConferencing = device.GetBooleanParameter(HS_CONFERENCE_MODE, -1);
                    isProtected = IsParameterProtected(HS_CONFERENCE_MODE);
                    // Enabled when both pack levels are 3 or lower, or when the conference toggle
                    // is both enabled and on, and in either case not protected. Example: packs 4
                    // and 0 with the toggle on give true, with it off false; packs 3 and 3 give
                    // true whatever the toggle.
                    headsetConferencingSettingEnabled = ((valuePackLevel <= 3 && servicePackLevel <= 3) || (enableHeadsetConferencingSettingEnabled && confEnabled)) && !isProtected;
                    deviceSettings[headsetConferencingGuid] = new Setting(
                        headsetConferencingGuid,
                        headsetConferencingSettingName,
                        headsetConferencingSettingHelp,
                        headsetConferencingSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(headsetConferencingSettingValueNames),
                            headsetConferencingSettingValueNames[headsetConferencing ? 0 : 1]));

                    // Softphone
                    bool softphoneEnabled = device.GetBooleanParameter(ENABLE_SOFTPHONE, -1);
                    isProtected = IsParameterProtected(ENABLE_SOFTPHONE);
                    enableSoftphoneSettingEnabled = !isProtected;
                    // softphoneEnabled read here is the master toggle for every softphone entry
                    // that follows.
                    deviceSettings[enableSoftphoneGuid] = new Setting(
                        enableSoftphoneGuid,
                        enableSoftphoneSettingName,
                        enableSoftphoneSettingHelp,
                        enableSoftphoneSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(softphoneEnabled));

                    int ringtoneVolumeValue = device.GetIntegerParameter(GNP_RING_VOLUME_SETTING, -1);
                    isProtected = IsParameterProtected(GNP_RING_VOLUME_SETTING);
                    // A dependent setting is enabled only when the master is on and the parameter
                    // is not protected; SetSetting repeats the same rule when the master changes.
                    softphoneRingtoneVolumeSettingEnabled = softphoneEnabled && !isProtected;
                    softphoneRingtoneVolumeCanInvoke = ringtoneVolumeValue != 0;
                    // The volume must be 0..3 to index the names.
                    deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(
                        softphoneRingtoneVolumeGuid,
                        softphoneRingtoneVolumeSettingName,
                        softphoneRingtoneVolumeSettingHelp,
                        softphoneRingtoneVolumeSettingEnabled,
                        isProtected,
                        softphoneRingtoneVolumeCanInvoke,
                        true,
                        new ListSettingValue(
                            new List<string>(softphoneRingtoneVolumeSettingValueNames),
                            softphoneRingtoneVolumeSettingValueNames[ringtoneVolumeValue]));

                    bool openUndock = device.GetBooleanParameter(GNP_DIRECT_LINK_AUDIO_UNDOCK, -1);
                    isProtected = IsParameterProtected(GNP_DIRECT_LINK_AUDIO_UNDOCK);
                    openPhoneLineOnUndockSettingEnabled = softphoneEnabled && !isProtected;
                    deviceSettings[openPhoneLineOnUndockGuid] = new Setting(
                        openPhoneLineOnUndockGuid,
                        openPhoneLineOnUndockSettingName,
                        openPhoneLineOnUndockSettingHelp,
                        openPhoneLineOnUndockSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(openUndock));

                    bool wb = device.GetBooleanParameter(ENABLE_SOFTPHONE_WIDEBAND, -1);
                    isProtected = IsParameterProtected(ENABLE_SOFTPHONE_WIDEBAND);
                    enableWidebandAudioSettingEnabled = softphoneEnabled && !isProtected;
                    deviceSettings[enableWidebandAudioGuid] = new Setting(
                        enableWidebandAudioGuid,
                        enableWidebandAudioSettingName,
                        enableWidebandAudioSettingHelp,
                        enableWidebandAudioSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(wb));

                    // Comfort noise is read only on packs above 3; otherwise its entry keeps the
                    // constructor placeholder and is left out of the softphone group.
                    if (valuePackLevel > 3 || servicePackLevel > 3)
                    {
                        int comfortNoiseLevel = device.GetIntegerParameter(COMFORT_NOISE_LEVEL, -1);
                        isProtected = IsParameterProtected(COMFORT_NOISE_LEVEL);
                        enableComfortNoiseSettingEnabled = softphoneEnabled && !isProtected;
                        // Any non-zero level shows as on; ApplySettings writes 5 or 0.
                        deviceSettings[enableComfortNoiseGuid] = new Setting(
                            enableComfortNoiseGuid,
                            enableComfortNoiseSettingName,
                            enableComfortNoiseSettingHelp,
                            enableComfortNoiseSettingEnabled,
                            isProtected,
                            false,
                            true,
                            new BoolSettingValue(comfortNoiseLevel != 0));
                    }

                    string spGuidValue = device.GetStringParameter(TARGET_SOFTPHONE_GUID, -1);
                    // A TARGET_SOFTPHONE_GUID string that is not a valid GUID is logged and leaves
                    // spGuid as Guid.Empty, so the rest of the read goes on.
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(spGuidValue);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }
                    // The preferred softphone is never marked protected here, so its Enabled
                    // follows softphoneEnabled alone.
                    isProtected = false;
                    preferredSoftphoneSettingEnabled = softphoneEnabled && !isProtected;
                    List<string> spNames = availableSoftphoneInfos.Select(softphoneInfo => softphoneInfo.Name).ToList();
                    SoftphoneInfo si = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // An id that is unknown or failed to parse shows the first entry, which is the
                    // standard softphone because both the field initializer and
                    // AvailableSoftphones put it first.
                    string selectedSoftphoneName = (si != null) ? si.Name : availableSoftphoneInfos[0].Name;
                    deviceSettings[preferredSoftphoneGuid] = new Setting(
                        preferredSoftphoneGuid,
                        preferredSoftphoneSettingName,
                        preferredSoftphoneSettingHelp,
                        preferredSoftphoneSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            spNames,
                            selectedSoftphoneName));
                    // Must change the softphone id in focus to the one just read from device, since
                    // this might be a non-ucbased softphone that we don't know about.
                    if (pluginWrapper.SoftphoneInFocus != spGuid)
                    {
                        // Updated and notified only on change; a failed parse pushes Guid.Empty
                        // into SoftphoneInFocus.
                        pluginWrapper.SoftphoneInFocus = spGuid;
                        pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                    }
                    
                    bool pcAudio = device.GetBooleanParameter(PC_AUDIO, -1);
                    isProtected = IsParameterProtected(PC_AUDIO);
                    pcAudioControlSettingEnabled = softphoneEnabled && !isProtected;
                    deviceSettings[pcAudioControlGuid] = new Setting(
                        pcAudioControlGuid,
                        pcAudioControlSettingName,
                        pcAudioControlSettingHelp,
                        pcAudioControlSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(pcAudio));
                    // Read only when the device supports the parameter; the entry's Enabled
                    // follows softphoneEnabled and is not tested for protection.
                    if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
                    {
                        bool enableCommunicationLinkControl = device.GetBooleanParameter(HOST_COMMUNICATION_LINK_CONTROL, -1);
                        enableCommunicationLinkControlSettingEnabled = softphoneEnabled;
                        deviceSettings[enableCommunicationLinkControlGuid] = new Setting(
                            enableCommunicationLinkControlGuid,
                            enableCommunicationLinkControlSettingName,
                            enableCommunicationLinkControlSettingHelp,
                            enableCommunicationLinkControlSettingEnabled,
                            false,
                            false,
                            true,
                            new BoolSettingValue(enableCommunicationLinkControl));
                    }

                    // Deskphone
                    bool connectToDeskPhone = device.GetBooleanParameter(ENABLE_PHONE, -1);
                    isProtected = IsParameterProtected(ENABLE_PHONE);
                    connectToDeskPhoneSettingEnabled = !isProtected;
                    // connectToDeskPhone is the master toggle for every desk phone entry below.
                    deviceSettings[connectToDeskPhoneGuid] = new Setting(
                        connectToDeskPhoneGuid,
                        connectToDeskPhoneSettingName,
                        connectToDeskPhoneSettingHelp,
                        connectToDeskPhoneSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(connectToDeskPhone));

                    // Reuses ringtoneVolumeValue for the desk phone; it must also be 0..3.
                    ringtoneVolumeValue = device.GetIntegerParameter(GNP_RINGTONE_VOLUME_SETTING, -1);
                    isProtected = IsParameterProtected(GNP_RINGTONE_VOLUME_SETTING);
                    deskphoneRingtoneVolumeSettingEnabled = connectToDeskPhone && !isProtected;
                    deskphoneRingtoneVolumeCanInvoke = ringtoneVolumeValue != 0;
                    deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(
                        deskphoneRingtoneVolumeGuid,
                        deskphoneRingtoneVolumeSettingName,
                        deskphoneRingtoneVolumeSettingHelp,
                        deskphoneRingtoneVolumeSettingEnabled,
                        isProtected,
                        deskphoneRingtoneVolumeCanInvoke,
                        true,
                        new ListSettingValue(
                            new List<string>(deskphoneRingtoneVolumeSettingValueNames),
                            deskphoneRingtoneVolumeSettingValueNames[ringtoneVolumeValue]));

                    int phoneLineUndock = device.GetIntegerParameter(GNP_PHONE_LINE_AUDIO_UNDOCK, -1);
                    isProtected = IsParameterProtected(GNP_PHONE_LINE_AUDIO_UNDOCK);
                    deskphoneOpenPhoneOnUndockSettingEnabled = connectToDeskPhone && !isProtected;
                    // Remembered so ApplySettings writes GNP_PHONE_LINE_AUDIO_UNDOCK only when the
                    // on/off state really changes, keeping any other non-zero value the device
                    // holds.
                    deskphoneOpenLinkOnUndockInitialState = phoneLineUndock != 0;
                    deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(
                        deskphoneOpenPhoneOnUndockGuid,
                        deskphoneOpenPhoneOnUndockSettingName,
                        deskphoneOpenPhoneOnUndockSettingHelp,
                        deskphoneOpenPhoneOnUndockSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(phoneLineUndock != 0));

                    wb = device.GetBooleanParameter(ENABLE_PHONE_WIDEBAND, -1);
                    isProtected = IsParameterProtected(ENABLE_PHONE_WIDEBAND);
                    deskphoneEnableWidebandAudioSettingEnabled = connectToDeskPhone && !isProtected;
                    deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(
                        deskphoneEnableWidebandAudioGuid,
                        deskphoneEnableWidebandAudioSettingName,
                        deskphoneEnableWidebandAudioSettingHelp,
                        deskphoneEnableWidebandAudioSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(wb));

                    int hookLifter = device.GetIntegerParameter(PHONE_EHOOK_PROTOCOL, -1);
                    bool autoHookLifterDetection = (hookLifter == GNP_EHOOK_TYPE_AUTO);
                    if (autoHookLifterDetection)
                    {
                        // Shows the type the device detected instead of the auto marker, which is
                        // not in hookLifterSettingValues anyway.
                        hookLifter = device.GetIntegerParameter(DETECTED_EHOOK_TYPE, -1);
                    }
                    isProtected = IsParameterProtected(PHONE_EHOOK_PROTOCOL);
                    // The manual list is disabled while auto detection is on, as well as when desk
                    // phone connections are off or the parameter is protected.
                    hookLifterSettingEnabled = (connectToDeskPhone && !isProtected && !autoHookLifterDetection);
                    // A type missing from the list falls back to position 0, and
                    // ElementAtOrDefault gives an empty name when the list itself is empty.
                    int hookLifterIndex = Array.IndexOf(hookLifterSettingValues, hookLifter);
                    if (hookLifterIndex < 0) hookLifterIndex = 0;
                    deviceSettings[hookLifterGuid] = new Setting(
                        hookLifterGuid,
                        hookLifterSettingName,
                        hookLifterSettingHelp,
                        hookLifterSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(hookLifterSettingValueNames),
                            hookLifterSettingValueNames.ElementAtOrDefault(hookLifterIndex) ?? string.Empty));

                    autoHookLifterDetectionSettingEnabled = connectToDeskPhone && !isProtected;
                    // Written on every update, so after the first read the key exists even on
                    // devices without auto detection; UpdateSettingsGroups still lists it only
                    // when supported.
                    deviceSettings[autoHookLifterDetectionGuid] = new Setting(
                        autoHookLifterDetectionGuid,
                        autoHookLifterDetectionSettingName,
                        autoHookLifterDetectionSettingHelp,
                        autoHookLifterDetectionSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new BoolSettingValue(autoHookLifterDetection));

                    int micLevelValue = device.GetIntegerParameter(PHONE_MIC_VOLUME, -1);
                    isProtected = IsParameterProtected(PHONE_MIC_VOLUME);
                    micLevelSettingEnabled = connectToDeskPhone && !isProtected;
                    // The level must be 0..12 to index the thirteen names.
                    deviceSettings[micLevelGuid] = new Setting(
                        micLevelGuid,
                        micLevelSettingName,
                        micLevelSettingHelp,
                        micLevelSettingEnabled,
                        isProtected,
                        false,
                        true,
                        new ListSettingValue(
                            new List<string>(micLevelSettingValueNames),
                            micLevelSettingValueNames[micLevelValue]));

                    if (isDolphinAdvancedVariant)
                    {
                        int clearDialToneSwitch = device.GetIntegerParameter(PHONE_CLEARDIALTONE_SWITCH, -1);
                        isProtected = IsParameterProtected(PHONE_CLEARDIALTONE_SWITCH);
                        clearDialToneSwitchSettingEnabled = connectToDeskPhone && !isProtected;
                        // 1-based: the device value must be 1..7.
                        deviceSettings[clearDialToneSwitchGuid] = new Setting(
                            clearDialToneSwitchGuid,
                            clearDialToneSwitchSettingName,
                            clearDialToneSwitchSettingHelp,
                            clearDialToneSwitchSettingEnabled,
                            isProtected,
                            false,
                            true,
                            new ListSettingValue(
                                new List<string>(clearDialToneSwitchSettingValueNames),
                                clearDialToneSwitchSettingValueNames[clearDialToneSwitch - 1]));
                    }

                    // Mobilephone
                    if (isDolphinAdvancedVariant)
                    {
                        bool connectToMobilePhone = device.GetBooleanParameter(ENABLE_MOBILE, -1);
                        isProtected = IsParameterProtected(ENABLE_MOBILE);
                        connectToMobilePhoneSettingEnabled = !isProtected;
                        // connectToMobilePhone is the master for the ringtone and paired phone
                        // entries below.
                        deviceSettings[connectToMobilePhoneGuid] = new Setting(
                            connectToMobilePhoneGuid,
                            connectToMobilePhoneSettingName,
                            connectToMobilePhoneSettingHelp,
                            connectToMobilePhoneSettingEnabled,
                            isProtected,
                            false,
                            true,
                            new BoolSettingValue(connectToMobilePhone));

                        int mobileRingtoneVolume = device.GetIntegerParameter(MOBILE_RINGTONE_VOLUME, -1);
                        isProtected = IsParameterProtected(MOBILE_RINGTONE_VOLUME);
                        mobileRingtoneVolumeSettingEnabled = connectToMobilePhone && !isProtected;
                        mobileRingtoneVolumeCanInvoke = mobileRingtoneVolume != 0;
                        // The volume must be 0..3 to index the names.
                        deviceSettings[mobileRingtoneVolumeGuid] = new Setting(
                            mobileRingtoneVolumeGuid,
                            mobileRingtoneVolumeSettingName,
                            mobileRingtoneVolumeSettingHelp,
                            mobileRingtoneVolumeSettingEnabled,
                            isProtected,
                            mobileRingtoneVolumeCanInvoke,
                            true,
                            new ListSettingValue(
                                new List<string>(mobileRingtoneVolumeSettingValueNames),
                                mobileRingtoneVolumeSettingValueNames[mobileRingtoneVolume]));

                        string pairedMobilephoneName = "None";
                        // The paired phone text is enabled by the master alone; it is never marked
                        // protected.
                        pairedMobilePhoneSettingEnabled = connectToMobilePhone;
                        if (connectToMobilePhone)
                        {
                            byte[] bondedMobilephone = device.GetByteArrayParameter(BONDED_MOBILE_INFORMATION, -1);
                            // A zero first byte or an empty array keeps "None".
                            if ((bondedMobilephone != null) && (bondedMobilephone.Length > 0) && (bondedMobilephone[0] != 0x00))
                            {
                                // First byte is the <RES> result code, thus skipped.
                                // The string is NULL terminated.
                                int endIndex = bondedMobilephone.Length - 1;
                                // Counts name bytes after the leading byte until a zero or the
                                // array end. Example: {1, n1, n2, 0} gives endIndex 3, the loop
                                // stops at 2 and two bytes from offset 1 are decoded.
                                int bondedNameIndex = 0;
                                while ((bondedNameIndex < endIndex) &&
                                    (bondedMobilephone[bondedNameIndex + 1] != 0x00))
                                {
                                    ++bondedNameIndex;
                                }
                                string pmName = Encoding.UTF8.GetString(bondedMobilephone, 1, bondedNameIndex);
                                // A non-zero result byte with no name bytes shows "Yes".
                                pairedMobilephoneName = (pmName.Length > 0) ? pmName : "Yes";
                            }
                        }
                        deviceSettings[pairedMobilePhoneGuid] = new Setting(
                            pairedMobilePhoneGuid,
                            pairedMobilePhoneSettingName,
                            pairedMobilePhoneSettingHelp,
                            pairedMobilePhoneSettingEnabled,
                            false,
                            false,
                            false,
                            new StaticTextSettingValue(pairedMobilephoneName));
                    }

                    // All entries were just replaced, so the groups are rebuilt to hold the new
                    // objects.
                    UpdateSettingsGroups();

                    // Any value other than 2 counts as shown, which makes the next ApplySettings
                    // enter configuration mode and write 2.
                    isSetupWizardShownOnTouchScreen = ((device.GetIntegerParameter(UI_WIZARD_STATE, -1) == 2) == false);

                    Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
                }
            }
            catch(Exception e)
            {
                Logger.Write($"PRO 94X0: UpdateSettingsFromDevice exception: {e}");
                // Rethrown so the caller sees the failure; entries already replaced keep their new
                // values.
                throw;
            }
        }

        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Handles the four volume settings built with a CanInvoke flag: a pending level is written
        /// and dequeued first, then the matching apply command is sent whether or not a write
        /// happened. Any other id does nothing. Failures are logged and rethrown.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                if (id == clickToneLevelGuid)
                {
                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue clickToneLevel = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        // The name's position is the device value: "Medium" gives 2.
                        int selIndex = Array.IndexOf(clickToneLevelSettingValueNames, clickToneLevel.Value);
                        device.SetParameter(TOUCHSCREEN_CLICK_VOL, selIndex, -1);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }
                    // Sent even with nothing pending, so the device acts on the level it already
                    // holds.
                    device.SendCommand(APPLY_TOUCHSCREEN_CLICK_VOL, -1);
                }
                if (id == softphoneRingtoneVolumeGuid)
                {
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeValue = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int selIndex = Array.IndexOf(softphoneRingtoneVolumeSettingValueNames, volumeValue.Value);
                        device.SetParameter(GNP_RING_VOLUME_SETTING, selIndex, -1);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }
                    device.SendCommand(APPLY_RINGTONE_VOLUME_SOFTPHONE, -1);
                }
                if (id == deskphoneRingtoneVolumeGuid)
                {
                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeValue = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int selIndex = Array.IndexOf(deskphoneRingtoneVolumeSettingValueNames, volumeValue.Value);
                        device.SetParameter(GNP_RINGTONE_VOLUME_SETTING, selIndex, -1);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }
                    device.SendCommand(APPLY_RINGTONE_VOLUME_DESKPHONE, -1);
                }
                if (id == mobileRingtoneVolumeGuid)
                {
                    if (unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        ListSettingValue mobileVol = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        // Searches the setting's own Values list rather than the names array; both
                        // come from the same names, so the position is the same.
                        int selIndex = Array.FindIndex<string>(mobileVol.Values.ToArray(), delegate (string i) { return i == mobileVol.Value; });
                        device.SetParameter(MOBILE_RINGTONE_VOLUME, selIndex, -1);
                        unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }
                    device.SendCommand(APPLY_RINGTONE_VOLUME_MOBILE, -1);
                }
            }
            catch (Exception e)
            {
                Logger.Write($"PRO 94X0: Invoke exception: {e}");
                throw;
            }
        }

        /// <summary>
        /// Writes each queued setting under the device lock in two phases: direct writes first,
        /// then the settings that need configuration mode. Each id is dequeued right after its
        /// write, so a failure leaves the unwritten ids queued for the next call. Any exception is
        /// held until the finally block has closed configuration mode or refreshed the groups, and
        /// is then rethrown.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write($"PRO 94X0: ApplySettings - {unwrittenSettingIds.Count} changed settings");
            // Logs the count before the early return, so a call with nothing to do still leaves a
            // log line.
            if (!HasUnsavedChanges()) return;
            lock (pluginWrapper.deviceAccessLock)
            {
                // Returns inside the lock with nothing written; the queued ids stay for a later
                // call.
                if (pluginWrapper.device == null) return;
                // Decides whether the finally block sends APPLY_CONFIGURATION or just rebuilds the
                // groups.
                bool enteredConfigurationUpdateMode = false;
                // Both the catch and the finally assign it, so a failure while leaving
                // configuration mode replaces an earlier one.
                Exception deferredException = null;

                try
                {
                    // Headset tone
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue tone = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The chosen name's position is the T_DIMMER_MODE value, as in the read.
                        int toneIndex = Array.FindIndex<string>(tone.Values.ToArray(), delegate (string i) { return i == tone.Value; });
                        device.SetParameter(T_DIMMER_MODE, toneIndex, -1);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }
                    // Voice announcements
                    if (unwrittenSettingIds.Contains(voiceAnnouncementsGuid))
                    {
                        ListSettingValue voice = deviceSettings[voiceAnnouncementsGuid].Value as ListSettingValue;
                        // Only the first entry writes true, mirroring the read.
                        bool voiceIsOn = Array.FindIndex<string>(voice.Values.ToArray(), delegate (string i) { return i == voice.Value; }) == 0;
                        device.SetParameter(NOTIFY_BEEPS, voiceIsOn, -1);
                        unwrittenSettingIds.Remove(voiceAnnouncementsGuid);
                    }
                    // Intelli tone level
                    if (unwrittenSettingIds.Contains(intelliToneGuid))
                    {
                        ListSettingValue itone = deviceSettings[intelliToneGuid].Value as ListSettingValue;
                        int itoneIndex = Array.FindIndex<string>(itone.Values.ToArray(), delegate (string i) { return i == itone.Value; });
                        device.SetParameter(T_DIMMERINTELLITONELEVEL, itoneIndex, -1);
                        unwrittenSettingIds.Remove(intelliToneGuid);
                    }
                    // Ring in headset
                    if (unwrittenSettingIds.Contains(enableRingtoneInHeadsetGuid))
                    {
                        BoolSettingValue state = deviceSettings[enableRingtoneInHeadsetGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_RINGINHS, state.Value, -1);
                        // The same on/off value also goes to the two alert ringtone parameters,
                        // which UpdateSettingsFromDevice does not read back.
                        device.SetParameter(WPL_ALERT_ENABLE_RINGTONE, state.Value, -1);
                        device.SetParameter(PLC_ALERT_ENABLE_RINGTONE, state.Value, -1);
                        unwrittenSettingIds.Remove(enableRingtoneInHeadsetGuid);
                    }
                    // Mic mute reminder
                    if (unwrittenSettingIds.Contains(enableMuteReminderGuid))
                    {
                        BoolSettingValue state = deviceSettings[enableMuteReminderGuid].Value as BoolSettingValue;
                        // 20 when on, 0 when off; the read treats any positive value as on.
                        device.SetParameter(GNP_MIC_REMIND_DURATION, state.Value ? 20 : 0, -1);
                        unwrittenSettingIds.Remove(enableMuteReminderGuid);
                    }
                    if (unwrittenSettingIds.Contains(enableTouchVolumeGuid) ||
                        unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                    {
                        // Both values are read even if only one changed, because they share one
                        // parameter.
                        BoolSettingValue volumeTouchControlState = deviceSettings[enableTouchVolumeGuid].Value as BoolSettingValue;
                        BoolSettingValue muteTouchControlState = deviceSettings[enableTouchMuteControlGuid].Value as BoolSettingValue;

                        // Re-reads the current value so bits other than 0 and 1 are kept. Example:
                        // 0x07 with volume on and mute off becomes 0x04, then 0x06.
                        int touchControlMode = device.GetIntegerParameter(ENABLE_TOUCH_CONTROLS, -1);
                        touchControlMode &= 0xfc; // Clear bit0 & bit1
                        if (muteTouchControlState.Value) touchControlMode |= 0x1;
                        if (volumeTouchControlState.Value) touchControlMode |= 0x2;
                        device.SetParameter(ENABLE_TOUCH_CONTROLS, touchControlMode, -1);
                        // Dequeues whichever of the two ids was queued, since one write covered
                        // both.
                        if (unwrittenSettingIds.Contains(enableTouchVolumeGuid))
                        {
                            unwrittenSettingIds.Remove(enableTouchVolumeGuid);
                        }
                        if (unwrittenSettingIds.Contains(enableTouchMuteControlGuid))
                        {
                            unwrittenSettingIds.Remove(enableTouchMuteControlGuid);
                        }
                    }
                    // Base click tone volume
                    if (unwrittenSettingIds.Contains(clickToneLevelGuid))
                    {
                        ListSettingValue clickToneLevel = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                        int selIndex = clickToneLevel.Values.IndexOf(clickToneLevel.Value);
                        device.SetParameter(TOUCHSCREEN_CLICK_VOL, selIndex, -1);
                        unwrittenSettingIds.Remove(clickToneLevelGuid);
                    }
                    // Base backlignt level setting
                    if (unwrittenSettingIds.Contains(backlightLevelGuid))
                    {
                        ListSettingValue backlightLevel = deviceSettings[backlightLevelGuid].Value as ListSettingValue;
                        int selIndex = backlightLevel.Values.IndexOf(backlightLevel.Value);
                        // Writes index+1 to match the 1-based device value.
                        device.SetParameter(TOUCHSCREEN_BACKLIGHT, selIndex + 1, -1);
                        unwrittenSettingIds.Remove(backlightLevelGuid);
                    }
                    // Base touch screen dimmer
                    if (unwrittenSettingIds.Contains(dimDelayGuid))
                    {
                        ListSettingValue dimDelay = deviceSettings[dimDelayGuid].Value as ListSettingValue;
                        int selIndex = dimDelay.Values.IndexOf(dimDelay.Value);
                        // Writes seconds, not the position: "60" writes 60.
                        device.SetParameter(TOUCHSCREEN_DIMMER_TIMER, dimDelaySettingValues[selIndex], -1);
                        unwrittenSettingIds.Remove(dimDelayGuid);
                    }
                    // Base accept incoming call on undock toggle
                    if (HasAcceptIncomingCallOnUndock() && unwrittenSettingIds.Contains(acceptIncomingCallOnUndockGuid))
                    {
                        BoolSettingValue accept = deviceSettings[acceptIncomingCallOnUndockGuid].Value as BoolSettingValue;
                        device.SetParameter(ACCEPT_INCOMING_CALL_ON_UNDOCK, accept.Value, -1);
                        unwrittenSettingIds.Remove(acceptIncomingCallOnUndockGuid);
                    }
                    // Base call recording
                    if (unwrittenSettingIds.Contains(enableRecordingGuid))
                    {
                        BoolSettingValue rec = deviceSettings[enableRecordingGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_CALLRECORDING, rec.Value, -1);
                        unwrittenSettingIds.Remove(enableRecordingGuid);
                    }
                    // Base call merging
                    if (unwrittenSettingIds.Contains(enableCallMergingGuid))
                    {
                        BoolSettingValue rec = deviceSettings[enableCallMergingGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_CALLMERGING, rec.Value, -1);
                        unwrittenSettingIds.Remove(enableCallMergingGuid);
                    }
                    // Base call priority
                    if (unwrittenSettingIds.Contains(callPriorityGuid))
                    {
                        ListSettingValue callPriority = deviceSettings[callPriorityGuid].Value as ListSettingValue;
                        int selIndex = callPriority.Values.IndexOf(callPriority.Value);
                        // The first entry writes true, matching the read.
                        device.SetParameter(ENABLE_CALLPRIORITY, selIndex == 0, -1);
                        unwrittenSettingIds.Remove(callPriorityGuid);
                    }
                    // Base headset conferencing
                    if (unwrittenSettingIds.Contains(enableHeadsetConferencingGuid))
                    {
                        BoolSettingValue rec = deviceSettings[enableHeadsetConferencingGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_HSCONFERENCE, rec.Value, -1);
                        unwrittenSettingIds.Remove(enableHeadsetConferencingGuid);
                    }
                    // Base headset conferencing mode
                    if (unwrittenSettingIds.Contains(headsetConferencingGuid))
                    {
                        ListSettingValue rec = deviceSettings[headsetConferencingGuid].Value as ListSettingValue;
                        int selIndex = rec.Values.IndexOf(rec.Value);
                        // The first entry writes true, matching the read.
                        device.SetParameter(HS_CONFERENCE_MODE, selIndex == 0, -1);
                        unwrittenSettingIds.Remove(headsetConferencingGuid);
                    }
                    // Softphone ringtone
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeValue = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int selIndex = volumeValue.Values.IndexOf(volumeValue.Value);
                        device.SetParameter(GNP_RING_VOLUME_SETTING, selIndex, -1);
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }
                    // Softphone open link on undock
                    if (unwrittenSettingIds.Contains(openPhoneLineOnUndockGuid))
                    {
                        BoolSettingValue open = deviceSettings[openPhoneLineOnUndockGuid].Value as BoolSettingValue;
                        device.SetParameter(GNP_DIRECT_LINK_AUDIO_UNDOCK, open.Value, -1);
                        unwrittenSettingIds.Remove(openPhoneLineOnUndockGuid);
                    }
                    // Softphone wide-band
                    if (unwrittenSettingIds.Contains(enableWidebandAudioGuid))
                    {
                        BoolSettingValue wb = deviceSettings[enableWidebandAudioGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_SOFTPHONE_WIDEBAND, wb.Value, -1);
                        unwrittenSettingIds.Remove(enableWidebandAudioGuid);
                    }
                    // Comfort noise
                    if (unwrittenSettingIds.Contains(enableComfortNoiseGuid))
                    {
                        BoolSettingValue comfort = deviceSettings[enableComfortNoiseGuid].Value as BoolSettingValue;
                        // 5 when on and 0 when off; the read treats any non-zero level as on.
                        device.SetParameter(COMFORT_NOISE_LEVEL, comfort.Value ? 5 : 0, -1);
                        unwrittenSettingIds.Remove(enableComfortNoiseGuid);
                    }
                    if (unwrittenSettingIds.Contains(pcAudioControlGuid))
                    {
                        BoolSettingValue pcAudio = deviceSettings[pcAudioControlGuid].Value as BoolSettingValue;
                        device.SetParameter(PC_AUDIO, pcAudio.Value, -1);
                        unwrittenSettingIds.Remove(pcAudioControlGuid);
                    }
                    if (unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                    {
                        BoolSettingValue enableCommunicationLinkControl = deviceSettings[enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        device.SetParameter(HOST_COMMUNICATION_LINK_CONTROL, enableCommunicationLinkControl.Value, -1);
                        // Apply the setting for the "UC part", which shares the touchscreen with this part.
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, enableCommunicationLinkControl.Value);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, enableCommunicationLinkControl.Value);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, enableCommunicationLinkControl.Value);
                        }
                        unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);

                        // Also pushes the new value to the wrapper and raises
                        // NotifyPropertyChanged for it.
                        pluginWrapper.ShowCommunicationLinkControl = enableCommunicationLinkControl.Value;
                        pluginWrapper.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }
                    // Deskphone ringtone
                    if (unwrittenSettingIds.Contains(deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeValue = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        int selIndex = volumeValue.Values.IndexOf(volumeValue.Value);
                        device.SetParameter(GNP_RINGTONE_VOLUME_SETTING, selIndex, -1);
                        unwrittenSettingIds.Remove(deskphoneRingtoneVolumeGuid);
                    }
                    // Deskphone open link on undock
                    if (unwrittenSettingIds.Contains(deskphoneOpenPhoneOnUndockGuid))
                    {
                        BoolSettingValue open = deviceSettings[deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                        // Writes only on a real state change. Example: the device holds 10, so the
                        // state reads on; toggling off and back on again leaves the value equal to
                        // the initial state, nothing is written and 10 is kept.
                        if (open.Value != deskphoneOpenLinkOnUndockInitialState)
                        {
                            // 63 when on, 0 when off; the initial state is then updated so a
                            // second apply does not write again.
                            device.SetParameter(GNP_PHONE_LINE_AUDIO_UNDOCK, open.Value ? 63 : 0, -1);
                            deskphoneOpenLinkOnUndockInitialState = open.Value;
                        }
                        unwrittenSettingIds.Remove(deskphoneOpenPhoneOnUndockGuid);
                    }
                    // Deskphone wide-band
                    if (unwrittenSettingIds.Contains(deskphoneEnableWidebandAudioGuid))
                    {
                        BoolSettingValue wb = deviceSettings[deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                        device.SetParameter(ENABLE_PHONE_WIDEBAND, wb.Value, -1);
                        unwrittenSettingIds.Remove(deskphoneEnableWidebandAudioGuid);
                    }
                    // Deskphone Mic Level
                    if (unwrittenSettingIds.Contains(micLevelGuid))
                    {
                        ListSettingValue micLevel = deviceSettings[micLevelGuid].Value as ListSettingValue;
                        int selIndex = micLevel.Values.IndexOf(micLevel.Value);
                        device.SetParameter(PHONE_MIC_VOLUME, selIndex, -1);
                        unwrittenSettingIds.Remove(micLevelGuid);
                    }
                    // Deskphone clear dial-tone switch
                    if (unwrittenSettingIds.Contains(clearDialToneSwitchGuid))
                    {
                        ListSettingValue clearDialToneSwitch = deviceSettings[clearDialToneSwitchGuid].Value as ListSettingValue;
                        int selIndex = clearDialToneSwitch.Values.IndexOf(clearDialToneSwitch.Value);
                        // Writes index+1 to match the 1-based device value.
                        device.SetParameter(PHONE_CLEARDIALTONE_SWITCH, selIndex + 1, -1);
                        unwrittenSettingIds.Remove(clearDialToneSwitchGuid);
                    }
                    // Mobilephone ringtone 
                    if (unwrittenSettingIds.Contains(mobileRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeValue = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        int selIndex = volumeValue.Values.IndexOf(volumeValue.Value);
                        device.SetParameter(MOBILE_RINGTONE_VOLUME, selIndex, -1);
                        unwrittenSettingIds.Remove(mobileRingtoneVolumeGuid);
                    }
                    // These settings are written only inside configuration mode. A shown setup
                    // wizard forces this phase even when none of them changed, so the wizard is
                    // turned off inside the same mode.
                    if (unwrittenSettingIds.Contains(languageGuid) ||
                        unwrittenSettingIds.Contains(wirelessRangeGuid) ||
                        unwrittenSettingIds.Contains(enableSoftphoneGuid) ||
                        unwrittenSettingIds.Contains(connectToDeskPhoneGuid) ||
                        unwrittenSettingIds.Contains(connectToMobilePhoneGuid) ||
                        unwrittenSettingIds.Contains(preferredSoftphoneGuid) ||
                        unwrittenSettingIds.Contains(autoHookLifterDetectionGuid) ||
                        unwrittenSettingIds.Contains(hookLifterGuid) ||
                            isSetupWizardShownOnTouchScreen)
                    {
                        Logger.Write("PRO 94X0: Entering configuration update mode");
                        // A false read means the request was refused; the throw is caught below,
                        // no APPLY_CONFIGURATION is sent, and these ids stay queued.
                        if (!device.GetBooleanParameter(CONFIGURATION_MODE_REQUEST, -1))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }
                        enteredConfigurationUpdateMode = true;

                        // Enable softphone
                        if (unwrittenSettingIds.Contains(enableSoftphoneGuid))
                        {
                            // Handled first so that turning the softphone off can drop a pending
                            // preferred softphone change before it is written.
                            bool softphoneEnabled = (deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue).Value;
                            device.SetParameter(ENABLE_SOFTPHONE, softphoneEnabled, -1);
                            unwrittenSettingIds.Remove(enableSoftphoneGuid);
                            if (!softphoneEnabled && unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                            {
                                // The preferred softphone setting is disabled.
                                unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                            }
                        }
                        // Deskphone connections enabled/disabled
                        if (unwrittenSettingIds.Contains(connectToDeskPhoneGuid))
                        {
                            // Handled before the hook lifter blocks so that turning desk phone
                            // connections off drops pending hook lifter edits.
                            bool connectToDeskPhoneConnection = (deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue).Value;
                            device.SetParameter(ENABLE_PHONE, connectToDeskPhoneConnection, -1);
                            unwrittenSettingIds.Remove(connectToDeskPhoneGuid);
                            if (connectToDeskPhoneConnection == false)
                            {
                                // Remove all deskphone settings associated with the master "connect to deskphone" setting.
                                if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid))
                                {
                                    unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                                }
                                if (unwrittenSettingIds.Contains(hookLifterGuid))
                                {
                                    unwrittenSettingIds.Remove(hookLifterGuid);
                                }
                            }

                        }
                        // Mobilephone connections enabled/disabled
                        if (unwrittenSettingIds.Contains(connectToMobilePhoneGuid))
                        {
                            BoolSettingValue connectToMobilePhoneConnection = deviceSettings[connectToMobilePhoneGuid].Value as BoolSettingValue;
                            device.SetParameter(ENABLE_MOBILE, connectToMobilePhoneConnection.Value, -1);
                            unwrittenSettingIds.Remove(connectToMobilePhoneGuid);
                        }
                        // Language
                        if (unwrittenSettingIds.Contains(languageGuid))
                        {
                            ListSettingValue language = deviceSettings[languageGuid].Value as ListSettingValue;
                            int selIndex = language.Values.IndexOf(language.Value);
                            // Maps the list position to the device code: with codes {5, 9},
                            // choosing the second name writes 9.
                            device.SetParameter(TOUCHSCREEN_LANGUAGE, languageSettingValues[selIndex], -1);
                            unwrittenSettingIds.Remove(languageGuid);
                        }
                        // Wireless range
                        if (unwrittenSettingIds.Contains(wirelessRangeGuid))
                        {
                            ListSettingValue wirelessRange = deviceSettings[wirelessRangeGuid].Value as ListSettingValue;
                            int selIndex = wirelessRange.Values.IndexOf(wirelessRange.Value);
                            // Writes index+1 to match the 1-based device value.
                            device.SetParameter(WIRELESS_RANGE, selIndex + 1, -1);
                            unwrittenSettingIds.Remove(wirelessRangeGuid);
                        }
                        // Stays false unless the auto box was queued and is checked, which decides
                        // whether the manual block below writes.
                        bool autoHookLifterDetectionChecked = false;
                        if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid))
                        {
                            autoHookLifterDetectionChecked = (deviceSettings[autoHookLifterDetectionGuid].Value as BoolSettingValue).Value;
                            if (autoHookLifterDetectionChecked)
                            {
                                // Writes the auto marker; a manual pick queued in the same call is
                                // then dequeued without writing.
                                device.SetParameter(PHONE_EHOOK_PROTOCOL, GNP_EHOOK_TYPE_AUTO, -1);
                            }
                            else if (!unwrittenSettingIds.Contains(hookLifterGuid))
                            {
                                // Make sure to set an explicit hook lifter type when automatic detection if turned off
                                unwrittenSettingIds.Add(hookLifterGuid);
                            }
                            // Turning auto off while no manual pick is queued adds the hook lifter
                            // id, so the type shown in the list is written explicitly.
                            unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                        }
                        if (unwrittenSettingIds.Contains(hookLifterGuid))
                        {
                            // With auto just checked, the manual value is skipped, so
                            // PHONE_EHOOK_PROTOCOL keeps the auto marker.
                            if (!autoHookLifterDetectionChecked)
                            {
                                ListSettingValue eHook = deviceSettings[hookLifterGuid].Value as ListSettingValue;
                                int selIndex = eHook.Values.IndexOf(eHook.Value);
                                // Maps the chosen name to its type value through the list built in
                                // the constructor.
                                device.SetParameter(PHONE_EHOOK_PROTOCOL, hookLifterSettingValues[selIndex], -1);
                            }
                            unwrittenSettingIds.Remove(hookLifterGuid);
                        }
                        // Preferred softhpone
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            // Matches by display name; with duplicate names the first entry wins,
                            // and a name not found falls back to the standard softphone.
                            var selectedInfo = (availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value)).FirstOrDefault();
                            Guid selectedSoftphoneGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                            // Both the numeric id and the GUID string are written, so the device
                            // keeps the two forms in step.
                            device.SetParameter(PREFERRED_SOFTPHONE, ConvertSoftphoneGuidToPreferredSoftphoneId(selectedSoftphoneGuid), -1);
                            device.SetParameter(TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString(), -1);
                            // Mirrors the GUID to the sibling product ids that the device's own id
                            // does not match.
                            if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                            }
                            else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                            }
                            else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                            {
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                                device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                    TARGET_SOFTPHONE_GUID, selectedSoftphoneGuid.ToString());
                            }
                            
                            // Updates the wrapper's focus and notifies it, as
                            // UpdateSettingsFromDevice does after a read.
                            pluginWrapper.SoftphoneInFocus = selectedSoftphoneGuid;
                            pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");
                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }
                        // Turn off the touch screen setup wizard
                        if (isSetupWizardShownOnTouchScreen)
                        {
                            Logger.Write("PRO 94X0: Turn off touch screen setup wizard");
                            // isSetupWizardShownOnTouchScreen is not reset here; it is refreshed
                            // by the next UpdateSettingsFromDevice.
                            device.SetParameter(UI_WIZARD_STATE, 2, -1);
                        }

                    }

                    Logger.Write("PRO 94X0: ApplySettings done");
                }
                catch (Exception e)
                {
                    // Held instead of thrown so the finally block runs first.
                    deferredException = e;
                    Logger.Write($"PRO 94X0: ApplySettings exception: {e}");
                }
                finally
                {
                    // Configuration update mode
                    try
                    {
                        // Sends APPLY_CONFIGURATION whenever the mode was granted, so a granted
                        // mode is closed even after a write inside it failed.
                        if (enteredConfigurationUpdateMode)
                        {
                            Logger.Write("PRO 94X0: Leaving configuration update mode");
                            device.SendCommand(APPLY_CONFIGURATION, -1);
                        }
                        else
                        {
                            // Without configuration mode, the groups are rebuilt and "Settings" is
                            // notified here; after APPLY_CONFIGURATION this method rebuilds
                            // nothing.
                            UpdateSettingsGroups();
                            pluginWrapper.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception e)
                    {
                        deferredException = e;
                    }
                }
                // Rethrown after all writes and the mode handling are done; leaving the lock
                // statement releases the lock.
                if (deferredException != null) throw deferredException;
            }
        }

        /// <summary>
        /// Stores a new value for a known id and queues the id. Volume settings also get CanInvoke
        /// recomputed, and master toggles recompute the Enabled flag of their dependents from the
        /// new value and IsParameterProtected, without reading the device. The groups are then
        /// rebuilt so they hold the replaced objects.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write($"PRO 94X0: Change setting {id}");

            // Ids not created for this device, such as the mobile entries on other variants, are
            // rejected here and never queued.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write($"PRO 94X0: Setting '{id}' does not exist in the plugin");
                return;
            }

            // Queued only once, however many times the same setting changes before an apply.
            if (!unwrittenSettingIds.Contains(id)) unwrittenSettingIds.Add(id);

            {
                Setting setting = deviceSettings[id];
                // Keeps every attribute of the old Setting and swaps only the value.
                deviceSettings[id] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    setting.Enabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    newValue);
            }

            if (id == clickToneLevelGuid)
            {
                ListSettingValue setting = deviceSettings[clickToneLevelGuid].Value as ListSettingValue;
                // Compares the chosen name with "Off", the first entry of each volume list; any
                // other level makes the setting invokable.
                clickToneLevelSettingCanInvoke = !setting.Value.Equals("Off");

                Setting oldSetting = deviceSettings[clickToneLevelGuid];
                // Built again so the new CanInvoke flag is carried along with the new value.
                deviceSettings[clickToneLevelGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    clickToneLevelSettingCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }
            if (id == softphoneRingtoneVolumeGuid)
            {
                ListSettingValue setting = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                softphoneRingtoneVolumeCanInvoke = !setting.Value.Equals("Off");

                Setting oldSetting = deviceSettings[softphoneRingtoneVolumeGuid];
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    softphoneRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }
            if (id == deskphoneRingtoneVolumeGuid)
            {
                ListSettingValue setting = deviceSettings[deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                deskphoneRingtoneVolumeCanInvoke = !setting.Value.Equals("Off");

                Setting oldSetting = deviceSettings[deskphoneRingtoneVolumeGuid];
                deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    deskphoneRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }
            if (id == mobileRingtoneVolumeGuid)
            {
                ListSettingValue setting = deviceSettings[mobileRingtoneVolumeGuid].Value as ListSettingValue;
                mobileRingtoneVolumeCanInvoke = !setting.Value.Equals("Off");

                Setting oldSetting = deviceSettings[mobileRingtoneVolumeGuid];
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    mobileRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }
            if (id == enableSoftphoneGuid)
            {
                // Uses the value just stored above; the dependents' own values are left as they
                // are and only their Enabled flags change.
                bool softphoneEnabled = (deviceSettings[enableSoftphoneGuid].Value as BoolSettingValue).Value;

                Setting oldSetting = deviceSettings[softphoneRingtoneVolumeGuid];
                // Same rule as UpdateSettingsFromDevice: enabled when the master is on and the
                // parameter is not protected.
                softphoneRingtoneVolumeSettingEnabled = softphoneEnabled && (!IsParameterProtected(GNP_RING_VOLUME_SETTING));
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    softphoneRingtoneVolumeSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[openPhoneLineOnUndockGuid];
                openPhoneLineOnUndockSettingEnabled = softphoneEnabled && (!IsParameterProtected(GNP_DIRECT_LINK_AUDIO_UNDOCK));
                deviceSettings[openPhoneLineOnUndockGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    openPhoneLineOnUndockSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[enableWidebandAudioGuid];
                enableWidebandAudioSettingEnabled = softphoneEnabled && (!IsParameterProtected(ENABLE_SOFTPHONE_WIDEBAND));
                deviceSettings[enableWidebandAudioGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    enableWidebandAudioSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[enableComfortNoiseGuid];
                enableComfortNoiseSettingEnabled = softphoneEnabled && (!IsParameterProtected(COMFORT_NOISE_LEVEL));
                deviceSettings[enableComfortNoiseGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    enableComfortNoiseSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[preferredSoftphoneGuid];
                preferredSoftphoneSettingEnabled = softphoneEnabled && (!IsParameterProtected(PREFERRED_SOFTPHONE));
                deviceSettings[preferredSoftphoneGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    preferredSoftphoneSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[pcAudioControlGuid];
                pcAudioControlSettingEnabled = softphoneEnabled && (!IsParameterProtected(PC_AUDIO));
                deviceSettings[pcAudioControlGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    pcAudioControlSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[enableCommunicationLinkControlGuid];
                // The link control entry follows the master alone, as in UpdateSettingsFromDevice.
                enableCommunicationLinkControlSettingEnabled = softphoneEnabled;
                deviceSettings[enableCommunicationLinkControlGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    enableCommunicationLinkControlSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);
            }
            if (id == connectToDeskPhoneGuid)
            {
                // Master toggle for the desk phone entries; each dependent keeps its value and
                // only its Enabled flag is recomputed.
                bool connectToDeskphone = (deviceSettings[connectToDeskPhoneGuid].Value as BoolSettingValue).Value;

                Setting oldSetting = deviceSettings[deskphoneRingtoneVolumeGuid];
                deskphoneRingtoneVolumeSettingEnabled = connectToDeskphone && (!IsParameterProtected(GNP_RINGTONE_VOLUME_SETTING));
                deviceSettings[deskphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    deskphoneRingtoneVolumeSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[deskphoneOpenPhoneOnUndockGuid];
                deskphoneOpenPhoneOnUndockSettingEnabled = connectToDeskphone && (!IsParameterProtected(GNP_PHONE_LINE_AUDIO_UNDOCK));
                deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    deskphoneOpenPhoneOnUndockSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[deskphoneEnableWidebandAudioGuid];
                deskphoneEnableWidebandAudioSettingEnabled = connectToDeskphone && (!IsParameterProtected(ENABLE_PHONE_WIDEBAND));
                deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    deskphoneEnableWidebandAudioSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[autoHookLifterDetectionGuid];
                autoHookLifterDetectionSettingEnabled = connectToDeskphone && (!IsParameterProtected(PHONE_EHOOK_PROTOCOL));
                deviceSettings[autoHookLifterDetectionGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    autoHookLifterDetectionSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[hookLifterGuid];
                hookLifterSettingEnabled = connectToDeskphone && (!IsParameterProtected(PHONE_EHOOK_PROTOCOL));
                deviceSettings[hookLifterGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    hookLifterSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);
                oldSetting = deviceSettings[micLevelGuid];
                micLevelSettingEnabled = connectToDeskphone && (!IsParameterProtected(PHONE_MIC_VOLUME));
                deviceSettings[micLevelGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    micLevelSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                // The clear dial-tone entry exists only for the variant, so it is updated only
                // under the same flag.
                if (isDolphinAdvancedVariant)
                {
                    oldSetting = deviceSettings[clearDialToneSwitchGuid];
                    clearDialToneSwitchSettingEnabled = connectToDeskphone && (!IsParameterProtected(PHONE_CLEARDIALTONE_SWITCH));
                    deviceSettings[clearDialToneSwitchGuid] = new Setting(
                        oldSetting.Id,
                        oldSetting.Name,
                        oldSetting.HelpText,
                        clearDialToneSwitchSettingEnabled,
                        oldSetting.IsProtected,
                        oldSetting.CanInvoke,
                        oldSetting.IncludeInConfigurationFile,
                        oldSetting.Value);
                }
            }

            if (id == connectToMobilePhoneGuid)
            {
                BoolSettingValue connectToMobilePhona = deviceSettings[connectToMobilePhoneGuid].Value as BoolSettingValue;
                // Enabled only when mobile connections are on and the ringtone parameter is not
                // protected.
                mobileRingtoneVolumeSettingEnabled = connectToMobilePhona.Value && (!IsParameterProtected(MOBILE_RINGTONE_VOLUME));

                Setting oldSetting = deviceSettings[mobileRingtoneVolumeGuid];
                deviceSettings[mobileRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    mobileRingtoneVolumeSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);

                oldSetting = deviceSettings[pairedMobilePhoneGuid];
                // BONDED_MOBILE_INFORMATION is not in passwordProtectedIds, so only the explicit
                // protected ids can disable this entry.
                pairedMobilePhoneSettingEnabled = connectToMobilePhona.Value && (!IsParameterProtected(BONDED_MOBILE_INFORMATION));
                deviceSettings[pairedMobilePhoneGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    pairedMobilePhoneSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);
            }

            if (id == enableHeadsetConferencingGuid)
            {
                BoolSettingValue confEnabled = deviceSettings[enableHeadsetConferencingGuid].Value as BoolSettingValue;
                // Conference mode follows the conference toggle just chosen and its own
                // protection.
                headsetConferencingSettingEnabled = confEnabled.Value && (!IsParameterProtected(HS_CONFERENCE_MODE));

                Setting oldSetting = deviceSettings[headsetConferencingGuid];
                deviceSettings[headsetConferencingGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    headsetConferencingSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);
            }

            if (id == autoHookLifterDetectionGuid)
            {
                BoolSettingValue autoHookLifterDetection = newValue as BoolSettingValue;
                bool isHooklifterPasswordProtected = IsParameterProtected(PHONE_EHOOK_PROTOCOL);
                // Uses newValue directly: checking auto disables the manual list and unchecking
                // enables it, unless the parameter is protected.
                hookLifterSettingEnabled = (!autoHookLifterDetection.Value && !isHooklifterPasswordProtected);

                Setting oldSetting = deviceSettings[hookLifterGuid];
                deviceSettings[hookLifterGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    hookLifterSettingEnabled,
                    oldSetting.IsProtected,
                    oldSetting.CanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    oldSetting.Value);
            }

            // Rebuilt so the groups hold the replaced Setting objects.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Merges the given ids into protectedParameterIds, skipping duplicates and never removing
        /// any; they take effect the next time IsParameterProtected runs in
        /// UpdateSettingsFromDevice or SetSetting.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set
            {
                foreach (int id in value)
                {
                    if (!this.protectedParameterIds.Contains(id)) this.protectedParameterIds.Add(id);
                }
            }
        }

        public override bool SupportsResetSettingsToDefaultValues
        {
            // isPasswordProtected is set by CheckForPassword during UpdateSettingsFromDevice, so
            // it reads false before the first update.
            get { return isPasswordProtected == false; }
        }

        /// <summary>
        /// Asks for configuration mode, clears the softphone target and link control on this
        /// product id and its siblings, requests the parameter reset, waits for it, and closes the
        /// mode. A refused mode request throws; any failure is logged with its message and
        /// rethrown.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("PRO 94X0: Resetting settings to default values");
            try
            {
                if (device.GetBooleanParameter(CONFIGURATION_MODE_REQUEST, -1))
                {
                    // The link control is cleared only when the device supports it, matching the
                    // reads elsewhere.
                    if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
                    {
                        device.SetParameter(HOST_COMMUNICATION_LINK_CONTROL, false, -1);
                    }
                    // Writes the fixed GUID string shown here on this product id, and the branches
                    // below mirror it to the sibling ids.
                    device.SetParameter(TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000", -1);
                    if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                        }
                    }
                    else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                        }
                    }
                    else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                    {
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                            TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                HOST_COMMUNICATION_LINK_CONTROL, false);
                        }
                    }

                    try
                    {
                        // Writing 1 starts the reset; the loop then waits for the device to report
                        // it done.
                        device.SetParameter(RESET_PARAMETERS, 1, -1);
                        try
                        {
                            // Sleeps 500 ms per pass and keeps polling while RESET_PARAMETERS
                            // reads 0.
                            do
                            {
                                // Wait until the touchscreen has reset all parameters
                                System.Threading.Thread.Sleep(500);
                            } while (device.GetIntegerParameter(RESET_PARAMETERS, -1) == 0);
                        }
                        catch (Exception)
                        {
                            // The command may throw an exception because of the eye/contact sensor.
                        }
                    } 
                    catch (Exception)
                    {
                        // The command may throw an exception because of the eye/contact sensor.
                    }
                    finally
                    {
                        // Runs even when the reset write or the polling threw, so the granted mode
                        // is always closed.
                        device.SendCommand(APPLY_CONFIGURATION, -1);
                    }
                }
                else
                {
                    Logger.Write("PRO 94X0: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception e)
            {
                Logger.Write("PRO 94X0: ResetSettingsToDefaultValues exception: " + e.Message);
                // Logs only the message, then rethrows the original exception.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the softphone choices from the given list, keeps the device's target softphone
        /// if it is still among them, and otherwise picks and writes a new one. The preferred
        /// softphone setting is then rebuilt, and PREFERRED_SOFTPHONE is written inside
        /// configuration mode when its numeric id changes. Failures are logged and not rethrown.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> thirdpartySoftphoneInfos = value;
                // Order after the rebuild: standard first, then the given softphones in their
                // order, then none last.
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo info in thirdpartySoftphoneInfos)
                {
                    availableSoftphoneInfos.Add(info);
                }
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                try
                {
                    string spGuidValue = device.GetStringParameter(TARGET_SOFTPHONE_GUID, -1);
                    // Read before any change so the end of the setter can tell whether the numeric
                    // id must be written.
                    int preferredSoftphoneValue = device.GetIntegerParameter(PREFERRED_SOFTPHONE, -1);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(spGuidValue);
                    }
                    catch (Exception SpGuidException)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + SpGuidException);
                    }
                    // A target that is still in the list is kept as it is, with nothing written.
                    if (!availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                    {
                        // Set new soft phone
                        SoftphoneInfo lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone == true).FirstOrDefault();
                        // When IsLyncCompliant is true, the first IsLyncSoftphone entry is chosen,
                        // or the standard softphone when there is none.
                        if (device.IsLyncCompliant == true)
                        {
                            // If the device is a Lync device, the first choice shall be the Lync softphone,
                            // if it is enabled. If the Lync softphone is not enabled, use the "Standard softphone".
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
                            // On other devices the choice order is: the first IsSdkSoftphone
                            // entry; an IsLyncSoftphone entry when it is the only one given; the
                            // first non-IsLyncSoftphone entry given; and finally the standard
                            // softphone.
                            SoftphoneInfo sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone == true).FirstOrDefault();
                            if (sdkSoftphone != null)
                            {
                                // If the device is a non-Lync device and the SDK softphone is present, this shall be selected. 
                                spGuid = sdkSoftphone.Id;
                            }
                            else if ((lyncSoftphone != null) && (thirdpartySoftphoneInfos.Count == 1))
                            {
                                // Otherwise, if the "Lync softphone" is present and it is the only softphone registered
                                // with the headset, then it shall be set to be the active softphone in the headset.
                                spGuid = lyncSoftphone.Id;
                            }
                            else if (thirdpartySoftphoneInfos.Count > 0)  // if there are other softphones registered with the headset - not Lync or SDK
                            {
                                // If there's at least one non-Lync softphone registered with the headset,
                                // then the first in order taken from the list of supported softphones shall be selected
                                spGuid = Guid.Empty;
                                // Takes the first given entry that is not IsLyncSoftphone.
                                foreach (SoftphoneInfo info in thirdpartySoftphoneInfos)
                                {
                                    if (info.IsLyncSoftphone == false)
                                    {
                                        spGuid = info.Id;
                                        break;
                                    }
                                }
                                // Reached when every given entry is IsLyncSoftphone; falls back to
                                // that entry, or to the standard softphone when none was found in
                                // the list.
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
                                // If none of the above the "Standard softphone" shall be selected. 
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        // Written on this product id and mirrored to the sibling ids that the
                        // device's own id does not match.
                        device.SetParameter(TARGET_SOFTPHONE_GUID, spGuid.ToString(), -1);
                        if (device.ProductId == ADVANCED_PERFORMANCE_UC_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_MS_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_NO_AUDIO_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                        else if (device.ProductId == ADVANCED_PERFORMANCE_NO_AUDIO_PID)
                        {
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_UC_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                            device.SetLocalParameter(ADVANCED_PERFORMANCE_MS_PID, 
                                TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                    }

                    {
                        // Update preferred softphone
                        var preferredSoftphoneSettingGuidValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        SoftphoneInfo si = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        // Selects the kept or newly chosen target; an unmatched id falls back to
                        // the first entry, the standard softphone.
                        string selectedSoftphoneName = (si != null) ? si.Name : availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(
                            preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true,
                            new ListSettingValue(
                                preferredSoftphoneSettingGuidValues,
                                selectedSoftphoneName));

                        // Update settings groups
                        UpdateSettingsGroups();

                        // Example: the device held 255 and the target maps to 255, so nothing is
                        // written; a change to 8 triggers the configuration mode write.
                        int newPreferredSoftphoneValue = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                        if (newPreferredSoftphoneValue != preferredSoftphoneValue)
                        {
                            Logger.Write(String.Format("PRO 94X0: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}",
                                preferredSoftphoneValue, newPreferredSoftphoneValue));

                            // Primary configuration update
                            if (device.GetBooleanParameter(CONFIGURATION_MODE_REQUEST, -1))
                            {
                                try
                                {
                                    // A failed write is only logged; APPLY_CONFIGURATION below is
                                    // still sent to close the mode.
                                    device.SetParameter(PREFERRED_SOFTPHONE, newPreferredSoftphoneValue, -1);
                                }
                                catch (Exception e)
                                {
                                    Logger.Write("PRO 94X0: Exception setting PREFERRED_SOFTPHONE: " + e);
                                }
                                device.SendCommand(APPLY_CONFIGURATION, -1);
                            }
                            else
                            {
                                // A refused mode request leaves PREFERRED_SOFTPHONE unchanged,
                                // while TARGET_SOFTPHONE_GUID may already have been written.
                                Logger.Write("PRO 94X0: AvailableSoftphones: Configuration mode permission denied");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("PRO 94X0: Exception during initialization of preferred softphone: " + e);
                }
            }
        }

        // Private interface:

        private void UpdateSettingsGroups()
        {
            // Builds every group from the Setting objects currently in deviceSettings. Which
            // entries appear mirrors the conditions the constructor used to create them: firmware
            // level, pack levels, auto detection support, link control support and the variant
            // flag. A missing key would make the dictionary indexer throw, so these conditions
            // must stay in step.
            List<Setting> settings = new List<Setting>()
            {
                deviceSettings[toneSettingGuid],
                deviceSettings[voiceAnnouncementsGuid],
                deviceSettings[intelliToneGuid],
                deviceSettings[enableMuteReminderGuid],
                deviceSettings[enableTouchVolumeGuid],
                deviceSettings[enableTouchMuteControlGuid],
                deviceSettings[enableRingtoneInHeadsetGuid]
            };
            // Shared group id and a true flag are passed only for the headset group.
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, settings);

            // Base settings that exist in all operational variants
            settings = new List<Setting>()
            {
                deviceSettings[clickToneLevelGuid],
                deviceSettings[backlightLevelGuid],
                deviceSettings[dimDelayGuid],
                deviceSettings[langPackGuid],
                deviceSettings[languageGuid],
                deviceSettings[wirelessRangeGuid],
                deviceSettings[enableRecordingGuid]
            };
            // Same firmware test that decided whether this entry was created.
            if (HasAcceptIncomingCallOnUndock())
            {
                settings.Add(deviceSettings[acceptIncomingCallOnUndockGuid]);
            }
            // Base settings which does not exist with lower value pack versions
            if (valuePackLevel > 3 || servicePackLevel > 3)
            {
                // Packs above 3 add all four collaboration entries, in this order.
                settings.Add(deviceSettings[enableCallMergingGuid]);
                settings.Add(deviceSettings[callPriorityGuid]);
                settings.Add(deviceSettings[enableHeadsetConferencingGuid]);
                settings.Add(deviceSettings[headsetConferencingGuid]);
            }
            else
            {
                // Lower packs show only the conference mode entry; its Enabled then ignores the
                // conference toggle.
                settings.Add(deviceSettings[headsetConferencingGuid]);
            }

            baseGroup = new SettingsGroup(this.baseGroupGuid, baseGroupName, null, false, settings);

            // Softphone settings
            settings = new List<Setting>()
            {
                deviceSettings[enableSoftphoneGuid],
                deviceSettings[preferredSoftphoneGuid],
                deviceSettings[openPhoneLineOnUndockGuid],
                deviceSettings[enableWidebandAudioGuid],
                deviceSettings[softphoneRingtoneVolumeGuid]
            };

            // Comfort noise is listed only when it is also read from the device.
            if (valuePackLevel > 3 || servicePackLevel > 3)
            {
                settings.Add(deviceSettings[enableComfortNoiseGuid]);
            }
            settings.Add(deviceSettings[pcAudioControlGuid]);
            // Listed only when the device supports the parameter, although the entry itself always
            // exists.
            if (device.IsParameterSupported(HOST_COMMUNICATION_LINK_CONTROL))
            {
                settings.Add(deviceSettings[enableCommunicationLinkControlGuid]);
            }
            softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, false, settings);

            // Deskphone settings
            settings = new List<Setting>()
            {
                deviceSettings[connectToDeskPhoneGuid],
                deviceSettings[deskphoneEnableWidebandAudioGuid],
                deviceSettings[deskphoneRingtoneVolumeGuid]
            };
            // With auto detection the box is listed just before the manual list.
            if (supportsAutoEhookDetection)
            {
                settings.Add(deviceSettings[autoHookLifterDetectionGuid]);
                settings.Add(deviceSettings[hookLifterGuid]);
            }
            else
            {
                settings.Add(deviceSettings[hookLifterGuid]);
            }
            // The clear dial-tone entry is listed only for the variant, which is the only case in
            // which it exists.
            if (isDolphinAdvancedVariant)
            {
                settings.Add(deviceSettings[clearDialToneSwitchGuid]);
            }
            settings.Add(deviceSettings[micLevelGuid]);
            settings.Add(deviceSettings[deskphoneOpenPhoneOnUndockGuid]);
            deskphoneGroup = new SettingsGroup(this.deskphoneGroupGuid, deskphoneGroupName, null, false, settings);

            // Mobilephone settings
            if (isDolphinAdvancedVariant)
            {
                // Without the variant, mobilephoneGroup is never assigned, stays null, and
                // SettingsGroups leaves it out.
                mobilephoneGroup = new SettingsGroup(this.mobilephoneGroupGuid, mobilephoneGroupName, null, false, new List<Setting>()
                {
                    deviceSettings[connectToMobilePhoneGuid],
                    deviceSettings[mobileRingtoneVolumeGuid],
                    deviceSettings[pairedMobilePhoneGuid],
                });
            }
            // Product information
            productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>()
            {
                deviceSettings[audioNameGuid],
                deviceSettings[fwVersionGuid],
                deviceSettings[lyncCompliantGuid],
                deviceSettings[skuNoGuid],
                deviceSettings[dectRegionGuid]
            });
        }

        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            SoftphoneInfo selectedSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            // The standard softphone maps to 255, the none entry to 8, and any other listed entry
            // to its GnpPreferredSoftphoneId; an unlisted id stays at 255. Any result that is not
            // in supportedSoftphoneIds becomes 7. Example: if the device reported ids {7, 255},
            // the standard softphone gives 255 and the none entry gives 7.
            int result = 255;
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                result = 255;
            }
            else if (spGuid.Equals(noneSoftphoneGuid))
            {
                result = 8; // "None (Audio only)"
            }
            else if (selectedSoftphoneInfo != null)
            {
                result = selectedSoftphoneInfo.GnpPreferredSoftphoneId;
            }

            // Verify that the setting is supported by the device
            if (!supportedSoftphoneIds.Contains(result)) result = 7;

            return result;
        }

        /// <summary>
        /// Resets the flag, then sets it on the first non-zero byte of SET_CONFIGURATION_PASSWORD.
        /// A failed read leaves the flag false, because the exception is swallowed.
        /// </summary>
        private void CheckForPassword()
        {
            isPasswordProtected = false;
            // Typical "valid" case with no password is to receive array with all zeros. This means password is not enabled.
            // In all other cases password protection is enabled.
            try
            {
                byte[] passwordData = device.GetByteArrayParameter(SET_CONFIGURATION_PASSWORD, -1);
                for (int i = 0; i < passwordData.Length; i++)
                {
                    if (passwordData[i] != 0x00)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Explicit ids are protected at all times; the ids in passwordProtectedIds are protected
        /// only while a password is set. Example: PC_AUDIO counts as protected only with a
        /// password, unless it was also given through ProtectedParameterIds.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId) ||
                (isPasswordProtected && passwordProtectedIds.Contains(parameterId));
        }

        // VALUE_PACK: Features that are only supported starting from a certain firmware version.

        // The Ultra low wireless setting is supported starting with firmware version 3.19.2.
        private bool HasUltraLowWirelessRange()
        {
            // System.Version compares field by field, so 3.19.10 passes and 3.20 passes, while a
            // version with no build field, such as 3.19, counts as below 3.19.2.
            return device.FirmwareVersion >= new Version("3.19.2");
        }

        private bool HasAcceptIncomingCallOnUndock()
        {
            // Same comparison: 4.3 without a build field counts as below 4.3.0, so the accept on
            // undock entry is not created for it.
            return device.FirmwareVersion >= new Version("4.3.0");
        }
    }
}
