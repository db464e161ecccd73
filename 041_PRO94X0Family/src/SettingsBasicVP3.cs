/*
 * Holds the editable and read-only settings of one device in a dictionary keyed by setting GUID,
 * and exposes them to the host as five groups that UpdateSettingsGroups rebuilds after most
 * changes. The constructor reads fixed facts from the device (product string, firmware bytes,
 * supported hook lifter and softphone ids) and creates placeholder entries.
 * UpdateSettingsFromDevice then replaces each entry with the device's current value and its
 * enabled and protected state. SetSetting only records a new value and marks its GUID pending in
 * unwrittenSettingIds. ApplySettings, or Invoke for the three tone levels, writes pending values
 * and removes each GUID once it is written. The reload and apply paths hold the wrapper's
 * deviceAccessLock, and a few parameters are written only inside a configuration update that ends
 * with STOP_CONFIGURATION_UPDATE.
 */
using DevicePluginInterface.Settings;
using DeviceApi;
using DeviceApi.DeviceExtension;

using Microsoft.Practices.EnterpriseLibrary.Logging; using DevicePluginInterface;

using System;using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace PRO94X0Family
{
    /// <summary>
    /// This class represents the settings of the device
    /// </summary>
    internal class SettingsBasicVP3 : SettingsBase
    {
        /// <summary>
        /// Compared with device.ProductId. When the device has one of these two ids, the softphone
        /// target and link control values are also stored with SetLocalParameter under the other
        /// id, so both ids hold the same values.
        /// </summary>
        private const int DOLPHIN_BASIC_UC_PID = 0x1061; // 4129
        private const int DOLPHIN_BASIC_MS_PID = 0x1062; // 4130

        // GNP_EHOOK_TYPE_AUTO = 8
        private const int GNP_EHOOK_TYPE_AUTO = 0x08;

        // The GUID generated for non-Lync softphone support
        internal static readonly Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A"); // Pro 94xx

        /// <summary>
        /// Id of the 'None (Audio only)' entry. It is always the last entry of
        /// availableSoftphoneInfos, and ConvertSoftphoneGuidToPreferredSoftphoneId maps it to
        /// preferred softphone id 0x08.
        /// </summary>
        private readonly Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        /// <summary>
        /// Parameter ids that count as protected only while the device reports a configuration
        /// password; IsParameterProtected checks them together with isPasswordProtected.
        /// </summary>
        private readonly int[] passwordProtectedIds = new int[] { 5004, 5035, 5094, 5019, 5021, 5006, 5008 };

        /// <summary>
        /// Device used for every parameter read, write and command in this class, including inside
        /// the wrapper's lock.
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Host wrapper that supplies deviceAccessLock, its device field used as a presence check,
        /// the SoftphoneInFocus and ShowCommunicationLinkControl properties, and property-change
        /// notifications.
        /// </summary>
        private readonly IPluginWrapper pluginWrapper;

        /// <summary>
        /// Single store of all settings, keyed by setting GUID. An entry is never edited in place
        /// but replaced by a new Setting; the groups are built from this dictionary, so a replaced
        /// entry shows in SettingsGroups only after UpdateSettingsGroups runs.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// GUIDs whose new value is held in deviceSettings but not yet written to the device.
        /// SetSetting adds without duplicates, ApplySettings and Invoke remove a GUID right after
        /// its write, and UpdateSettingsFromDevice clears the whole list.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Preferred softphone ids reported in SUPPORTED_SOFTPHONES.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId replaces any id missing here with 0x07; the
        /// list stays empty when the constructor's read fails.
        /// </summary>
        private readonly List<int> supportedSoftphoneIds;

        /// <summary>
        /// True when SUPPORTED_EHOOKS contains GNP_EHOOK_TYPE_AUTO; it decides whether the
        /// automatic detection setting is created in the constructor and shown in the desk phone
        /// group.
        /// </summary>
        private readonly bool supportsAutoEhookDetection;

        /// <summary>
        /// Bytes 0 and 1 of FIRMWARE_VERSION. If either is above 3, call merging, call priority,
        /// the conferencing switch and comfort noise are read from the device and shown; both stay
        /// 0 when the read fails or returns fewer than three bytes.
        /// </summary>
        private readonly int valuePackLevel;
        private readonly int servicePackLevel;

        /// <summary>
        /// Ids the host marks as protected through ProtectedParameterIds; entries are only ever
        /// added, never removed.
        /// </summary>
        private readonly List<int> protectedParameterIds;

        /// <summary>
        /// Open-on-undock state of the desk phone as last read or written; ApplySettings compares
        /// the user's choice against it and skips the write when they match.
        /// </summary>
        private bool deskphoneOpenLinkOnUndockInitialState;
        /// <summary>
        /// Result of the last CheckForPassword. It stays false until UpdateSettingsFromDevice first
        /// runs, and SupportsResetSettingsToDefaultValues returns its inverse.
        /// </summary>
        private bool isPasswordProtected;

        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName = "None (Audio only)";

        #region Get only settings that requires no support in device

        /// <summary>
        /// Choices of the preferred softphone setting. The first entry is always the standard
        /// softphone and the last the none entry; AvailableSoftphones clears and refills this same
        /// list object.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        #endregion

        #region ProductInfo Settings

        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// The five group fields are replaced as a whole by UpdateSettingsGroups and only read by
        /// SettingsGroups.
        /// </summary>
        private SettingsGroup productInfoGroup;

        private readonly Guid productInfoGroupGuid = new Guid("655B029F-8788-4C4A-9A1D-3E71DF4D879F");

        #region audioNameSetting

        private const string audioNameName = "Windows audio device name";

        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        private readonly Guid audioNameGuid = new Guid("EE01DEDB-CDC4-4409-B15A-682915F24445");

        #endregion

        #region fwVersionSetting

        private const string fwVersionName = "Firmware version";

        private const string fwVersionHelp = "The current firmware version in this device.";

        private readonly Guid fwVersionGuid = new Guid("F3578EE4-8154-40E1-8F6F-9F93036946C8");

        #endregion

        #region lyncCompliantSetting

        private const string lyncCompliantName = "Optimized for Microsoft Lync";

        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        private readonly Guid lyncCompliantGuid = new Guid("94A388C9-8508-46C3-B060-36CD9F2DB507");

        #endregion

        #region skuNoSetting

        private const string skuNoName = "Part number";

        private const string skuNoHelp = "Stock keeping unit number.";

        private readonly Guid skuNoGuid = new Guid("D403FC93-3A3C-49E6-87F6-847350B985EC");

        #endregion

        #region dectRegionSetting

        private const string dectRegionName = "DECT region";

        private const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";

        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        #endregion

        #endregion

        #region Headset Settings

        private const string headsetGroupName = "Headset";

        private SettingsGroup headsetGroup;

        #region toneSettingSetting

        private const string toneSettingName = "Tone setting";

        private const string toneSettingHelp = "Select an audio preference for all sounds.";

        private readonly Guid toneSettingGuid = new Guid("855BABC3-C19C-4DF4-9A13-2D3293645A54");

        /// <summary>
        /// Position in this array equals the HS_BASS_BOOST value: a reload uses the device value as
        /// index, and applying writes the position of the chosen name, e.g. 'Treble' as 2.
        /// </summary>
        private readonly String[] toneSettingValueNames = new String[] { "Normal", "Bass", "Treble" };

        private bool toneSettingEnabled;

        #endregion

        #region voiceAnnouncementsSetting

        private const string voiceAnnouncementsSettingName = "Voice announcements";

        private const string voiceAnnouncementsSettingHelp = "Select which type of sound prompt you will hear when changing target phone (e.g. when you change from talking on your desk phone to talking on your " +
                                                             "softphone). 'English voice' will announce which phone has been selected. 'Tone signal' will play a melody (high-pitched melody for desk phone, and low-pitched " +
                                                             "melody for softphone).";

        private readonly Guid voiceAnnouncementsGuid = new Guid("14ED7C4D-0AA4-4FBD-9753-C975FEFC5B7A");

        /// <summary>
        /// Position 0 stands for ENGLISH_READOUT_ENABLE true and position 1 for false, both when
        /// reading and when applying.
        /// </summary>
        private readonly String[] voiceAnnouncementsSettingValueNames = new String[] { "English voice", "Tone signal" };

        private bool voiceAnnouncementsSettingEnabled;

        #endregion

        #region intelliToneSetting

        private const string intelliToneSettingName = "Audio protection (IntelliTone)";

        private const string intelliToneSettingHelp = "Select a hearing protection level that matches the number of hours you spend using the headset each day. Fenlario headsets provide these levels of hearing protection " +
                                                      "through a system called IntelliTone. All IntelliTone levels additionally provide PeakStop protection, which automatically suppresses sudden loud sounds, protecting your ears from " +
                                                      "acoustic shock.";

        private readonly Guid intelliToneGuid = new Guid("BE86655B-E2E2-4756-B521-561D30FDD247");

        /// <summary>
        /// Position equals the COMFORT_ALERT_MODE value, so a reload expects a device value from 0
        /// to 4.
        /// </summary>
        private readonly String[] intelliToneSettingValueNames = new String[] { "Basic protection against sound spikes", "Level 1: Less than 4 hours talk time a day", "Level 2: 4 to 8 hours talk time a day", "Level 3: More than 8 hours talk time a day", "Level 4: Australian TT4 standard" };

        private bool intelliToneSettingEnabled;

        #endregion

        #region enableRingtoneInHeadsetSetting

        private const string enableRingtoneInHeadsetSettingName = "Ringtone in headset";

        private const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls.";

        private readonly Guid enableRingtoneInHeadsetGuid = new Guid("9C21D83E-A22D-4378-A371-32AD52E848AB");

        private bool enableRingtoneInHeadsetSettingEnabled;

        #endregion

        #region enableMuteReminderSetting

        private const string enableMuteReminderSettingName = "Mute reminder tone";

        private const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";

        private readonly Guid enableMuteReminderGuid = new Guid("05229980-0D06-4477-B96D-D71C771A8DF7");

        private bool enableMuteReminderSettingEnabled;

        #endregion

        #region enableTouchMuteControlSetting

        private const string enableTouchMuteControlSettingName = "Headset mute touch control";

        private const string enableTouchMuteControlSettingHelp = "Enable or disable mute touch control on the headset.";

        private readonly Guid enableTouchMuteControlGuid = new Guid("3BB66CF4-1F43-4E0C-93A0-D678BECE521B");

        private bool enableTouchMuteControlSettingEnabled;

        #endregion

        #endregion

        #region Base Settings

        private const string baseGroupName = "Base";

        private SettingsGroup baseGroup;

        private readonly Guid baseGroupGuid = new Guid("63ED11EF-C60A-442A-B0D5-AA24273842EB");

        #region acceptIncomingCallOnUndockSetting

        private const string acceptIncomingCallOnUndockName = "Accept incoming calls on undock";

        private const string acceptIncomingCallOnUndockHelp = "Accept calls when the headset is lifted from the base.";

        private readonly Guid acceptIncomingCallOnUndockGuid = new Guid("D4C27D35-66CD-4DE2-A683-B85C8CFD6FD5");

        private bool acceptIncomingCallOnUndockEnabled;

        #endregion

        #region clickToneLevelSetting

        private const string clickToneLevelSettingName = "Keypad click tone volume";

        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the keypad.";

        private readonly Guid clickToneLevelGuid = new Guid("8342C509-374D-4D06-9496-381C5BA81E11");

        /// <summary>
        /// Position equals the CLICK_TONE_LEVEL value. 'Off' at position 0 also clears the
        /// setting's CanInvoke flag, so no test click can be played at that level.
        /// </summary>
        private readonly String[] clickToneLevelSettingValueNames = new String[] { "Off", "Low", "Medium", "High" };

        private bool clickToneLevelSettingEnabled;
        /// <summary>
        /// Becomes the CanInvoke flag of the click tone entry; true when the level is anything but
        /// 'Off'.
        /// </summary>
        private bool clickToneLevelSettingCanInvoke;

        #endregion

        #region wirelessRangeSetting

        private const string wirelessRangeSettingName = "Wireless range";

        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";

        private const string wirelessRangeWithUltraLowSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. " +
                                                                    "If you have issues with too many wireless devices interefering with one another, select 'Low', 'Very low' or 'Ultra low'.";

        private readonly Guid wirelessRangeGuid = new Guid("946C09C1-05D7-4D54-96AB-F3735C4E017D");

        /// <summary>
        /// Position plus one equals the ENHANCED_RAMBIP_RANGE value, because the device range
        /// starts at 1; e.g. device value 2 shows 'Low'.
        /// </summary>
        private readonly String[] wirelessRangeSettingValueNames = new String[] { "Normal", "Low", "Very low" };

        /// <summary>
        /// Used instead of the three-entry list when firmware is 3.19.2 or later; device value 4
        /// then shows 'Ultra low'.
        /// </summary>
        private readonly String[] wirelessRangeWithUltraLowSettingValueNames = new String[] { "Normal", "Low", "Very low", "Ultra low" };

        private bool wirelessRangeSettingEnabled;

        #endregion

        #region enableRecordingSetting

        private const string enableRecordingSettingName = "Call recording";

        private const string enableRecordingSettingHelp = "When enabled, audio from calls on desk phones will be forwarded to PC. Additional software is required to handle the recording; the recording is not done by Fenlario Direct. You can, for example, use the Sound Recorder application in Windows.";

        private readonly Guid enableRecordingGuid = new Guid("E2B459C3-7D0C-4462-A462-B3E9A23BB2E2");

        private bool enableRecordingSettingEnabled;

        #endregion

        #region enableCallMergingSetting

        private const string enableCallMergingSettingName = "Call merging";

        private const string enableCallMergingSettingHelp = "Select if the product shall support call merging. If call merging is supported, ongoing calls can be merged so all participants in the calls can hear each other. Calls are merged by holding down the desk phone button and softphone button at the same time.";

        private readonly Guid enableCallMergingGuid = new Guid("3F1FF68C-CFB7-4E0C-AE5C-58C356F05063");

        private bool enableCallMergingSettingEnabled;

        #endregion

        #region callPrioritySetting

        private const string callPrioritySettingName = "Call priority";

        private const string callPrioritySettingHelp = "Select a call priority when you have an incoming call and you are already on a call. 'Active call priority' continues the active call and place the new call on hold. 'New call priority' continues the new call and place the active call on hold. This feature only works when the new call is initiated or answered on the phone, and not on the headset.";

        private readonly Guid callPriorityGuid = new Guid("46872331-D21F-4FA8-ACA5-146859FA3C91");
        /// <summary>
        /// Position 0 maps to ENABLE_ACTIVE_CALL_PRIORITY true and position 1 to false.
        /// </summary>
        private readonly String[] callPrioritySettingValueNames = new String[] { "Active call priority", "New call priority" };

        private bool callPrioritySettingEnabled;

        #endregion

        #region enableHeadsetConferencingSetting

        private const string enableHeadsetConferencingSettingName = "Headset conferencing";

        private const string enableHeadsetConferencingSettingHelp = "Enable or disable headset conferencing mode (connecting multiple headsets to the same call). The new headset will need to be docked in the cradle. After docking, a tone will be heard in the primary headset. Tap the Multi-function button on the primary headset to accept the new headset into the conference call.";

        private readonly Guid enableHeadsetConferencingGuid = new Guid("3B9BFABA-1C37-45A2-83C0-A3E56D85CAD0");

        private bool enableHeadsetConferencingSettingEnabled;

        #endregion

        #region headsetConferencingSetting

        private const string headsetConferencingSettingName = "Headset conference mode";

        private const string headsetConferencingSettingHelp = "Select a headset conference mode. The default mode will end a headset conference when the call ends. In permanent mode, the conference is not terminated when a call ends; only docking the primary headset or disconnection from all secondary headsets will end the conference.";

        private readonly Guid headsetConferencingGuid = new Guid("4E0912E5-EB51-4172-AB5A-72D2F575D001");
        /// <summary>
        /// Position 0 maps to ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP true and position 1 to false.
        /// </summary>
        private readonly String[] headsetConferencingSettingValueNames = new String[] { "End headset conference after each call", "End headset conference when primary headset is docked" };

        private bool headsetConferencingSettingEnabled;

        #endregion

        #endregion

        #region Softphone Settings

        private const string softphoneGroupName = "Softphone (PC)";

        private SettingsGroup softphoneGroup;

        private readonly Guid softphoneGroupGuid = new Guid("0ABDB071-145E-44AE-8974-35A38C649C0B");

        #region softphoneRingtoneVolumeSetting

        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";

        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";

        private readonly Guid softphoneRingtoneVolumeGuid = new Guid("7E6D6D34-A4FF-4B12-BA3C-D716D825C3C5");

        /// <summary>
        /// Position equals the DIRECT_RINGTONE_LEVEL value; 'Off' at position 0 disables invoking a
        /// test ringtone.
        /// </summary>
        private readonly String[] softphoneRingtoneVolumeSettingValueNames = new String[] { "Off", "Low", "Medium", "High" };

        private bool softphoneRingtoneVolumeSettingEnabled;
        /// <summary>
        /// Becomes the CanInvoke flag of the softphone ringtone entry; true when the level is not
        /// 'Off'.
        /// </summary>
        private bool softphoneRingtoneVolumeCanInvoke;

        #endregion

        #region openPhoneLineOnUndockSetting

        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";

        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the softphone button on the keypad or tapping the multi-function button on the headset. This setting applies only when the phone target is set to softphone on the keypad.";

        private readonly Guid openPhoneLineOnUndockGuid = new Guid("B3D63D25-6ACE-40B2-ACC5-3AC4724A3ED7");

        private bool openPhoneLineOnUndockSettingEnabled;

        #endregion

        #region enableWidebandAudioSetting

        private const string enableWidebandAudioSettingName = "PC wideband audio";

        private const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";

        private readonly Guid enableWidebandAudioGuid = new Guid("14056611-5F27-4402-9F9D-50EE46C3B573");

        private bool enableWidebandAudioSettingEnabled;

        #endregion

        #region enableComfortNoiseSetting

        private const string enableComfortNoiseSettingName = "Comfort noise";

        private const string enableComfortNoiseSettingHelp = "Enable or disable a comfort noise that is added to a call. This will make it possible to hear that call is still active even when nobody is speaking.";

        private readonly Guid enableComfortNoiseGuid = new Guid("73D20FD7-7B0D-450E-AB3D-EF6063A92DF8");

        private bool enableComfortNoiseSettingEnabled;

        #endregion

        #region preferredSoftphoneSetting

        private const string preferredSoftphoneSettingName = "Preferred softphone";

        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        private readonly Guid preferredSoftphoneGuid = new Guid("50AA4897-61E9-4360-A28F-4E8B87560B23");

        private bool preferredSoftphoneSettingEnabled;

        #endregion

        #region pcAudioControlSetting

        private const string pcAudioControlSettingName = "PC audio";

        private const string pcAudioControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";

        private readonly Guid pcAudioControlGuid = new Guid("8CE896B5-11F8-48BE-82C4-78C12E2FA131");

        private bool pcAudioControlSettingEnabled;

        #endregion

        #region enableCommunicationLinkControlSetting

        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";

        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";

        private readonly Guid enableCommunicationLinkControlGuid = new Guid("255E4384-C43C-46B2-A45A-26C63631E3E3");

        private bool enableCommunicationLinkControlSettingEnabled;

        #endregion

        #endregion

        #region Deskphone Settings

        private const string deskphoneGroupName = "Desk Phone";

        private SettingsGroup deskphoneGroup;

        private readonly Guid deskphoneGroupGuid = new Guid("B7620B06-78CB-41E7-990F-99E9D0319F14");

        #region deskphoneRingtoneVolumeSetting

        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";

        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";

        private readonly Guid deskphoneRingtoneVolumeGuid = new Guid("55DE4D3B-71EA-4C76-8C8D-244E3D52F900");

        /// <summary>
        /// Position equals the SWITCH_RINGTONE_LEVEL value, with 'Off' at 0 disabling the test
        /// ringtone like the other two levels.
        /// </summary>
        private readonly String[] deskphoneRingtoneVolumeSettingValueNames = new String[] { "Off", "Low", "Medium", "High" };

        private bool deskphoneRingtoneVolumeSettingEnabled;
        /// <summary>
        /// Becomes the CanInvoke flag of the desk phone ringtone entry; true when the level is not
        /// 'Off'.
        /// </summary>
        private bool deskphoneRingtoneVolumeCanInvoke;

        #endregion

        #region deskphoneOpenPhoneOnUndockSetting

        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";

        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the keypad. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";

        private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("DF31FCA9-2875-4C95-B6E1-892095821915");

        private bool deskphoneOpenPhoneOnUndockSettingEnabled;

        #endregion

        #region deskphoneEnableWidebandAudioSetting

        private const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";

        private const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";

        private readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("4399B0EE-C098-4991-9B9C-2961E3A7EC9A");

        private bool deskphoneEnableWidebandAudioSettingEnabled;

        #endregion

        #region autoHookLifterDetectionSetting

        private const string autoHookLifterDetectionSettingName = "Automatic detection of hook lifter type";

        private const string autoHookLifterDetectionSettingHelp = "When enabled the device will attempt to automatically detect the hook lifter type of the attached desk phone. Note that it may require an incoming desk phone call before the hook lifter type can be automatically determined.";

        private readonly Guid autoHookLifterDetectionGuid = new Guid("77E2AAC6-BAE4-4E13-AA2D-2FFF7E485CAA");

        private bool autoHookLifterDetectionSettingEnabled;

        #endregion

        #region hookLifterSetting

        private const string hookLifterSettingName = "Hook lifter type";

        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";

        private readonly Guid hookLifterGuid = new Guid("0F35402C-425F-4BD9-8F52-4A7C7B6BA79C");

        /// <summary>
        /// Parallel arrays: hookLifterSettingValueNames[i] is the display name of protocol id
        /// hookLifterSettingValues[i]. These one-entry placeholders remain only when the
        /// SUPPORTED_EHOOKS read fails or returns no bytes; otherwise the constructor replaces
        /// both.
        /// </summary>
        private readonly String[] hookLifterSettingValueNames = new String[] { "None" };
        private readonly int[] hookLifterSettingValues = new int[] { 0 };

        private bool hookLifterSettingEnabled;

        #endregion

        #region micLevelSetting

        private const string micLevelSettingName = "Microphone level";

        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";

        private readonly Guid micLevelGuid = new Guid("C0AA3CA5-8675-4B46-941F-E60C45AE3F42");

        /// <summary>
        /// Position equals the SWITCH_MIC_VOLUME_ADJUSTMENT value, so the 13 names cover device
        /// values 0 through 12.
        /// </summary>
        private readonly String[] micLevelSettingValueNames = new String[] { "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)", "8", "9", "10", "11", "12", "13 (Loudest)" };

        private bool micLevelSettingEnabled;
        #endregion

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsBasicVP3"/> class.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <param name="pluginWrapper">
        /// The plugin Wrapper.
        /// </param>
        public SettingsBasicVP3(IDevice device, IPluginWrapper pluginWrapper)
        {
            // Fallback texts for the read-only product information; each stays in place when its
            // device read below fails or is never reached.
            string skuNo = "N/A";
            string valueServicePackString = string.Empty;
            string dectRegion = string.Empty;
            string audioName = "N/A";

            this.device = device;
            this.pluginWrapper = pluginWrapper;

            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();

            // Empty until the host assigns ProtectedParameterIds, so until then only the password
            // rule can mark a parameter protected.
            this.protectedParameterIds = new List<int>();

            this.supportedSoftphoneIds = new List<int>();

            // Before the host sets AvailableSoftphones the list holds only the standard and none
            // entries, so the preferred softphone setting starts with these two names.
            this.availableSoftphoneInfos = new List<SoftphoneInfo>() {
                new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName },
                new SoftphoneInfo() { Id = this.noneSoftphoneGuid, Name = noneSoftphoneName }
            };

            // All device reads share one try: the first failure is logged, the remaining reads are
            // skipped, the fields they would set keep their defaults, and construction still
            // completes.
            try
            {
                // The product string is shown as the Windows audio device name.
                audioName = device.GetStringParameter(GnDeviceApiParameterId.PRODUCT_STRING, -1);

                // A non-empty DEVICE_API_SUPPORT string is shown as the part number; an empty or
                // null string leaves 'N/A'.
                string apiSupport = this.device.GetStringParameter(GnDeviceApiParameterId.DEVICE_API_SUPPORT, -1);

                if (!string.IsNullOrEmpty(apiSupport))
                {
                    skuNo = apiSupport;
                }

                // The integer DECT_REGION value is turned into a region name by the DeviceApi
                // utility and shown read-only.
                dectRegion = DeviceApi.Utilities.GetDectRegionName(device.GetIntegerParameter(GnDeviceApiParameterId.DECT_REGION, -1));

                // Byte 0 of FIRMWARE_VERSION becomes valuePackLevel and byte 1 servicePackLevel,
                // and the whole array is formatted into the text shown beside the firmware
                // version. Fewer than three bytes leave both levels at 0 and the text empty.
                byte[] valueServicePack = device.GetByteArrayParameter(GnDeviceApiParameterId.FIRMWARE_VERSION, -1);

                if (valueServicePack != null && valueServicePack.Length > 2)
                {
                    this.valuePackLevel = valueServicePack[0];
                    this.servicePackLevel = valueServicePack[1];
                    valueServicePackString = DeviceApi.Utilities.GetValueAndServicePackString(valueServicePack);
                }

                // SUPPORTED_EHOOKS starts with a count n followed by n protocol ids. Ids other
                // than GNP_EHOOK_TYPE_AUTO become selectable hook lifter types; AUTO only sets
                // supportsAutoEhookDetection. Example: bytes 3, 2, 8, 5 give values [2, 5] with
                // their names and turn auto detection on.
                valueServicePack = device.GetByteArrayParameter(GnDeviceApiParameterId.SUPPORTED_EHOOKS, -1);
                if (valueServicePack != null && valueServicePack.Length > 0)
                {
                    byte nSupportEhooks = valueServicePack[0];
                    List<int> availableEhookIds = new List<int>();
                    List<string> availableEhookNames = new List<string>();
                    // Expects the array to hold at least 1 + count bytes, since each id is read at
                    // offset 1 + i.
                    for (int i = 0; i < nSupportEhooks; i++)
                    {
                        if (valueServicePack[1 + i] != GNP_EHOOK_TYPE_AUTO)
                        {
                            availableEhookIds.Add((int)valueServicePack[1 + i]);
                            availableEhookNames.Add(DeviceApi.Utilities.GetEhookProtocolName((int)valueServicePack[1 + i]));
                        }
                        else
                        {
                            // AUTO is kept out of the selectable list, so a manual type chosen by
                            // the user can never be the automatic mode.
                            this.supportsAutoEhookDetection = true;
                        }
                    }

                    // Both arrays are filled in the same loop, so positions stay aligned between
                    // names and ids; a count of 0 leaves both empty.
                    this.hookLifterSettingValues = availableEhookIds.ToArray();
                    this.hookLifterSettingValueNames = availableEhookNames.ToArray();
                }

                // SUPPORTED_SOFTPHONES uses the same count-then-ids layout, and the ids feed
                // ConvertSoftphoneGuidToPreferredSoftphoneId.
                valueServicePack = device.GetByteArrayParameter(GnDeviceApiParameterId.SUPPORTED_SOFTPHONES, -1);
                if (valueServicePack != null && valueServicePack.Length > 0)
                {
                    int nSupportedSoftphones = valueServicePack[0];
                    for (int i = 0; i < nSupportedSoftphones; i++)
                    {
                        this.supportedSoftphoneIds.Add((int)valueServicePack[1 + i]);
                    }
                }
            }
            catch (Exception x)
            {
                // Logged and not rethrown, so a device that fails these reads still gets a
                // settings object built from fallback values.
                Logger.Write("PRO 94X0: SettingsBasicVP3 constructor exception: " + x);
            }

            #region Initialize ProductInfo settings

            // Windows audio device name - Read Only

            this.deviceSettings[this.audioNameGuid] = new Setting(this.audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));

            // FW version - Read Only

            this.deviceSettings[this.fwVersionGuid] = new Setting(this.fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(device.FirmwareVersion.ToString(3) + " (" + valueServicePackString + ")"));

            // LYNC Compliant - Read Only

            this.deviceSettings[this.lyncCompliantGuid] = new Setting(this.lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(this.device.IsLyncCompliant ? "Yes" : "No"));

            // DECT Region - Read Only

            this.deviceSettings[this.dectRegionGuid] = new Setting(this.dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false, new StaticTextSettingValue(dectRegion));

            // SKU No - Read Only

            this.deviceSettings[this.skuNoGuid] = new Setting(this.skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            #endregion

            #region Initialize Headset settings

            // Tone Settings: 

            this.deviceSettings[this.toneSettingGuid] = new Setting(this.toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.toneSettingValueNames), this.toneSettingValueNames[0]));

            // Voice Announcements:

            this.deviceSettings[this.voiceAnnouncementsGuid] = new Setting(this.voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, this.voiceAnnouncementsSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.voiceAnnouncementsSettingValueNames), this.voiceAnnouncementsSettingValueNames[0]));

            // Intelli Tone

            this.deviceSettings[this.intelliToneGuid] = new Setting(this.intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, this.intelliToneSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.intelliToneSettingValueNames), this.intelliToneSettingValueNames[0]));

            // Ringtone in headset

            this.deviceSettings[this.enableRingtoneInHeadsetGuid] = new Setting(this.enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, this.enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Mute Reminder tone

            this.deviceSettings[this.enableMuteReminderGuid] = new Setting(this.enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, this.enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Enable touch mute control

            this.deviceSettings[this.enableTouchMuteControlGuid] = new Setting(this.enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, this.enableTouchMuteControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            #endregion

            #region Initialize Base settings

            // Accept incoming call on undock

            if (this.HasAcceptIncomingCallOnUndock())
            {
                // Created only for firmware 4.3.0 or later. UpdateSettingsFromDevice,
                // ApplySettings and UpdateSettingsGroups use the same
                // HasAcceptIncomingCallOnUndock check, so the missing key is never looked up on
                // older firmware.
                this.deviceSettings[this.acceptIncomingCallOnUndockGuid] = new Setting(this.acceptIncomingCallOnUndockGuid, acceptIncomingCallOnUndockName, acceptIncomingCallOnUndockHelp, false, false, false, true, new BoolSettingValue(false));
            }

            // Click tone level:

            this.deviceSettings[this.clickToneLevelGuid] = new Setting(this.clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, this.clickToneLevelSettingEnabled, false, true, this.clickToneLevelSettingCanInvoke, new ListSettingValue(new List<String>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[0]));

            // PC Wireless range:

            var wirelessRangeHelpText = this.HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
            // Help text and choices follow the same firmware check, giving four choices from
            // 3.19.2 on and three before.
            var wirelessRangeValues = this.HasUltraLowWirelessRange() ? this.wirelessRangeWithUltraLowSettingValueNames : this.wirelessRangeSettingValueNames;
            // 'Normal' is preselected until UpdateSettingsFromDevice reads ENHANCED_RAMBIP_RANGE.
            // Like every editable entry created in this constructor, its Enabled flag comes from a
            // field that is still false here, so it cannot be edited before the first reload.
            this.deviceSettings[this.wirelessRangeGuid] = new Setting(this.wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelpText, this.wirelessRangeSettingEnabled, false, false, true, new ListSettingValue(new List<String>(wirelessRangeValues), wirelessRangeValues[0]));

            // Enable recording

            this.deviceSettings[this.enableRecordingGuid] = new Setting(this.enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, this.enableRecordingSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Enable call merging

            this.deviceSettings[this.enableCallMergingGuid] = new Setting(this.enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, this.enableCallMergingSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Call priority

            this.deviceSettings[this.callPriorityGuid] = new Setting(this.callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, this.callPrioritySettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.callPrioritySettingValueNames), this.callPrioritySettingValueNames[0]));

            // Enable Headset Conferencing

            this.deviceSettings[this.enableHeadsetConferencingGuid] = new Setting(this.enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, this.enableHeadsetConferencingSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Headset Conferencing Setting

            this.deviceSettings[this.headsetConferencingGuid] = new Setting(this.headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, this.headsetConferencingSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.headsetConferencingSettingValueNames), this.headsetConferencingSettingValueNames[0]));

            #endregion

            #region Initialize Softphone (PC) settings

            // Softphone Ringtone Volume:

            this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(this.softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, this.softphoneRingtoneVolumeSettingEnabled, false, this.softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<String>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[0]));

            // Open phone line when headset is undocked:

            this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(this.openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, this.openPhoneLineOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Enable wideband audio:

            this.deviceSettings[this.enableWidebandAudioGuid] = new Setting(this.enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, this.enableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Comfort noise

            this.deviceSettings[this.enableComfortNoiseGuid] = new Setting(this.enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, this.enableComfortNoiseSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Preferred Softphone:

            var availableSoftphoneValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // Choices are the names of availableSoftphoneInfos in list order, preselecting the
            // first one, the standard softphone.
            this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphoneValues, availableSoftphoneValues[0]));

            // PC Audio:

            this.deviceSettings[this.pcAudioControlGuid] = new Setting(this.pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, this.pcAudioControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Show communication link control:

            this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(this.enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, this.enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            #endregion

            #region Initialize Desk Phone settings

            // Deskphone Ringtone Volume

            this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(this.deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, this.deskphoneRingtoneVolumeSettingEnabled, false, this.deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<String>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[0]));

            // Open phone line when headset is undocked

            this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(this.deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, this.deskphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Enable wideband audio

            this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(this.deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, this.deskphoneEnableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Envelop Detection algorithm

            if (this.supportsAutoEhookDetection)
            {
                // Created only when the device lists GNP_EHOOK_TYPE_AUTO. UpdateSettingsFromDevice
                // later stores this key on every device, but UpdateSettingsGroups shows it only
                // when supportsAutoEhookDetection is true.
                this.deviceSettings[this.autoHookLifterDetectionGuid] = new Setting(this.autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, this.autoHookLifterDetectionSettingEnabled, false, false, true, new BoolSettingValue(false));
            }

            // Hook Lifer type

            this.deviceSettings[this.hookLifterGuid] = new Setting(this.hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, this.hookLifterSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.hookLifterSettingValueNames), this.hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty));

            // Mic level

            this.deviceSettings[this.micLevelGuid] = new Setting(this.micLevelGuid, micLevelSettingName, micLevelSettingHelp, this.micLevelSettingEnabled, false, false, true, new ListSettingValue(new List<String>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[0]));

            #endregion

            // Builds the groups once so SettingsGroups returns filled groups before the first
            // reload; each key it reads exists by now, and the two conditional keys are guarded by
            // the same conditions there.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Gets a value indicating whether settings are available
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                // Settings are offered for every firmware version this class is created for.
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether HasSettings
        /// </summary>
        public override bool HasSettings
        {
            get
            {
                // Reported as true even when the constructor's device reads failed and only
                // fallback values exist.
                return true;
            }
        }

        /// <summary>
        /// Gets the settings groups
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // A new read-only wrapper is built on every call around the current group objects,
                // in the fixed order headset, base, softphone, desk phone, product information. A
                // caller holding an earlier collection keeps the old groups after
                // UpdateSettingsGroups replaces the fields.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { this.headsetGroup, this.baseGroup, this.softphoneGroup, this.deskphoneGroup, this.productInfoGroup });
            }
        }

        /// <summary>
        /// Update settings from the device
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            // Reloads every setting from the device, recomputes each Enabled and IsProtected flag,
            // then rebuilds the groups. Any exception is logged and rethrown; since entries are
            // replaced one at a time, those before the failure already hold device values while
            // the groups still show the old ones.
            Logger.Write("PRO 94X0: UpdateSettingsFromDevice");
            // Pending edits are dropped first, because every entry is about to be replaced by the
            // value stored in the device.
            this.unwrittenSettingIds.Clear();

            try
            {
                // The whole reload holds the wrapper's deviceAccessLock, the same lock
                // ApplySettings takes, so a reload and an apply never interleave their device
                // calls.
                lock (this.pluginWrapper.deviceAccessLock)
                {
                    // Returns without reading when the wrapper has no device; the pending list has
                    // already been cleared at this point.
                    if (this.pluginWrapper.device == null)
                    {
                        return;
                    }

                    // Must run before the first IsParameterProtected call, because that check uses
                    // isPasswordProtected for the password-only parameters.
                    this.CheckForPassword();

                    // Each setting below follows one pattern: read the value, compute protection,
                    // set its Enabled field to the inverse of protection, and replace the
                    // dictionary entry with the value mapped onto its display form.
                    bool isParameterProtected = false;

                    // Headset Settings

                    // Tone Settings
                    int iValue = device.GetIntegerParameter(GnDeviceApiParameterId.HS_BASS_BOOST, -1);
                    // The HS_BASS_BOOST value is used directly as index into
                    // toneSettingValueNames, so values 0 to 2 are expected; e.g. 1 selects 'Bass'.
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.HS_BASS_BOOST);
                    this.toneSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.toneSettingGuid] = new Setting(this.toneSettingGuid, toneSettingName, toneSettingHelp, this.toneSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.toneSettingValueNames), this.toneSettingValueNames[iValue]));

                    // Voice Announcements
                    bool bValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENGLISH_READOUT_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENGLISH_READOUT_ENABLE);
                    this.voiceAnnouncementsSettingEnabled = !isParameterProtected;
                    // true selects 'English voice' at index 0 and false 'Tone signal';
                    // ApplySettings maps index 0 back to true.
                    this.deviceSettings[this.voiceAnnouncementsGuid] = new Setting(this.voiceAnnouncementsGuid, voiceAnnouncementsSettingName, voiceAnnouncementsSettingHelp, this.voiceAnnouncementsSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.voiceAnnouncementsSettingValueNames), this.voiceAnnouncementsSettingValueNames[bValue ? 0 : 1]));

                    // Intelli Tone Settings

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.COMFORT_ALERT_MODE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.COMFORT_ALERT_MODE);
                    this.intelliToneSettingEnabled = !isParameterProtected;
                    // COMFORT_ALERT_MODE indexes the five protection names; e.g. 2 selects the
                    // Level 2 entry.
                    this.deviceSettings[this.intelliToneGuid] = new Setting(this.intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, this.intelliToneSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.intelliToneSettingValueNames), this.intelliToneSettingValueNames[iValue]));

                    // Ringtone in headset

                    bValue = device.GetBooleanParameter(GnDeviceApiParameterId.RINGTONE_ON_BASE_AND_HS_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.RINGTONE_ON_BASE_AND_HS_ENABLE);
                    this.enableRingtoneInHeadsetSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.enableRingtoneInHeadsetGuid] = new Setting(this.enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp, this.enableRingtoneInHeadsetSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(bValue));

                    // Mute Reminder Settings

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.MUTE_REMINDER_TONE_INTERVAL, -1);

                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.MUTE_REMINDER_TONE_INTERVAL);
                    this.enableMuteReminderSettingEnabled = !isParameterProtected;
                    // The interval is shown as a switch where any value above 0 reads as on.
                    // ApplySettings writes 20 for on and 0 for off, so an interval such as 10 set
                    // elsewhere shows as on and becomes 20 only if this setting is saved.
                    this.deviceSettings[this.enableMuteReminderGuid] = new Setting(this.enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, this.enableMuteReminderSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(iValue > 0));

                    int iTouchSensorsControl = device.GetIntegerParameter(GnDeviceApiParameterId.TOUCH_SENSORS_CONTROL, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.TOUCH_SENSORS_CONTROL);
                    this.enableTouchMuteControlSettingEnabled = !isParameterProtected;
                    // Only bit 0 of TOUCH_SENSORS_CONTROL belongs to this setting; e.g. 0x06 reads
                    // as off and 0x07 as on.
                    this.deviceSettings[this.enableTouchMuteControlGuid] = new Setting(this.enableTouchMuteControlGuid, enableTouchMuteControlSettingName, enableTouchMuteControlSettingHelp, this.enableTouchMuteControlSettingEnabled, isParameterProtected, false, true, new BoolSettingValue((iTouchSensorsControl & 0x01) != 0));

                    // Base Settings

                    // Click Tone Level Settings

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.CLICK_TONE_LEVEL, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.CLICK_TONE_LEVEL);
                    this.clickToneLevelSettingEnabled = !isParameterProtected;
                    // Level 0 ('Off') sets CanInvoke false; any other level lets Invoke play a
                    // test click. SetSetting recomputes the same flag from the chosen name.
                    this.clickToneLevelSettingCanInvoke = iValue != 0;

                    this.deviceSettings[this.clickToneLevelGuid] = new Setting(this.clickToneLevelGuid, clickToneLevelSettingName, clickToneLevelSettingHelp, this.clickToneLevelSettingEnabled, isParameterProtected, this.clickToneLevelSettingCanInvoke, true, new ListSettingValue(new List<String>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[iValue]));

                    // Accept incoming calls on undock

                    if (this.HasAcceptIncomingCallOnUndock())
                    {
                        // Read only on firmware 4.3.0 or later, matching the constructor, so the
                        // key exists whenever it is replaced here.
                        bValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK, -1);
                        isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK);
                        this.acceptIncomingCallOnUndockEnabled = !isParameterProtected;
                        this.deviceSettings[this.acceptIncomingCallOnUndockGuid] = new Setting(this.acceptIncomingCallOnUndockGuid, acceptIncomingCallOnUndockName, acceptIncomingCallOnUndockHelp, this.acceptIncomingCallOnUndockEnabled, isParameterProtected, false, true, new BoolSettingValue(bValue));
                    }

                    // Wireless range:

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.ENHANCED_RAMBIP_RANGE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENHANCED_RAMBIP_RANGE);
                    this.wirelessRangeSettingEnabled = !isParameterProtected;
                    var wirelessRangeHelpText = this.HasUltraLowWirelessRange() ? wirelessRangeWithUltraLowSettingHelp : wirelessRangeSettingHelp;
                    var wirelessRangeValues = this.HasUltraLowWirelessRange() ? this.wirelessRangeWithUltraLowSettingValueNames : this.wirelessRangeSettingValueNames;
                    // The device range starts at 1, so iValue - 1 indexes the names: 1 shows
                    // 'Normal', 3 'Very low', and 4 'Ultra low' only with the four-entry list of
                    // firmware 3.19.2 or later.
                    this.deviceSettings[this.wirelessRangeGuid] = new Setting(this.wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeHelpText, this.wirelessRangeSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(wirelessRangeValues), wirelessRangeValues[iValue - 1]));

                    // Recording
                    bValue = device.GetBooleanParameter(GnDeviceApiParameterId.RECORDING_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.RECORDING_ENABLE);
                    this.enableRecordingSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.enableRecordingGuid] = new Setting(this.enableRecordingGuid, enableRecordingSettingName, enableRecordingSettingHelp, this.enableRecordingSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(bValue));

                    // Starts false so the conference mode rule below has a defined input when the
                    // call management block is skipped.
                    bool enableCallManagementValue = false;
                    // The call management settings are read only when the value pack or service
                    // pack level exceeds 3; e.g. levels 4 and 0 pass, 3 and 3 do not. Otherwise
                    // these entries keep their constructor placeholders and the groups leave them
                    // out.
                    if (this.valuePackLevel > 3 || this.servicePackLevel > 3)
                    {
                        enableCallManagementValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT, -1);
                        isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT);
                        this.enableHeadsetConferencingSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.enableHeadsetConferencingGuid] = new Setting(this.enableHeadsetConferencingGuid, enableHeadsetConferencingSettingName, enableHeadsetConferencingSettingHelp, this.enableHeadsetConferencingSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(enableCallManagementValue));

                        // Call merging
                        bool enableCallMergingISettingBooleanValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENABLE_CALL_MERGING, -1);
                        isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_CALL_MERGING);
                        this.enableCallMergingSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.enableCallMergingGuid] = new Setting(this.enableCallMergingGuid, enableCallMergingSettingName, enableCallMergingSettingHelp, this.enableCallMergingSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(enableCallMergingISettingBooleanValue));

                        // Call priority
                        bool callPriorityISettingBooleanValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENABLE_ACTIVE_CALL_PRIORITY, -1);
                        isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_ACTIVE_CALL_PRIORITY);
                        this.callPrioritySettingEnabled = !isParameterProtected;
                        // true selects 'Active call priority' at index 0; ApplySettings writes
                        // true for index 0.
                        this.deviceSettings[this.callPriorityGuid] = new Setting(this.callPriorityGuid, callPrioritySettingName, callPrioritySettingHelp, this.callPrioritySettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.callPrioritySettingValueNames), this.callPrioritySettingValueNames[callPriorityISettingBooleanValue ? 0 : 1]));
                    }

                    // Headset Conferencing

                    bool headSetConferencingBooleanValue = device.GetBooleanParameter(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP);
                    // The conference mode is editable when not protected and either the firmware
                    // has no separate conferencing switch (both levels 3 or lower) or that switch
                    // is editable and on. Example: levels 4 and 0 with ENABLE_CALL_MANAGEMENT
                    // false make the mode read-only; SetSetting repeats this when the switch
                    // changes.
                    this.headsetConferencingSettingEnabled = (((this.valuePackLevel <= 3 && this.servicePackLevel <= 3) || (this.enableHeadsetConferencingSettingEnabled && enableCallManagementValue)) && !isParameterProtected);
                    // true selects 'End headset conference after each call' at index 0, false the
                    // entry that ends it when the primary headset is docked.
                    this.deviceSettings[this.headsetConferencingGuid] = new Setting(this.headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp, this.headsetConferencingSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.headsetConferencingSettingValueNames), this.headsetConferencingSettingValueNames[headSetConferencingBooleanValue ? 0 : 1]));

                    // Softphone (PC) Settings

                    // Softphone Ringtone Volume:

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.DIRECT_RINGTONE_LEVEL, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.DIRECT_RINGTONE_LEVEL);
                    this.softphoneRingtoneVolumeSettingEnabled = !isParameterProtected;
                    // Same rule as the click tone: level 0 ('Off') cannot be invoked.
                    this.softphoneRingtoneVolumeCanInvoke = iValue != 0;
                    this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(this.softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp, this.softphoneRingtoneVolumeSettingEnabled, isParameterProtected, this.softphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<String>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[iValue]));

                    // Open phone line when headset is undocked:

                    bValue = device.GetBooleanParameter(GnDeviceApiParameterId.DIRECT_LINE_ON_UNDOCK_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.DIRECT_LINE_ON_UNDOCK_ENABLE);
                    this.openPhoneLineOnUndockSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(this.openPhoneLineOnUndockGuid, openPhoneLineOnUndockSettingName, openPhoneLineOnUndockSettingHelp, this.openPhoneLineOnUndockSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(bValue));

                    // Enable wideband audio:

                    bool directWidebandEnable = device.GetBooleanParameter(GnDeviceApiParameterId.DIRECT_WIDEBAND_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.DIRECT_WIDEBAND_ENABLE);
                    this.enableWidebandAudioSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.enableWidebandAudioGuid] = new Setting(this.enableWidebandAudioGuid, enableWidebandAudioSettingName, enableWidebandAudioSettingHelp, this.enableWidebandAudioSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(directWidebandEnable));

                    // Enable comfort noice
                    if (this.valuePackLevel > 3 || this.servicePackLevel > 3)
                    {
                        // Read only above pack level 3, like the call management settings; any
                        // nonzero DIRECT_COMFORT_NOICE level reads as on, and ApplySettings writes
                        // 5 or 0.
                        int iSettingValue = device.GetIntegerParameter(GnDeviceApiParameterId.DIRECT_COMFORT_NOICE, -1);
                        isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.DIRECT_COMFORT_NOICE);
                        this.enableComfortNoiseSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.enableComfortNoiseGuid] = new Setting(this.enableComfortNoiseGuid, enableComfortNoiseSettingName, enableComfortNoiseSettingHelp, this.enableComfortNoiseSettingEnabled, isParameterProtected, false, true, new BoolSettingValue((iSettingValue != 0)));
                    }

                    // Preferred Softphone:

                    var sTargetSoftphoneGuid = device.GetStringParameter(GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, -1);
                    // If the stored string is not a valid GUID, the exception is logged and
                    // preferredSoftphoneGUID stays Guid.Empty.
                    Guid preferredSoftphoneGUID = Guid.Empty;
                    try
                    {
                        preferredSoftphoneGUID = new Guid(sTargetSoftphoneGuid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // The preferred softphone is not checked against either protected list, so it
                    // is always editable after a reload.
                    isParameterProtected = false;

                    this.preferredSoftphoneSettingEnabled = !isParameterProtected;

                    // Choice names are rebuilt from the current availableSoftphoneInfos, which
                    // AvailableSoftphones may have replaced since construction.
                    var availableSoftphoneValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    // An empty or unknown GUID matches no entry and falls back to the first one,
                    // which is always the standard softphone.
                    var currentSoftPhoneInfo = this.availableSoftphoneInfos.Where(softphoneInfo => preferredSoftphoneGUID.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var currentSoftPhoneName = (currentSoftPhoneInfo != null ? currentSoftPhoneInfo.Name : this.availableSoftphoneInfos[0].Name);

                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, isParameterProtected, false, true, new ListSettingValue(availableSoftphoneValues, currentSoftPhoneName));

                    // Keeps the wrapper's focused softphone equal to the GUID stored in the
                    // device, notifying only when it changes, so repeated reloads raise no extra
                    // notifications.
                    if (this.pluginWrapper.SoftphoneInFocus != preferredSoftphoneGUID)
                    {
                        this.pluginWrapper.SoftphoneInFocus = preferredSoftphoneGUID;
                        this.pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");    // Tell Fenlario Direct to update the side bar
                    }

                    // PC Audio:

                    bool directSwitchEnable = device.GetBooleanParameter(GnDeviceApiParameterId.DIRECT_SWITCH_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.DIRECT_SWITCH_ENABLE);
                    this.pcAudioControlSettingEnabled = !isParameterProtected;
                    // PC audio reads DIRECT_SWITCH_ENABLE directly as a switch.
                    this.deviceSettings[this.pcAudioControlGuid] = new Setting(this.pcAudioControlGuid, pcAudioControlSettingName, pcAudioControlSettingHelp, this.pcAudioControlSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(directSwitchEnable));

                    // Show communication link control:

                    if (((IParameter)this.device).IsParameterSupported((int)GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE))
                    {
                        // Read only when the device supports CALL_MANAGEMENT_USB_MODE; the entry
                        // is then always editable and never protected. Otherwise the constructor's
                        // disabled placeholder stays and the softphone group omits it.
                        bool callManagementUSBMode = device.GetBooleanParameter(GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, -1);
                        this.enableCommunicationLinkControlSettingEnabled = true;
                        this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(this.enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp, this.enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(callManagementUSBMode));
                    }
                    

                    // Desk Phone Settings

                    // Desk phone ringtone volume:

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.SWITCH_RINGTONE_LEVEL, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_RINGTONE_LEVEL);
                    this.deskphoneRingtoneVolumeSettingEnabled = !isParameterProtected;
                    this.deskphoneRingtoneVolumeCanInvoke = iValue != 0;

                    // Same scheme as the softphone ringtone, using SWITCH_RINGTONE_LEVEL for both
                    // the value and the CanInvoke flag.
                    this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(this.deskphoneRingtoneVolumeGuid, deskphoneRingtoneVolumeSettingName, deskphoneRingtoneVolumeSettingHelp, this.deskphoneRingtoneVolumeSettingEnabled, isParameterProtected, this.deskphoneRingtoneVolumeCanInvoke, true, new ListSettingValue(new List<String>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[iValue]));
                    
                    // Open phone line when headset is undocked
                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.SWITCH_LINE_ON_UNDOCK_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_LINE_ON_UNDOCK_ENABLE);
                    this.deskphoneOpenPhoneOnUndockSettingEnabled = !isParameterProtected;
                    // The raw state is remembered so ApplySettings writes
                    // SWITCH_LINE_ON_UNDOCK_ENABLE only when the user's choice differs; any
                    // nonzero value counts as on.
                    this.deskphoneOpenLinkOnUndockInitialState = (iValue != 0);
                    this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(this.deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp, this.deskphoneOpenPhoneOnUndockSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(iValue != 0));

                    // Enable wideband audio

                    var switchWidebandEnable = device.GetBooleanParameter(GnDeviceApiParameterId.SWITCH_WIDEBAND_ENABLE, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_WIDEBAND_ENABLE);
                    this.deskphoneEnableWidebandAudioSettingEnabled = !isParameterProtected;
                    this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(this.deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp, this.deskphoneEnableWidebandAudioSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(switchWidebandEnable));

                    #region E-Hook Settings

                    // Handling of E-HOOK type GNP_SWITCH_EHOOK_PROTOCOL_ID

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.SWITCH_EHOOK_PROTOCOL_ID, -1);

                    // A stored protocol of GNP_EHOOK_TYPE_AUTO means detection is switched on;
                    // that id is not a selectable type, so the list entry is chosen from the
                    // detected type read below.
                    bool isAutoHookLifterDetectionEnabled = (iValue == GNP_EHOOK_TYPE_AUTO);

                    if (isAutoHookLifterDetectionEnabled)
                    {
                        // GNP_SWITCH_EHOOK_PROTOCOL_ID is GNP_EHOOK_TYPE_AUTO (i.e. 8) which isn't supported in the plugin
                        // so we need to fone the supported device specific e-hook protocol via GNP_SWITCH_EHOOK_TYPE_DETECTED.

                        // To make the right selection in the list of supported e-hooks we need to look up the id of the
                        // detected e-hook in the list of supported e-hooks.

                        // This will be GNP_EHOOK_TYPE_UNDEFINED (i.e. 0) if no e-hook has been detected
                        // in most cases it's recommended to make a dummy call to perform the detection.

                        iValue = device.GetIntegerParameter(GnDeviceApiParameterId.SWITCH_EHOOK_TYPE_DETECTED, -1);
                    }

                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_EHOOK_PROTOCOL_ID);
                    // The manual type can be changed only while detection is off and
                    // SWITCH_EHOOK_PROTOCOL_ID is not protected.
                    this.hookLifterSettingEnabled = (!isParameterProtected) && (!isAutoHookLifterDetectionEnabled);
                    // Maps the protocol id back to its list position; e.g. with values [2, 5], id
                    // 5 gives position 1, and any id not in the array gives -1.
                    var indexOfEhookSetting = Array.IndexOf(this.hookLifterSettingValues, iValue);
                    if (indexOfEhookSetting < 0)
                    {
                        // An id not in the list shows the first entry, as the constructor does.
                        indexOfEhookSetting = 0;
                    }

                    // ElementAtOrDefault returns null when the names array is empty, so the entry
                    // then shows an empty selection instead of throwing.
                    this.deviceSettings[this.hookLifterGuid] = new Setting(this.hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp, this.hookLifterSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.hookLifterSettingValueNames), this.hookLifterSettingValueNames.ElementAtOrDefault(indexOfEhookSetting) ?? string.Empty));

                    // Handling of GNP_SWITCH_EHOOK_PROBING_ENABLE

                    this.autoHookLifterDetectionSettingEnabled = (!isParameterProtected);
                    this.deviceSettings[this.autoHookLifterDetectionGuid] = new Setting(this.autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp, this.autoHookLifterDetectionSettingEnabled, isParameterProtected, false, true, new BoolSettingValue(isAutoHookLifterDetectionEnabled));

                    #endregion

                    // Mic level:

                    iValue = device.GetIntegerParameter(GnDeviceApiParameterId.SWITCH_MIC_VOLUME_ADJUSTMENT, -1);
                    isParameterProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_MIC_VOLUME_ADJUSTMENT);
                    this.micLevelSettingEnabled = !isParameterProtected;
                    // SWITCH_MIC_VOLUME_ADJUSTMENT indexes the 13 names directly: 0 shows '1
                    // (Lowest)', 6 '7 (Medium)' and 12 '13 (Loudest)'.
                    this.deviceSettings[this.micLevelGuid] = new Setting(this.micLevelGuid, micLevelSettingName, micLevelSettingHelp, micLevelSettingEnabled, isParameterProtected, false, true, new ListSettingValue(new List<String>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[iValue]));

                    // Groups are rebuilt only after every entry has been replaced, so a failure
                    // part way leaves the previous groups and their old Setting objects in place.
                    this.UpdateSettingsGroups();
                    Logger.Write("PRO 94X0: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception x)
            {
                Logger.Write(string.Format("PRO 94X0: UpdateSettingsFromDevice exception: {0}", x));
                // Rethrown so the host learns the reload failed; the log line keeps the full
                // exception text.
                throw;
            }
        }

        /// <summary>
        /// Check if device has unsaved settings
        /// </summary>
        /// <returns>
        /// The unsaved settings
        /// </returns>
        public override bool HasUnsavedChanges()
        {
            // True while any SetSetting change still waits for ApplySettings or Invoke;
            // UpdateSettingsFromDevice clears it.
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Invoke a setting
        /// </summary>
        /// <param name="id">
        /// The setting id
        /// </param>
        public override void Invoke(Guid id)
        {
            // Plays a test sound for the click tone or one of the two ringtone levels; any other
            // id does nothing. A pending level is written first and removed from the pending list,
            // so the test uses the chosen level and ApplySettings will not write it again. Errors
            // are logged and rethrown.
            try
            {
                if (id == this.clickToneLevelGuid)
                {
                    if (this.unwrittenSettingIds.Contains(this.clickToneLevelGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;

                        // The position in the fixed names array is the device level; e.g. 'Medium'
                        // is written as 2.
                        int indexOfSetting = Array.IndexOf(this.clickToneLevelSettingValueNames, setting.Value);

                        device.SetParameter(GnDeviceApiParameterId.CLICK_TONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.clickToneLevelGuid);
                    }

                    // The test command is sent even when nothing was pending, so it plays the
                    // level already stored in the device.
                    this.device.SendCommand(GnDeviceApiParameterId.TONE_PLAYBACK_TEST_FIRST, -1);
                }

                if (id == this.softphoneRingtoneVolumeGuid)
                {
                    if (this.unwrittenSettingIds.Contains(this.softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;

                        // Same lookup as the click tone, written to DIRECT_RINGTONE_LEVEL before
                        // the softphone ringtone test command.
                        int indexOfSetting = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, setting.Value);

                        device.SetParameter(GnDeviceApiParameterId.DIRECT_RINGTONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.softphoneRingtoneVolumeGuid);
                    }

                    this.device.SendCommand(GnDeviceApiParameterId.DIRECT_RINGTONE_LEVEL_TEST, -1);
                }

                if (id == this.deskphoneRingtoneVolumeGuid)
                {
                    if (this.unwrittenSettingIds.Contains(this.deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;

                        // Same lookup, written to SWITCH_RINGTONE_LEVEL before the desk phone
                        // ringtone test command.
                        int indexOfSetting = Array.IndexOf(this.deskphoneRingtoneVolumeSettingValueNames, setting.Value);

                        device.SetParameter(GnDeviceApiParameterId.SWITCH_RINGTONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.deskphoneRingtoneVolumeGuid);
                    }

                    this.device.SendCommand(GnDeviceApiParameterId.SWITCH_RINGTONE_LEVEL_TEST, -1);
                }
            }
            catch (Exception x)
            {
                Logger.Write(string.Format("PRO 94X0: Invoke exception: {0}", x));
                throw;
            }
        }

        /// <summary>
        /// Apply settings
        /// </summary>
        public override void ApplySettings()
        {
            // Writes every pending setting to the device. Plain parameters go first; wireless
            // range, hook lifter, auto detection and preferred softphone are written only after
            // the device accepts a configuration update. Each GUID is removed right after its
            // write, so when a write throws, the later GUIDs stay pending and the next call
            // retries them.
            Logger.Write(string.Format("PRO 94X0: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));
            // Nothing pending means no lock, no device access and no group refresh or
            // notification.
            if (!this.HasUnsavedChanges())
            {
                return;
            }

            // Same lock as UpdateSettingsFromDevice, held for all writes and the cleanup in the
            // finally block.
            lock (this.pluginWrapper.deviceAccessLock)
            {
                if (this.pluginWrapper.device == null)
                {
                    return;
                }

                // inConfigMode tells the finally block whether STOP_CONFIGURATION_UPDATE must be
                // sent; exception holds the failure to rethrow after that cleanup.
                bool inConfigMode = false;
                Exception exception = null;

                try
                {
                    #region Headset

                    #region BASS_BOOST
                    if (this.unwrittenSettingIds.Contains(this.toneSettingGuid))
                    {
                        ListSettingValue tone = this.deviceSettings[this.toneSettingGuid].Value as ListSettingValue;

                        // FindIndex over the entry's own choice list gives the device level; e.g.
                        // 'Bass' is written as 1.
                        var indexOfSetting = Array.FindIndex(tone.Values.ToArray(), i => i == tone.Value);

                        device.SetParameter(GnDeviceApiParameterId.HS_BASS_BOOST, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.toneSettingGuid);
                    }
                    #endregion

                    #region READOUT_ENABLE
                    if (this.unwrittenSettingIds.Contains(this.voiceAnnouncementsGuid))
                    {
                        ListSettingValue voice = this.deviceSettings[this.voiceAnnouncementsGuid].Value as ListSettingValue;

                        var index = Array.FindIndex(voice.Values.ToArray(), i => i == voice.Value);

                        // Index 0 ('English voice') becomes true and any other index false,
                        // reversing the mapping used on reload.
                        bool indexOfSetting = (index == 0);

                        device.SetParameter(GnDeviceApiParameterId.ENGLISH_READOUT_ENABLE, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.voiceAnnouncementsGuid);
                    }
                    #endregion

                    #region INTELLITONE_MODE
                    if (this.unwrittenSettingIds.Contains(this.intelliToneGuid))
                    {
                        ListSettingValue intellitone = this.deviceSettings[this.intelliToneGuid].Value as ListSettingValue;

                        // The list position is written as COMFORT_ALERT_MODE; e.g. the Level 3
                        // entry at position 3 is written as 3.
                        var indexOfSetting = Array.FindIndex(intellitone.Values.ToArray(), i => i == intellitone.Value);

                        device.SetParameter(GnDeviceApiParameterId.COMFORT_ALERT_MODE, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.intelliToneGuid);
                    }
                    #endregion

                    #region RINGTONE_ON_BASE_AND_HS_ENABLE
                    if (this.unwrittenSettingIds.Contains(this.enableRingtoneInHeadsetGuid))
                    {
                        BoolSettingValue ringtoneInHeadset = this.deviceSettings[this.enableRingtoneInHeadsetGuid].Value as BoolSettingValue;

                        // The same value goes to both RINGTONE_ON_BASE_AND_HS_ENABLE and
                        // RINGTONE_ON_HS_ONLY_ENABLE; only the first is read back on reload.
                        device.SetParameter(GnDeviceApiParameterId.RINGTONE_ON_BASE_AND_HS_ENABLE, ringtoneInHeadset.Value, -1);
                        device.SetParameter(GnDeviceApiParameterId.RINGTONE_ON_HS_ONLY_ENABLE, ringtoneInHeadset.Value, -1);

                        this.unwrittenSettingIds.Remove(this.enableRingtoneInHeadsetGuid);
                    }
                    #endregion

                    #region MUTE_REMINDER_TONE_INTERVAL
                    if (this.unwrittenSettingIds.Contains(this.enableMuteReminderGuid))
                    {
                        BoolSettingValue muteReminder = this.deviceSettings[this.enableMuteReminderGuid].Value as BoolSettingValue;

                        // On becomes an interval of 20 and off becomes 0; any nonzero interval
                        // reads back as on.
                        device.SetParameter(GnDeviceApiParameterId.MUTE_REMINDER_TONE_INTERVAL, muteReminder.Value ? 20 : 0, -1);
                        this.unwrittenSettingIds.Remove(this.enableMuteReminderGuid);
                    }
                    #endregion

                    #region TOUCH_SENSORS_CONTROL
                    if (this.unwrittenSettingIds.Contains(this.enableTouchMuteControlGuid))
                    {
                        BoolSettingValue touchMuteControl = this.deviceSettings[this.enableTouchMuteControlGuid].Value as BoolSettingValue;

                        // The current register is read so only bit 0 changes. Example: stored 0x06
                        // and the switch turned on gives (0x06 & 0xFE) | 0x01 = 0x07; turned off
                        // from 0x07 gives 0x06.
                        var iTouchSensorsControl = device.GetIntegerParameter(GnDeviceApiParameterId.TOUCH_SENSORS_CONTROL, -1);

                        iTouchSensorsControl = iTouchSensorsControl & 0xFE; // Clearing the Mute touch control bit

                        if (touchMuteControl.Value)
                        {
                            iTouchSensorsControl = iTouchSensorsControl | 0x01; // Setting the Mute touch control bit
                        }

                        device.SetParameter(GnDeviceApiParameterId.TOUCH_SENSORS_CONTROL, iTouchSensorsControl, -1);

                        if (this.unwrittenSettingIds.Contains(this.enableTouchMuteControlGuid))
                        {
                            this.unwrittenSettingIds.Remove(this.enableTouchMuteControlGuid);
                        }
                    }
                    #endregion

                    #endregion

                    #region Base

                    #region CLICK_TONE_LEVEL
                    if (this.unwrittenSettingIds.Contains(this.clickToneLevelGuid))
                    {
                        ListSettingValue clicktone = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;

                        // This id is already gone if Invoke wrote the level earlier, so a tested
                        // level is not written twice.
                        int indexOfSetting = clicktone.Values.IndexOf(clicktone.Value);

                        device.SetParameter(GnDeviceApiParameterId.CLICK_TONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.clickToneLevelGuid);
                    }
                    #endregion

                    #region ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK
                    // The firmware check is repeated because the key exists only from 4.3.0.
                    if (this.HasAcceptIncomingCallOnUndock() && this.unwrittenSettingIds.Contains(this.acceptIncomingCallOnUndockGuid))
                    {
                        BoolSettingValue headsetDundockAnswerEnable = this.deviceSettings[this.acceptIncomingCallOnUndockGuid].Value as BoolSettingValue;
                        device.SetParameter(GnDeviceApiParameterId.ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK, headsetDundockAnswerEnable.Value, -1);
                        this.unwrittenSettingIds.Remove(this.acceptIncomingCallOnUndockGuid);
                    }
                    #endregion

                    #region RECORDING_ENABLE
                    if (this.unwrittenSettingIds.Contains(this.enableRecordingGuid))
                    {
                        BoolSettingValue recordingenable = this.deviceSettings[this.enableRecordingGuid].Value as BoolSettingValue;

                        device.SetParameter(GnDeviceApiParameterId.RECORDING_ENABLE, recordingenable.Value, -1);
                        this.unwrittenSettingIds.Remove(this.enableRecordingGuid);
                    }
                    #endregion

                    #region ENABLE_CALL_MERGING
                    if (this.unwrittenSettingIds.Contains(this.enableCallMergingGuid))
                    {
                        BoolSettingValue enableCallMergingSetting = this.deviceSettings[this.enableCallMergingGuid].Value as BoolSettingValue;

                        device.SetParameter(GnDeviceApiParameterId.ENABLE_CALL_MERGING, enableCallMergingSetting.Value, -1);
                        this.unwrittenSettingIds.Remove(this.enableCallMergingGuid);
                    }
                    #endregion

                    #region ENABLE_ACTIVE_CALL_PRIORITY
                    if (this.unwrittenSettingIds.Contains(this.callPriorityGuid))
                    {
                        ListSettingValue callPrioritySetting = this.deviceSettings[this.callPriorityGuid].Value as ListSettingValue;

                        int indexOfSetting = callPrioritySetting.Values.IndexOf(callPrioritySetting.Value);
                        // Position 0 ('Active call priority') is written as true and position 1 as
                        // false.
                        device.SetParameter(GnDeviceApiParameterId.ENABLE_ACTIVE_CALL_PRIORITY, indexOfSetting == 0, -1);
                        this.unwrittenSettingIds.Remove(this.callPriorityGuid);
                    }
                    #endregion

                    #region ENABLE_CALL_MANAGEMENT

                    // The conferencing switch is written on its own; SetSetting has already
                    // updated whether the conference mode can be edited.
                    if (this.unwrittenSettingIds.Contains(this.enableHeadsetConferencingGuid))
                    {
                        BoolSettingValue headsetConferencing = this.deviceSettings[this.enableHeadsetConferencingGuid].Value as BoolSettingValue;
                        device.SetParameter(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT, headsetConferencing.Value, -1);
                        this.unwrittenSettingIds.Remove(this.enableHeadsetConferencingGuid);

                    }
                    #endregion

                    #region ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP
                    if (this.unwrittenSettingIds.Contains(this.headsetConferencingGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.headsetConferencingGuid].Value as ListSettingValue;

                        int indexOfSetting = setting.Values.IndexOf(setting.Value);
                        // Position 0 ('End headset conference after each call') is written as
                        // true.
                        device.SetParameter(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP, indexOfSetting == 0, -1);
                        this.unwrittenSettingIds.Remove(this.headsetConferencingGuid);

                    }
                    #endregion

                    #endregion

                    #region Softphone

                    #region Direct Ringtone

                    if (this.unwrittenSettingIds.Contains(this.softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;

                        // The list position is the softphone ringtone level, with 'Off' written as
                        // 0; skipped if Invoke already wrote it.
                        int indexOfSetting = setting.Values.IndexOf(setting.Value);

                        device.SetParameter(GnDeviceApiParameterId.DIRECT_RINGTONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.softphoneRingtoneVolumeGuid);
                    }
                    #endregion

                    #region Headset Minock Control on Undock

                    if (this.unwrittenSettingIds.Contains(this.openPhoneLineOnUndockGuid))
                    {
                        BoolSettingValue setting = this.deviceSettings[this.openPhoneLineOnUndockGuid].Value as BoolSettingValue;

                        // The switch value is written as is to DIRECT_LINE_ON_UNDOCK_ENABLE.
                        device.SetParameter(GnDeviceApiParameterId.DIRECT_LINE_ON_UNDOCK_ENABLE, setting.Value, -1);
                        this.unwrittenSettingIds.Remove(this.openPhoneLineOnUndockGuid);

                    }
                    #endregion

                    #region Direct Wideband Enable

                    if (this.unwrittenSettingIds.Contains(this.enableWidebandAudioGuid))
                    {
                        var wideBandAudioSetting = this.deviceSettings[this.enableWidebandAudioGuid].Value as BoolSettingValue;

                        device.SetParameter(GnDeviceApiParameterId.DIRECT_WIDEBAND_ENABLE, wideBandAudioSetting.Value, -1);
                        this.unwrittenSettingIds.Remove(this.enableWidebandAudioGuid);
                    }
                    #endregion

                    #region Direct Comfort Noise

                    if (this.unwrittenSettingIds.Contains(this.enableComfortNoiseGuid))
                    {
                        BoolSettingValue comfortNoiseSetting = this.deviceSettings[this.enableComfortNoiseGuid].Value as BoolSettingValue;

                        // On is written as level 5 and off as 0; any nonzero level reads back as
                        // on.
                        device.SetParameter(GnDeviceApiParameterId.DIRECT_COMFORT_NOICE, comfortNoiseSetting.Value ? 5 : 0, -1);
                        this.unwrittenSettingIds.Remove(this.enableComfortNoiseGuid);
                    }
                    #endregion

                    #region Direct Switch (show Communication link control)

                    if (this.unwrittenSettingIds.Contains(this.pcAudioControlGuid))
                    {
                        BoolSettingValue directSwitchEnable = this.deviceSettings[this.pcAudioControlGuid].Value as BoolSettingValue;

                        // The PC audio switch is written directly; it needs no configuration
                        // update.
                        device.SetParameter(GnDeviceApiParameterId.DIRECT_SWITCH_ENABLE, directSwitchEnable.Value, -1);
                        this.unwrittenSettingIds.Remove(this.pcAudioControlGuid);
                    }

                    // The link control switch writes CALL_MANAGEMENT_USB_MODE and, only when a
                    // preferred softphone change is pending too, also stores it under both product
                    // ids with SetLocalParameter. The wrapper's ShowCommunicationLinkControl is
                    // then set and announced so the host can show or hide the control.
                    if (this.unwrittenSettingIds.Contains(this.enableCommunicationLinkControlGuid))
                    {
                        BoolSettingValue callManagementUSBMode = this.deviceSettings[this.enableCommunicationLinkControlGuid].Value as BoolSettingValue;

                        device.SetParameter(GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, callManagementUSBMode.Value, -1);
                        
                        if (this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                        {
                            device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, callManagementUSBMode.Value);
                            device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, callManagementUSBMode.Value);
                        }

                        this.unwrittenSettingIds.Remove(this.enableCommunicationLinkControlGuid);

                        this.pluginWrapper.ShowCommunicationLinkControl = callManagementUSBMode.Value;
                        this.pluginWrapper.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }

                    #endregion

                    #endregion

                    #region Deskphone

                    #region Direct Ringtone
                    if (this.unwrittenSettingIds.Contains(this.deskphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue setting = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;

                        // The list position is the desk phone ringtone level, written unless
                        // Invoke already did so.
                        int indexOfSetting = setting.Values.IndexOf(setting.Value);

                        device.SetParameter(GnDeviceApiParameterId.SWITCH_RINGTONE_LEVEL, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.deskphoneRingtoneVolumeGuid);
                    }
                    #endregion

                    #region Open phone line on undock
                    if (this.unwrittenSettingIds.Contains(this.deskphoneOpenPhoneOnUndockGuid))
                    {
                        BoolSettingValue setting = this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;

                        // Optimize, only setting value on change
                        if (setting.Value != this.deskphoneOpenLinkOnUndockInitialState)
                        {
                            // On is written as 0x3F and off as 0x00; a reload treats any nonzero
                            // value as on.
                            device.SetParameter(GnDeviceApiParameterId.SWITCH_LINE_ON_UNDOCK_ENABLE, setting.Value ? 0x3F : 0x00, -1);

                            // The remembered state follows the write, so a second apply with the
                            // same choice is skipped.
                            this.deskphoneOpenLinkOnUndockInitialState = setting.Value;
                        }

                        // Removed even when no write was needed, since the device already holds
                        // the chosen state.
                        this.unwrittenSettingIds.Remove(this.deskphoneOpenPhoneOnUndockGuid);
                    }
                    #endregion

                    #region SWITCH_WIDEBAND_ENABLE
                    if (this.unwrittenSettingIds.Contains(this.deskphoneEnableWidebandAudioGuid))
                    {
                        BoolSettingValue enableWideBandAudioSetting = this.deviceSettings[this.deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;

                        // The switch value is written as is to SWITCH_WIDEBAND_ENABLE.
                        device.SetParameter(GnDeviceApiParameterId.SWITCH_WIDEBAND_ENABLE, enableWideBandAudioSetting.Value, -1);
                        this.unwrittenSettingIds.Remove(this.deskphoneEnableWidebandAudioGuid);
                    }
                    #endregion

                    #region SWITCH_MIC_VOLUME_ADJUSTMENT
                    if (this.unwrittenSettingIds.Contains(this.micLevelGuid))
                    {
                        ListSettingValue muteReminder = this.deviceSettings[this.micLevelGuid].Value as ListSettingValue;

                        // The chosen position is written as the level; e.g. '7 (Medium)' at
                        // position 6 is written as 6.
                        int indexOfSetting = muteReminder.Values.IndexOf(muteReminder.Value);
                        device.SetParameter(GnDeviceApiParameterId.SWITCH_MIC_VOLUME_ADJUSTMENT, indexOfSetting, -1);
                        this.unwrittenSettingIds.Remove(this.micLevelGuid);
                    }
                    #endregion

                    #endregion

                    #region Enable configuration mode when needed

                    // Only these four settings need a configuration update. If none is pending the
                    // device is not asked, and the finally block rebuilds the groups and sends the
                    // 'Settings' notification instead.
                    if (this.unwrittenSettingIds.Contains(this.wirelessRangeGuid) ||
                        this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid) ||
                        this.unwrittenSettingIds.Contains(this.autoHookLifterDetectionGuid) ||
                        this.unwrittenSettingIds.Contains(this.hookLifterGuid))
                    {
                        Logger.Write("PRO 94X0: Entering configuration update mode");
                        // A false OPERATIONAL_MODE stops here with an exception: settings written
                        // above stay written, these four stay pending, and inConfigMode is still
                        // false so no stop command is sent.
                        if (!device.GetBooleanParameter(GnDeviceApiParameterId.OPERATIONAL_MODE, -1))
                        {
                            throw (new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again."));
                        }

                        // From here on the finally block sends STOP_CONFIGURATION_UPDATE, even if
                        // a later write fails.
                        inConfigMode = true;

                        #region ENHANCED_RAMBIP_RANGE

                        if (this.unwrittenSettingIds.Contains(this.wirelessRangeGuid))
                        {
                            ListSettingValue wirelessRangeSetting = this.deviceSettings[this.wirelessRangeGuid].Value as ListSettingValue;

                            int indexOfSetting = wirelessRangeSetting.Values.IndexOf(wirelessRangeSetting.Value);

                            // Writes position + 1 because the device range starts at 1; e.g. 'Very
                            // low' at position 2 is written as 3.
                            device.SetParameter(GnDeviceApiParameterId.ENHANCED_RAMBIP_RANGE, indexOfSetting + 1, -1);
                            this.unwrittenSettingIds.Remove(this.wirelessRangeGuid);
                        }
                        #endregion

                        #region SWITCH_EHOOK_PROTOCOL_ID / SWITCH_EHOOK_PROBING_ENABLE

                        // Stays false unless auto detection is pending and switched on, in which
                        // case the manual type write below is skipped.
                        bool autoHookLifterDetectionEnabled = false;

                        if (this.unwrittenSettingIds.Contains(this.autoHookLifterDetectionGuid))
                        {
                           autoHookLifterDetectionEnabled = ((BoolSettingValue)this.deviceSettings[this.autoHookLifterDetectionGuid].Value).Value;

                            if (autoHookLifterDetectionEnabled)
                            {
                                // Turning detection on stores the AUTO id as the protocol, which
                                // is what a reload recognises as detection being on.
                                device.SetParameter(GnDeviceApiParameterId.SWITCH_EHOOK_PROTOCOL_ID, GNP_EHOOK_TYPE_AUTO, -1);
                            }
                            else
                            {
                                // Ensure that the original value is restored after probing is stopped
                                if (!this.unwrittenSettingIds.Contains(this.hookLifterGuid))
                                {
                                    // Adding the hook lifter makes the block below write the
                                    // chosen manual type over AUTO in SWITCH_EHOOK_PROTOCOL_ID.
                                    this.unwrittenSettingIds.Add(this.hookLifterGuid);
                                }
                            }

                            this.unwrittenSettingIds.Remove(this.autoHookLifterDetectionGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.hookLifterGuid))
                        {
                            if (!autoHookLifterDetectionEnabled)
                            {
                                ListSettingValue hookLifterType = this.deviceSettings[this.hookLifterGuid].Value as ListSettingValue;

                                int indexOfSetting = hookLifterType.Values.IndexOf(hookLifterType.Value);

                                // The list position selects the protocol id from the parallel
                                // array; e.g. values [2, 5] with the second name chosen writes 5.
                                device.SetParameter(GnDeviceApiParameterId.SWITCH_EHOOK_PROTOCOL_ID, this.hookLifterSettingValues[indexOfSetting], -1);
                            }

                            // Removed in both branches, so a manual type chosen while detection
                            // was switched on is dropped rather than kept pending.
                            this.unwrittenSettingIds.Remove(this.hookLifterGuid);
                        }
                        #endregion

                        #region TARGET_SOFTPHONE_GUID
                        if (this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                        {
                            ListSettingValue preferedSoftphone = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;

                            // The entry is found by display name; a name not in the list falls
                            // back to the standard softphone GUID.
                            var preferredProfileInfo = this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == preferedSoftphone.Value).FirstOrDefault();
                            var preferredProfileIdGuid = preferredProfileInfo != null ? preferredProfileInfo.Id : standardSoftphoneGuid;
                            // Writes both the numeric preferred id, mapped and checked against
                            // supportedSoftphoneIds by ConvertSoftphoneGuidToPreferredSoftphoneId,
                            // and the GUID as text.
                            device.SetParameter(GnDeviceApiParameterId.PREFERRED_SOFTPHONE, this.ConvertSoftphoneGuidToPreferredSoftphoneId(preferredProfileIdGuid, device.FirmwareVersion), -1);
                            device.SetParameter(GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, preferredProfileIdGuid.ToString(), -1);
                            // The GUID is copied to the sibling id: a DOLPHIN_BASIC_UC_PID device
                            // stores it under DOLPHIN_BASIC_MS_PID and the other way round, so
                            // both ids hold the same target.
                            if (this.device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_UC_PID)
                            {
                                device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, preferredProfileIdGuid.ToString());
                            }
                            else if (this.device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_MS_PID)
                            {
                                device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, preferredProfileIdGuid.ToString());
                            }
                            // The wrapper's focus is updated without first comparing, unlike the
                            // reload path.
                            this.pluginWrapper.SoftphoneInFocus = preferredProfileIdGuid;
                            this.pluginWrapper.NotifyPropertyChanged("SoftphoneInFocus");    // Tell Fenlario Direct to update the side bar
                            this.unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                        }

                        #endregion
                    }

                    Logger.Write("PRO 94X0: ApplySettings done");
                    #endregion
                }
                catch (Exception x)
                {
                    // The failure is kept instead of rethrown at once, so the finally block can
                    // still end the configuration update.
                    exception = x;
                    Logger.Write(string.Format("PRO 94X0: ApplySettings exception: {0}", x));
                }
                finally
                {
                    try
                    {
                        // After a configuration update only STOP_CONFIGURATION_UPDATE is sent;
                        // otherwise the groups are rebuilt and the host is told the settings
                        // changed.
                        if (inConfigMode)
                        {
                            Logger.Write("PRO 94X0: Leaving configuration update mode");
                            device.SendCommand(GnDeviceApiParameterId.STOP_CONFIGURATION_UPDATE, -1);
                        }
                        else
                        {
                            this.UpdateSettingsGroups();
                            this.pluginWrapper.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception x)
                    {
                        // A failure during cleanup overwrites any earlier exception, so only the
                        // last one is rethrown.
                        exception = x;
                    }
                }

                if (exception != null)
                {
                    // Rethrown after the lock body has finished its cleanup; the full original
                    // exception was already logged above.
                    throw exception;
                }
            }
        }

        /// <summary>
        /// Set a setting value
        /// </summary>
        /// <param name="id">
        /// The setting id
        /// </param>
        /// <param name="newValue">
        /// The value
        /// </param>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Stores a new value without touching the device: the entry is marked pending and
            // replaced with the same metadata and the new value, then dependent flags of a few
            // settings are recomputed and the groups rebuilt.
            Logger.Write(string.Format("PRO 94X0: Change setting {0}", id));
            // An id unknown to this object is logged and ignored, without an exception.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("PRO 94X0: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Kept free of duplicates, so HasUnsavedChanges and the count logged by ApplySettings
            // see each setting once.
            if (!unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            var setting = this.deviceSettings[id];
            // Enabled and IsProtected keep the values from the last reload; only the value changes
            // here.
            this.deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            if (id == this.clickToneLevelGuid)
            {
                ListSettingValue clickTone = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                // Matches the reload rule where level 0 ('Off') clears CanInvoke; the entry is
                // rebuilt again to carry the new flag.
                this.clickToneLevelSettingCanInvoke = !clickTone.Value.Equals("Off");
                this.deviceSettings[this.clickToneLevelGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, this.clickToneLevelSettingCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }

            if (id == this.softphoneRingtoneVolumeGuid)
            {
                ListSettingValue softphoneVolume = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                // Same 'Off' rule for the softphone ringtone entry.
                this.softphoneRingtoneVolumeCanInvoke = !softphoneVolume.Value.Equals("Off");
                this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, this.softphoneRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }

            if (id == this.deskphoneRingtoneVolumeGuid)
            {
                ListSettingValue deskphoneVolume = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                // Same 'Off' rule for the desk phone ringtone entry.
                this.deskphoneRingtoneVolumeCanInvoke = !deskphoneVolume.Value.Equals("Off");
                this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, this.deskphoneRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
            }

            if (id == this.enableHeadsetConferencingGuid)
            {
                BoolSettingValue boolSettingValue = this.deviceSettings[this.enableHeadsetConferencingGuid].Value as BoolSettingValue;
                // Turning the conferencing switch on makes the conference mode editable unless
                // ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP is protected; turning it off locks the
                // mode. Only the mode's Enabled flag changes; its value and pending state stay as
                // they are.
                this.headsetConferencingSettingEnabled = boolSettingValue.Value && !this.IsParameterProtected(GnDeviceApiParameterId.ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP);
                var hesadsetConf = this.deviceSettings[this.headsetConferencingGuid];
                this.deviceSettings[this.headsetConferencingGuid] = new Setting(hesadsetConf.Id, hesadsetConf.Name, hesadsetConf.HelpText, this.headsetConferencingSettingEnabled, hesadsetConf.IsProtected, hesadsetConf.CanInvoke, hesadsetConf.IncludeInConfigurationFile, hesadsetConf.Value);
            }

            if (id == this.autoHookLifterDetectionGuid)
            {
                // Turning detection on locks the manual hook lifter type; turning it off unlocks
                // it unless SWITCH_EHOOK_PROTOCOL_ID is protected.
                var autoDetectEnabled = newValue as BoolSettingValue;
                var isProtected = this.IsParameterProtected(GnDeviceApiParameterId.SWITCH_EHOOK_PROTOCOL_ID);
                this.hookLifterSettingEnabled = ((!autoDetectEnabled.Value) && (!isProtected));
                var ehookProtocolSetting = this.deviceSettings[this.hookLifterGuid];
                this.deviceSettings[this.hookLifterGuid] = new Setting(ehookProtocolSetting.Id, ehookProtocolSetting.Name, ehookProtocolSetting.HelpText, this.hookLifterSettingEnabled, ehookProtocolSetting.IsProtected, ehookProtocolSetting.CanInvoke, ehookProtocolSetting.IncludeInConfigurationFile, ehookProtocolSetting.Value);
            }

            // Rebuilt so SettingsGroups returns the replaced entries.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Set-only: each assignment merges new ids into protectedParameterIds without removing
        /// earlier ones or adding duplicates. The ids take effect at the next
        /// UpdateSettingsFromDevice, which recomputes every IsProtected flag, and in the two
        /// SetSetting checks that call IsParameterProtected.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
            set 
            { 
                foreach (int protectedParameterId in value)
                {
                    if (!this.protectedParameterIds.Contains(protectedParameterId))
                    {
                        this.protectedParameterIds.Add(protectedParameterId);
                    }
                }
            }
        }

        /// <summary>
        /// Do the current device firmware support the resetting of settings
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reset is refused while the last CheckForPassword found a password; before the
                // first reload this returns true.
                return !this.isPasswordProtected;
            }
        }

        /// <summary>
        /// Reset settings to the default values
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            // Resets the device only when OPERATIONAL_MODE reads true and throws otherwise. The
            // link control and softphone target are first written with fixed values and mirrored
            // to the sibling product id, then the factory reset is started and polled.
            // deviceSettings is not reloaded here. Exceptions are logged by message and rethrown.
            Logger.Write("PRO 94X0: Resetting settings to default values");

            try
            {
                if (device.GetBooleanParameter(GnDeviceApiParameterId.OPERATIONAL_MODE, -1))
                {
                    // These writes sit outside the inner try, so a failure here skips both the
                    // reset and the stop command and goes straight to the outer catch.
                    device.SetParameter((int)GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, false, -1);
                    device.SetParameter((int)GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000", -1);
                    // A DOLPHIN_BASIC_UC_PID device mirrors both values under
                    // DOLPHIN_BASIC_MS_PID, and the other way round.
                    if (this.device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_UC_PID)
                    {
                        device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, false);
                    }
                    else if (device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_MS_PID)
                    {
                        device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE, false);
                    }

                    try
                    {
                        try
                        {
                            // Writing 1 starts the reset; the loop then reads SET_FACTORY_DEFAULT
                            // every 500 ms and keeps waiting while it reads 0.
                            device.SetParameter((int)GnDeviceApiParameterId.SET_FACTORY_DEFAULT, 1, -1);

                            try
                            {
                                // Errors from the reset write or the polling are swallowed, so the
                                // method returns normally even when the reset could not be
                                // confirmed.
                                do
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                                while (device.GetIntegerParameter((int)GnDeviceApiParameterId.SET_FACTORY_DEFAULT, -1) == 0);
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
                        // Sent whenever the reset write was reached, whether it succeeded, failed
                        // or was still being polled.
                        this.device.SendCommand((int)GnDeviceApiParameterId.STOP_CONFIGURATION_UPDATE, -1);
                    }

                    return;
                }

                Logger.Write("PRO 94X0: ResetSettingsToDefaultValues: Configuration mode permission denied");
                throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
            }
            catch (Exception x)
            {
                Logger.Write("PRO 94X0: ResetSettingsToDefaultValues exception: " + x.Message);
                throw;
            }
        }

        /// <summary>
        /// Set by the host with its softphone list. Rebuilds availableSoftphoneInfos, makes sure
        /// the GUID stored in the device is one of the offered entries, refreshes the preferred
        /// softphone setting, then brings PREFERRED_SOFTPHONE into line. Device errors are logged
        /// and swallowed, so the list is replaced even when the device part fails.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            { 
                #region Get only settings that requires no support in device

                List<SoftphoneInfo> softPhoneInfos = value;

                // Refilled in place with the standard entry first, the host's entries in their
                // order, and the none entry last; e.g. two host entries give four choices.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });

                foreach (var softphoneInfo in softPhoneInfos)
                {
                    this.availableSoftphoneInfos.Add(softphoneInfo);
                }

                this.availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = this.noneSoftphoneGuid , Name = noneSoftphoneName });

                #endregion

                try
                {
                    // Handling of preferred softphone id
                    string sTargetSoftphoneGuid = device.GetStringParameter(GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, -1);
                    // Read now so it can be compared later with the id derived from the final
                    // GUID.
                    int iPreferredSoftphone = device.GetIntegerParameter(GnDeviceApiParameterId.PREFERRED_SOFTPHONE, -1);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(sTargetSoftphoneGuid);
                    }
                    catch (System.Exception x)
                    {
                        Logger.Write("PRO 94X0: Invalid TARGET_SOFTPHONE_GUID value - exception: " + x);
                    }

                    // A replacement is chosen only when the stored GUID, or Guid.Empty after a
                    // parse failure, matches no entry; a matching GUID is left as stored.
                    if (!this.availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any())
                    {
                        // Current TARGET_SOFTPHONE_GUID not found in supported softphone list   
                        SoftphoneInfo deviceLyncSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        // An IsLyncCompliant device gets the first entry with IsLyncSoftphone, or
                        // the standard softphone when there is none.
                        if (device.IsLyncCompliant)
                        {
                            // Device is Lync certified, change to respective Lync product or to standard softphone.
                            if (deviceLyncSoftphoneInfo != null)
                            {
                                spGuid = deviceLyncSoftphoneInfo.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Device is not Lync certified, change to any non Lync product.
                            SoftphoneInfo deviceSdkSoftphoneInfo = this.availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            // Other devices take the first entry with IsSdkSoftphone when one
                            // exists.
                            if (deviceSdkSoftphoneInfo != null)
                            {
                                spGuid = deviceSdkSoftphoneInfo.Id;
                            }
                            else
                            {
                                // value.Count counts only the host's entries, not the added
                                // standard and none entries; with exactly one host entry and an
                                // IsLyncSoftphone entry present, that entry is chosen.
                                if (deviceLyncSoftphoneInfo != null && value.Count == 1)
                                {
                                    // No other softphone than Lync softphone found, change to Lync.
                                    spGuid = deviceLyncSoftphoneInfo.Id;
                                }
                                else
                                {
                                    // Otherwise the first host entry without IsLyncSoftphone wins;
                                    // e.g. host entries [A with IsLyncSoftphone, B] give B. If
                                    // every host entry has IsLyncSoftphone, the first such entry
                                    // of the whole list is used, else the standard softphone; an
                                    // empty host list gives the standard softphone.
                                    if (value.Count > 0)
                                    {
                                        // No device specific softphone, change to first non-Lync product in list.
                                        spGuid = Guid.Empty;
                                        foreach (var item in value)
                                        {
                                            if (!item.IsLyncSoftphone)
                                            {
                                                spGuid = item.Id;
                                                break;
                                            }
                                        }
                                        if (spGuid.Equals(Guid.Empty))
                                        {
                                            if (deviceLyncSoftphoneInfo != null)
                                            {
                                                spGuid = deviceLyncSoftphoneInfo.Id;
                                            }
                                            else
                                            {
                                                spGuid = standardSoftphoneGuid;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Nothing else supported, change to standard softphone.
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                        }

                        // Update the softphone parameter 
                        device.SetParameter(GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString(), -1);
                        // The new target is mirrored to the sibling product id, as in
                        // ApplySettings.
                        if (this.device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_UC_PID)
                        {
                            device.SetLocalParameter(DOLPHIN_BASIC_MS_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                        else if (this.device.ProductId == SettingsBasicVP3.DOLPHIN_BASIC_MS_PID)
                        {
                            device.SetLocalParameter(DOLPHIN_BASIC_UC_PID, GnDeviceApiParameterId.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        }
                    }

                    #region Update Preferred Softphone setting

                    // The entry is rebuilt with the new choice names even when the target did not
                    // change, so new host entries appear. Its Enabled flag comes from
                    // preferredSoftphoneSettingEnabled, which stays false until the first reload.
                    var availableSoftphoneValues = this.availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                    var currentSoftPhoneInfo = this.availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // A GUID still missing from the list shows the first entry, the standard
                    // softphone.
                    var currentSoftPhoneName = (currentSoftPhoneInfo != null ? currentSoftPhoneInfo.Name : this.availableSoftphoneInfos[0].Name);

                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(this.preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, this.preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphoneValues, currentSoftPhoneName));
                    this.UpdateSettingsGroups();

                    #endregion
                    
                    // Check if the preferred softphone setting should be changed
                    int spId = this.ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid, device.FirmwareVersion);
                    // Compared against the value read before any change. The write happens only
                    // when OPERATIONAL_MODE reads true, and STOP_CONFIGURATION_UPDATE is then sent
                    // even if the write failed and was only logged.
                    if (spId != iPreferredSoftphone)
                    {
                        Logger.Write(string.Format("PRO 94X0: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", iPreferredSoftphone, spId));
                        if (device.GetBooleanParameter(GnDeviceApiParameterId.OPERATIONAL_MODE, -1))
                        {
                            try
                            {
                                device.SetParameter(GnDeviceApiParameterId.PREFERRED_SOFTPHONE, spId, -1);
                            }
                            catch (System.Exception x)
                            {
                                Logger.Write("PRO 94X0: Exception setting PREFERRED_SOFTPHONE: " + x);
                            }

                            device.SendCommand(GnDeviceApiParameterId.STOP_CONFIGURATION_UPDATE, -1);
                        }
                        else
                        {
                            Logger.Write("PRO 94X0: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (System.Exception x)
                {
                    // Logged only; this setter never throws for device errors.
                    Logger.Write("PRO 94X0: " + "Exception during initialization of preferred softphone: " + x);
                }
            }
        }

        /// <summary>
        /// Recreates all five groups from deviceSettings. Membership follows the conditions used
        /// when entries are created: accept-on-undock from firmware 4.3.0, call management and
        /// comfort noise when a pack level exceeds 3, link control when CALL_MANAGEMENT_USB_MODE is
        /// supported, and auto detection when the device lists AUTO. Every key read here must
        /// already exist in deviceSettings.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Ringtone in headset is not part of this group; it is listed under the desk phone
            // group. Unlike the other groups, this one uses SettingsGroup.SharedGroupId0 as id and
            // passes true.
            List<Setting> headsetSettings = new List<Setting>() { this.deviceSettings[this.toneSettingGuid], this.deviceSettings[this.voiceAnnouncementsGuid], this.deviceSettings[this.intelliToneGuid], this.deviceSettings[this.enableMuteReminderGuid], this.deviceSettings[this.enableTouchMuteControlGuid] };
            this.headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);

            List<Setting> baseSettings = new List<Setting>() { this.deviceSettings[this.clickToneLevelGuid], this.deviceSettings[this.wirelessRangeGuid], this.deviceSettings[this.enableRecordingGuid] };
            if (this.HasAcceptIncomingCallOnUndock())
            {
                baseSettings.Add(this.deviceSettings[this.acceptIncomingCallOnUndockGuid]);
            }
            // Above pack level 3 the base group gains merging, priority and the conferencing
            // switch ahead of the conference mode; otherwise only the mode is shown, and the
            // reload keeps it editable on its own.
            if (this.valuePackLevel > 3 || this.servicePackLevel > 3)
            {
                baseSettings.Add(this.deviceSettings[this.enableCallMergingGuid]);
                baseSettings.Add(this.deviceSettings[this.callPriorityGuid]);
                baseSettings.Add(this.deviceSettings[this.enableHeadsetConferencingGuid]);
                baseSettings.Add(this.deviceSettings[this.headsetConferencingGuid]);
            }
            else
            { 
                baseSettings.Add(this.deviceSettings[this.headsetConferencingGuid]);
            }

            this.baseGroup = new SettingsGroup(this.baseGroupGuid, baseGroupName, null, false, baseSettings);

            List<Setting> softphoneSettings = new List<Setting>() { this.deviceSettings[this.preferredSoftphoneGuid], this.deviceSettings[this.openPhoneLineOnUndockGuid], this.deviceSettings[this.enableWidebandAudioGuid], this.deviceSettings[this.softphoneRingtoneVolumeGuid] };

            if (this.valuePackLevel > 3 || this.servicePackLevel > 3)
            {
                softphoneSettings.Add(this.deviceSettings[this.enableComfortNoiseGuid]);
            }

            softphoneSettings.Add(this.deviceSettings[this.pcAudioControlGuid]);
            // Same support check as the reload, so the link control appears only where its value
            // was read from the device.
            if (((IParameter)this.device).IsParameterSupported((int)GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE))
            {
                softphoneSettings.Add(this.deviceSettings[this.enableCommunicationLinkControlGuid]);
            }

            this.softphoneGroup = new SettingsGroup(this.softphoneGroupGuid, softphoneGroupName, null, false, softphoneSettings);

            List<Setting> deskphoneSettings = new List<Setting>() { this.deviceSettings[this.deskphoneEnableWidebandAudioGuid], this.deviceSettings[this.deskphoneRingtoneVolumeGuid] };

            // With auto detection its switch is placed right before the manual type; the type
            // itself is listed in both cases.
            if (this.supportsAutoEhookDetection)
            {
                deskphoneSettings.Add(this.deviceSettings[this.autoHookLifterDetectionGuid]);
                deskphoneSettings.Add(this.deviceSettings[this.hookLifterGuid]);
            }
            else
            {
                deskphoneSettings.Add(this.deviceSettings[this.hookLifterGuid]);
            }

            deskphoneSettings.Add(this.deviceSettings[this.micLevelGuid]);
            deskphoneSettings.Add(this.deviceSettings[this.enableRingtoneInHeadsetGuid]);
            deskphoneSettings.Add(this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid]);

            this.deskphoneGroup = new SettingsGroup(this.deskphoneGroupGuid, deskphoneGroupName, null, false, deskphoneSettings);

            // Product information is built last and returned last by SettingsGroups; its entries
            // are set only in the constructor.
            this.productInfoGroup = new SettingsGroup(this.productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>() { this.deviceSettings[this.audioNameGuid], this.deviceSettings[this.fwVersionGuid], this.deviceSettings[this.lyncCompliantGuid], this.deviceSettings[this.skuNoGuid], this.deviceSettings[this.dectRegionGuid] });
        }

        /// <summary>
        /// Maps a softphone GUID to the numeric PREFERRED_SOFTPHONE id: the standard GUID gives
        /// 0xff, the none GUID 0x08, a listed entry its GnpPreferredSoftphoneId, and an unknown
        /// GUID also 0xff. Any result missing from supportedSoftphoneIds becomes 0x07. Example:
        /// supported [7, 8] turns the standard GUID's 0xff into 7 and keeps 8 for none; an empty
        /// supported list turns every GUID into 7.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid, Version fwVersion)
        {
            var foundProfile = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            int preferredSoftphoneId = 0xff;
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                preferredSoftphoneId = 0xff;
            }
            else if (spGuid.Equals(this.noneSoftphoneGuid))
            {
                preferredSoftphoneId = 0x08;
            }
            else if (foundProfile != null)
            {
                preferredSoftphoneId = foundProfile.GnpPreferredSoftphoneId;
            }

            // Check if new preferred softphone is supported
            if ( !this.supportedSoftphoneIds.Contains(preferredSoftphoneId) )
            {
                preferredSoftphoneId = 0x07; // Standard softphone
            }

            return preferredSoftphoneId;
        }

        /// <summary>
        /// Check if device has configuration password set.
        /// </summary>
        private void CheckForPassword()
        {
            // Reset first so a failed read counts as no password; any nonzero byte in the
            // SESSION_ID array sets isPasswordProtected, and read errors are swallowed.
            this.isPasswordProtected = false;
            try
            {
                byte[] isSet = device.GetByteArrayParameter(GnDeviceApiParameterId.SESSION_ID, -1);
                foreach (byte passwordByte in isSet)
                {
                    if (passwordByte != 0)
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
            // A parameter is protected when the host listed it, or when a password is set and it
            // is in passwordProtectedIds. With an empty host list, an id from passwordProtectedIds
            // counts as protected only while isPasswordProtected is true.
            return this.protectedParameterIds.Contains(parameterId) || (this.isPasswordProtected && this.passwordProtectedIds.Contains(parameterId));
        }

        private bool HasUltraLowWirelessRange()
        {
            // Selects the four-choice wireless range list and its help text for firmware 3.19.2 or
            // later; e.g. 3.19.1 gets three choices.
            return this.device.FirmwareVersion >= new Version("3.19.2");
        }

        private bool HasAcceptIncomingCallOnUndock()
        {
            // Gates the accept-on-undock setting everywhere it is used: creation, reload, apply
            // and grouping.
            return this.device.FirmwareVersion >= new Version("4.3.0");
        }
    }
}
