/*
 * Presents a headset-and-base device's parameters as grouped Setting objects for a settings UI,
 * translating between device parameter values and the list, bool, text and button values the UI
 * edits. The constructor reads fixed product data and the device's option lists, then registers a
 * placeholder Setting for every GUID. UpdateSettingsFromDevice overwrites those placeholders with
 * live values while holding the plugin device's access lock. SetSetting stores edits in
 * deviceSettings and queues their GUIDs in unwrittenSettingIds, and ApplySettings later writes
 * each queued value back, entering the device's configuration mode only for the settings that need
 * it. After each change the six display groups are rebuilt by UpdateSettingsGroups, because every
 * edit replaces the Setting object held in the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace MOTIONOFFICE
{
    /// <summary>
    /// Each Setting is built positionally as (id, name, help text, enabled, protected, can invoke,
    /// include in configuration file, value), the same order SetSetting reads back from an existing
    /// Setting's properties. Settings are replaced, not mutated: any change creates a new Setting
    /// and stores it under the same GUID in deviceSettings.
    /// </summary>
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Compared with device.ProductId. A match makes the product-information row read "Yes",
        /// and it makes the AvailableSoftphones setter prefer an entry with IsLyncSoftphone set.
        /// </summary>
        private const int MS_PID = 0x1062;
        /// <summary>
        /// Hook-lifter protocol value that the constructor drops from the selectable list.
        /// UpdateSettingsFromDevice treats it as automatic mode: it shows the probed protocol
        /// instead and disables the row.
        /// </summary>
        private const int GNP_EHOOK_TYPE_AUTO = 0x08;

        /// <summary>
        /// Display name of the built-in softphone entry. That entry is kept at index 0 of
        /// availableSoftphoneInfos and serves as the fallback selection in the preferred-softphone
        /// list.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        private const string productInfoGroupName = "Product Information";
        private readonly Guid productInfoGroupGuid = new Guid("F2BBE347-E2D0-426E-9B6F-951065F6C393");
        /// <summary>
        /// The six group fields are replaced wholesale by UpdateSettingsGroups and read by the
        /// SettingsGroups property. They stay null until the constructor's final call to
        /// UpdateSettingsGroups.
        /// </summary>
        private SettingsGroup productInfoGroup;

        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private readonly Guid audioNameGuid = new Guid("3E054DD6-2A1B-4621-821B-B71A0A35B37F");

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("2E61F2A9-3327-4E28-B24B-E8725638BF7E");

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private readonly Guid lyncCompliantGuid = new Guid("F71F0B78-8F79-4F57-A02A-F4CD16AD69E4");

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("639E20C0-14B2-4B4F-B9D0-F3B12A70B2D4");

        private const string headsetGroupName = "Headset";
        private readonly Guid headsetGroupGuid = new Guid("3688109F-C0EA-4C5A-B727-C92C422AF82D");
        private SettingsGroup headsetGroup;

        /// <summary>
        /// The index into this array is the sound profile number. UpdateSettingsFromDevice selects
        /// the entry at byte 4 of the sound-profile parameter, and ApplySettings writes the chosen
        /// index as the second byte of a two-byte array.
        /// </summary>
        private readonly string[] soundSettingValueNames = new[] { "Office", "Car", "Outdoor" };

        private const string soundSettingName = "Sound profile";
        private const string soundSettingHelp = "This setting enables you to adjust the headset sound to suit your personal preferences or needs.";
        /// <summary>
        /// The per-setting *Enabled flags start false, so every editable setting registered by the
        /// constructor starts out disabled. UpdateSettingsFromDevice then sets each flag to the
        /// inverse of its protection state, and some rows are also gated on the softphone or
        /// desk-phone switch.
        /// </summary>
        private bool soundSettingEnabled;
        private readonly Guid soundSettingGuid = new Guid("0405130E-738F-4E88-888D-1F8BAED90E15");

        /// <summary>
        /// Two-entry list. Index 0 corresponds to a device volume parameter of 0, and index 1
        /// corresponds to any positive value. ApplySettings writes 0 for the first entry and 3 for
        /// the second, so a read after a write selects the same entry.
        /// </summary>
        private readonly string[] audioProtectionSettingValueNames = new[] { "Basic protection against sound spikes. No auto volume", "Auto adjust volume for 8 hours average daily exposure" };

        private const string audioProtectionSettingName = "Audio protection (SafeTone)";
        private const string audioProtectionSettingHelp = "The headset will always use PeakStop " +
            "protect you against sound spikes. You can select to also enable SafeTone to let the headset " +
            "auto adjust the volume level, to limit your daily exposure to audio.";
        private bool audioProtectionSettingEnabled;
        private readonly Guid audioProtectionSettingGuid = new Guid("B839EDA1-2A0D-476D-B5DB-BFFCFE253BAB");

        private const string enableMrtSettingName = "Mute reminder tone";
        private const string enableMrtSettingHelp = "When enabled, a periodic reminder tone is played in the headset while its microphone is muted.";
        private bool enableMrtSettingEnabled;
        private readonly Guid enableMrtGuid = new Guid("7977B62E-330F-44B3-815C-943124BFA106");

        private const string busyLightSettingName = "Busylight";
        private const string busyLightSettingHelp = "When you get an incoming call or are in a call, a red light around the headset speaker will illuminate. This will indicate that you are busy.";
        private bool busyLightSettingEnabled;
        private readonly Guid busyLightGuid = new Guid("7450F915-6707-46DA-80A3-241F7551DD05");

        private const string voiceControlSettingName = "Voice guidance and control";
        private const string voiceControlSettingHelp = "Voice guidance provides speech based information about headset state and can " +
            "guide you through e.g. Bluetooth pairing. Voice control lets you control the headset with your voice.";
        private bool voiceControlSettingEnabled;
        private readonly Guid voiceControlGuid = new Guid("F8BCEE32-CBA5-465A-9D98-BE208CBAE62B");

        private const string callAssistSettingName = "Call assist";
        private const string callAssistSettingHelp = "A motion sensor lets you answer a call by taking on your headset.";
        private bool callAssistSettingEnabled;
        private readonly Guid callAssistGuid = new Guid("441823CD-5AA8-4D5A-A38D-B905B16DF2B3");

        private const string powerNapSettingName = "Power nap";
        private const string powerNapSettingHelp = "Turns off the headset to save battery when not being used.";
        private bool powerNapSettingEnabled;
        private readonly Guid powerNapGuid = new Guid("328DFE0E-BC77-4BCD-B116-4E08590E6657");

        private const string ivcSettingName = "Intelligent volume control";
        private const string ivcSettingHelp = "Automatically adjusts speaker volume.";
        private bool ivcSettingEnabled;
        private readonly Guid ivcGuid = new Guid("7C5E6CA8-674C-4284-B676-F5470F01C1B5");

        private const string autoRejectMobileSettingName = "Auto reject mobile call";
        private const string autoRejectMobileSettingHelp = "When enabled, the headset will automatically reject an incoming call if you are busy on another call.";
        private bool autoRejectMobileSettingEnabled;
        private readonly Guid autoRejectMobileGuid = new Guid("FC0AE274-54F1-46E7-B0FB-25432B11F072");

        private const string headsetLanguageName = "Voice prompt language";
        private const string headsetLanguageHelp = "Voice prompt language. Changing the voice prompt language requires a firmware update.";
        private readonly Guid headsetLanguageGuid = new Guid("37B5BCB0-A00F-46A9-AACA-6485BF1526D5");
        /// <summary>
        /// Starts empty so the constructor can show a blank text. UpdateSettingsFromDevice copies
        /// the plugin device's voicePromptLanguage here, and a null copy makes UpdateSettingsGroups
        /// leave the language row out of the headset group.
        /// </summary>
        private string languageName = string.Empty;

        private const string connectHeadsetControlSettingName = "Connect headset";
        private const string connectHeadsetControlSettingHelp = "Attempt to connect the Nordvox MOTION OFFICE to a paired headset.";
        private const bool connectHeadsetControlSettingEnabled = true;
        private readonly Guid connectHeadsetControlGuid = new Guid("1737ED6C-9FAD-4491-8B83-AA6F1A1C3DCA");

        private const string disconnectHeadsetControlSettingName = "Disconnect headset";
        private const string disconnectHeadsetControlSettingHelp = "Disconnect the headset from the base.";
        private const bool disConnectHeadsetControlSettingEnabled = true;
        private readonly Guid disconnectHeadsetControlGuid = new Guid("9A052672-AB76-4D04-932B-81B093EECCAA");

        private const string baseGroupName = "Base";
        private readonly Guid baseGroupGuid = new Guid("98D9D5E7-9A51-4CF1-9302-176F18E280BD");
        private SettingsGroup baseGroup;

        /// <summary>
        /// The index equals the device's click-tone level. UpdateSettingsFromDevice uses the read
        /// value directly as an index (0 to 3), and ApplySettings writes the selected index back.
        /// Index 0 ("Off") is the one level for which the test button is turned off.
        /// </summary>
        private readonly string[] clickToneLevelSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string clickToneLevelSettingName = "Touch screen click tone volume";
        private const string clickToneLevelSettingHelp = "Select the volume level for the sound made when you tap on the touch screen.";
        private bool clickToneLevelSettingEnabled;
        /// <summary>
        /// Mirrors the CanInvoke flag of the click-tone Setting. It is true when the level is not
        /// Off, and in that case Invoke turns the level into a LOW, MED or HIGH test parameter.
        /// </summary>
        private bool clickToneLevelSettingCanInvoke;
        private readonly Guid clickToneLevelGuid = new Guid("2332816A-FA2C-479C-858C-CA3637A771D4");

        private const string softphoneRingtoneTypeName = "Base ringtone";
        private const string softphoneRingtoneTypeHelp = "Select ringtone for incoming calls.";
        private bool softphoneRingtoneTypeEnabled;
        private readonly Guid softphoneRingtoneTypeGuid = new Guid("C27A0FD8-A91C-4DB6-9F67-D2726A03C066");
        /// <summary>
        /// Parallel arrays filled by the constructor from the device's available-ringtone list:
        /// names[i] is displayed, and values[i] is the device value written to SPEAKER_VOLUME. Both
        /// stay empty when the list cannot be read, which is why lookups on them use FirstOrDefault
        /// or an IndexOf check.
        /// </summary>
        private readonly string[] softphoneRingtoneTypeSettingValueNames = new string[0];
        private readonly int[] softphoneRingtoneTypeSettingValues = new int[0];

        /// <summary>
        /// Ten levels, displayed as 1 to 10. The device value is the index plus one, so
        /// UpdateSettingsFromDevice subtracts 1 when reading and ApplySettings adds 1 when writing.
        /// </summary>
        private readonly string[] backlightLevelSettingValueNames = new[] { "1 (Darkest)", "2", "3", "4", "5", "6", "7", "8", "9", "10 (Brightest)" };

        private const string backlightLevelSettingName = "Touch screen backlight level";
        private const string backlightLevelSettingHelp = "Select the brightness level for the touch screen.";
        private bool backlightLevelSettingEnabled;
        private readonly Guid backlightLevelGuid = new Guid("C657B1C0-B6E5-46A7-91D0-C02FF82F963D");

        /// <summary>
        /// Parallel arrays: names[i] is shown, and values[i] is the delay in seconds written to
        /// DIM_DELAY. Reading maps any device delay to the nearest entry, so the two arrays must
        /// stay the same length and in the same order.
        /// </summary>
        private readonly string[] dimDelaySettingValueNames = new[] { "Never dim", "10", "30", "60", "90", "120" };
        private readonly int[] dimDelaySettingValues = new[] { 0, 10, 30, 60, 90, 120 };

        private const string dimDelaySettingName = "Touch screen dimmer delay";
        private const string dimDelaySettingHelp = "Select the dimming (in seconds) delay for the touch screen (after a period of inactivity). The touch screen will brighten when touched or when there is an incoming call.";
        private bool dimDelaySettingEnabled;
        private readonly Guid dimDelayGuid = new Guid("73B32333-6640-4321-BBE7-3B6B8E63C6BD");

        private const string langPackName = "Touch screen language pack";
        private const string langPackHelp = "Language pack. NOTE: The language pack can only be changed by a firmware update.";
        private readonly Guid langPackGuid = new Guid("D4CF2A87-30FF-4BEF-951F-AE53A395D587");

        private readonly Guid languageGuid = new Guid("C0B8844D-1675-4DAF-BB8A-C40C5C3647A4");

        /// <summary>
        /// Reassigned by the constructor from the device's language list. values[i] is the device
        /// language code written to LANGUAGE_UI, and names[i] is its display name. Empty arrays
        /// give an empty selection rather than an exception.
        /// </summary>
        private string[] languageSettingValueNames = new string[0];
        private int[] languageSettingValues = new int[0];

        private const string languageSettingName = "Touch screen language";
        private const string languageSettingHelp = "Select whcih language is displayed on the touch screen.";
        private bool languageSettingEnabled;

        /// <summary>
        /// Device wireless-range values are 1-based: entry i corresponds to device value i + 1. So
        /// "Normal" is 1 and "Very low" is 3.
        /// </summary>
        private readonly string[] wirelessRangeSettingValueNames = new[] { "Normal", "Low", "Very low" };

        private const string wirelessRangeSettingName = "Wireless range";
        private const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        private bool wirelessRangeSettingEnabled;
        private readonly Guid wirelessRangeGuid = new Guid("4C107EC3-9DD8-4A97-8C43-051398AF9CFD");

        private const string softphoneGroupName = "Softphone (PC)";
        private readonly Guid softphoneGroupGuid = new Guid("4ABAB786-DEE3-42ED-A99E-F9D3F0A6C827");
        private SettingsGroup softphoneGroup;

        private const string enableSoftphoneSettingName = "Connect to softphone (PC)";
        private const string enableSoftphoneSettingHelp = "Enable or disable softphone support. When disabled the device cannot play audio from the PC.";
        private bool enableSoftphoneSettingEnabled;
        private readonly Guid enableSoftphoneGuid = new Guid("95B67AFA-2B38-452E-A81E-5195A8D16C6E");

        /// <summary>
        /// All three ringtone-volume lists (softphone, desk phone, mobile) work the same way: the
        /// device level is used directly as the index, and 0 is Off. Invoke looks up all three
        /// selections in this array.
        /// </summary>
        private readonly string[] softphoneRingtoneVolumeSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";
        private bool softphoneRingtoneVolumeSettingEnabled;
        private bool softphoneRingtoneVolumeCanInvoke;
        private readonly Guid softphoneRingtoneVolumeGuid = new Guid("6C004DF5-828D-4889-AC3E-AC646655CFAC");

        private const string openPhoneLineOnUndockSettingName = "Open phone line when headset is undocked";
        private const string openPhoneLineOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. This is similar to pressing the green handset button on the touch screen or tapping the Multi-function button on the headset. This setting applies only when the phone target is set to softphone on the touch screen.";
        private bool openPhoneLineOnUndockSettingEnabled;
        private readonly Guid openPhoneLineOnUndockGuid = new Guid("BF1E2DC6-EC79-4CAB-9BFE-3FA3712BEACB");

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private bool preferredSoftphoneSettingEnabled;
        private readonly Guid preferredSoftphoneGuid = new Guid("8E32F97C-DC4F-4892-9DAB-30AC0718EBBD");

        private const string pcAudioControlControlSettingName = "PC audio";
        private const string pcAudioControlControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";
        private bool pcAudioControlControlSettingEnabled;
        private readonly Guid pcAudioControlGuid = new Guid("21B84C79-3C83-4817-A80A-6A5C895A9AAF");

        private const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        private const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";
        private bool enableCommunicationLinkControlSettingEnabled;
        private readonly Guid enableCommunicationLinkControlGuid = new Guid("9E6A06DF-1E1E-4859-B7ED-AA9C6277E865");

        private const string deskphoneGroupName = "Desk Phone";
        private readonly Guid deskphoneGroupGuid = new Guid("266BEB33-6852-45C9-A6A8-208027B74002");
        private SettingsGroup deskphoneGroup;

        private const string connectToDeskPhoneSettingName = "Connect to desk phone";
        private const string connectToDeskPhoneSettingHelp = "Enable or disable connections to a desk phone.";
        private bool connectToDeskPhoneSettingEnabled;
        private readonly Guid connectToDeskPhoneGuid = new Guid("1768FE3F-7E76-4515-8DE7-E937E662A232");

        private readonly string[] deskphoneRingtoneVolumeSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string deskphoneRingtoneVolumeSettingName = "Base ringtone volume";
        private const string deskphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a desk phone.";
        private bool deskphoneRingtoneVolumeSettingEnabled;
        private bool deskphoneRingtoneVolumeCanInvoke;
        private readonly Guid deskphoneRingtoneVolumeGuid = new Guid("1BB58B19-F7D0-4EE7-9E27-FDC28F17D891");

        private const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        private const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This setting applies only when the phone target is set to desk phone on the touch screen. The moment the headset is undocked your desk phone will go off-hook and you will hear a dial-tone in the headset.";
        private bool deskphoneOpenPhoneOnUndockSettingEnabled;
        private readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("F4129054-61B2-49DD-9C8B-C261DE36835B");

        private const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";
        private const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private bool deskphoneEnableWidebandAudioSettingEnabled;
        private readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("0010C417-4EB9-44F1-8DAD-3536FF1BBB73");

        private const string hookLifterSettingName = "Hook lifter type";
        private const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";
        private bool hookLifterSettingEnabled;
        private readonly Guid hookLifterGuid = new Guid("8A2A8402-0863-423D-8E83-88267BE17AB7");
        /// <summary>
        /// Filled from the device's hook-lifter list with the automatic entry removed. values[i] is
        /// the protocol number written to EHOOK_PROTOCOL, and names[i] is its display text.
        /// </summary>
        private string[] hookLifterSettingValueNames = new string[0];
        private int[] hookLifterSettingValues = new int[0];

        /// <summary>
        /// Thirteen entries indexed directly by the device microphone level. Device value 0 shows
        /// "1 (Lowest)" and 12 shows "13 (Loudest)", and ApplySettings writes the index back
        /// unchanged.
        /// </summary>
        private readonly string[] micLevelSettingValueNames = new[] { "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)", "8", "9", "10", "11", "12", "13 (Loudest)" };

        private const string micLevelSettingName = "Microphone level";
        private const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        private bool micLevelSettingEnabled;
        private readonly Guid micLevelGuid = new Guid("D1FEE435-CEC2-4DB1-BC43-C6562BFD77A4");

        /// <summary>
        /// Seven positions shown as letters. The device's HP_SWITCH1 value is 1-based, so device
        /// value 1 selects "A" and 7 selects "G".
        /// </summary>
        private readonly string[] clearDialToneSwitchSettingValueNames = new[] { "A", "B", "C", "D", "E", "F", "G" };

        private const string clearDialToneSwitchSettingName = "Clear dial-tone switch";
        private const string clearDialToneSwitchSettingHelp = "Select a desk phone audio connection standard. The default setting is 'A'.";
        private bool clearDialToneSwitchSettingEnabled;
        private readonly Guid clearDialToneSwitchGuid = new Guid("83199D7B-A19D-4AEB-935A-3C1E533D8C70");

        private const string mobilephoneGroupName = "Mobile Phone";
        private readonly Guid mobilephoneGroupGuid = new Guid("2157BB0F-911C-4339-8A83-FA36405487FD");
        private SettingsGroup mobilephoneGroup;

        private readonly string[] mobileRingtoneVolumeSettingValueNames = new[] { "Off", "Low", "Medium", "High" };

        private const string mobileRingtoneVolumeSettingName = "Base ringtone volume";
        private const string mobileRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a mobile phone.";
        private bool mobileRingtoneVolumeSettingEnabled;
        private bool mobileRingtoneVolumeCanInvoke;
        private readonly Guid mobileRingtoneVolumeGuid = new Guid("AF0E1DAC-FEE5-4216-85D2-78AD79BE655E");

        private const string pairedMobilePhoneSettingName = "Connected mobile phone";
        private const string pairedMobilePhoneSettingHelp = "Shows the name of the connected mobile phone, if available.";
        /// <summary>
        /// Text shown in the connected-mobile-phone row. UpdateMobileName sets it to the decoded
        /// phone name, to "Yes" for a phone with no name, or to "None".
        /// </summary>
        private string pairedMobileName = string.Empty;
        private readonly Guid pairedMobilePhoneGuid = new Guid("B6D28200-F998-4F9F-B49A-C4BF865943ED");

        /// <summary>
        /// Device handle captured at construction; every parameter read and write in this class
        /// goes through it.
        /// </summary>
        private readonly IDevice device;

        /// <summary>
        /// Owns deviceAccessLock, the headset-connection state, and the SoftphoneInFocus and
        /// ShowCommunicationLinkControl properties this class updates. When its device field is
        /// null, UpdateSettingsFromDevice and ApplySettings return early.
        /// </summary>
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Current Setting per GUID. The constructor inserts every GUID that any other method
        /// indexes, so later lookups by these fixed GUIDs find an entry. A missing key would make
        /// UpdateSettingsGroups throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// GUIDs edited by SetSetting but not yet written. ApplySettings removes each GUID only
        /// after its write succeeds, so entries for failed or skipped writes stay queued for the
        /// next apply. UpdateSettingsFromDevice clears the list, which discards pending edits.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Last known on/off state of the desk-phone open-line-on-undock parameter. ApplySettings
        /// uses it to skip the write when the toggle ends where it started, and updates it after
        /// each write.
        /// </summary>
        private bool deskphoneOpenLinkOnUndockInitialState;
        /// <summary>
        /// True when the last read of DEVICE_CONFIGURATION_NECESSARY was not 2. It forces
        /// ApplySettings into configuration mode and makes it write 2 to that parameter, even when
        /// no configuration-mode setting is pending.
        /// </summary>
        private bool isSetupWizardShownOnTouchScreen;
        /// <summary>
        /// Set by CheckForPassword at the start of each UpdateSettingsFromDevice. When true it
        /// extends protection to passwordProtectedIds and turns off
        /// SupportsResetSettingsToDefaultValues.
        /// </summary>
        private bool isPasswordProtected;

        /// <summary>
        /// Parameter ids supplied through the ProtectedParameterIds setter. Ids are only ever
        /// added, never removed, for the lifetime of this object.
        /// </summary>
        private List<int> protectedParameterIds;
        /// <summary>
        /// Ten parameter ids that count as protected only while isPasswordProtected is true.
        /// IsParameterProtected checks them in addition to protectedParameterIds.
        /// </summary>
        private readonly int[] passwordProtectedIds = new[]
                                                   {
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SOUND_PROFILE,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_VOLUME,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_WIRELESS_RANGE,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_ENABLE,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_WIDEBAND_AUDIO,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PREFERRED_MEDIA_CONTROL,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_ENABLE,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_SWITCH1,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROTOCOL,
                                                       (int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_MICVOLUME
                                                   };

        /// <summary>
        /// Softphones offered in the preferred-softphone list. Both the constructor and the
        /// AvailableSoftphones setter put the standard entry first, so index 0 exists and serves as
        /// the fallback name whenever the stored target GUID matches no entry.
        /// </summary>
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Id of the built-in entry. ConvertSoftphoneGuidToProprietaryTelephonyControl returns
        /// false for it, and ApplySettings falls back to it when the selected name matches no
        /// entry.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("620DDBB2-CEC7-4D5F-B341-DB439AD6C644");

        /// <summary>
        /// Reads fixed product data and the device-supplied option lists inside one try block. It
        /// then registers a Setting for every GUID with placeholder values, so UpdateSettingsGroups
        /// and later lookups find an entry. Live values, enabled states and protection come later
        /// from UpdateSettingsFromDevice.
        /// </summary>
        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            // Fallback display values that survive if the matching device read throws. Part number
            // and flash version show "N/A", and an empty service-pack string selects the shorter
            // firmware-version text below.
            var partNo = "N/A";
            var servicePackVersion = string.Empty;
            var regionName = string.Empty;
            var firmwareFlashVersion = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;
            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();
            this.protectedParameterIds = new List<int>();
            // The built-in entry is added first, so availableSoftphoneInfos[0] is valid before the
            // AvailableSoftphones setter ever runs.
            this.availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = this.standardSoftphoneGuid, Name = standardSoftphoneName } };

            // All reads share one try. The first exception skips every later read in the block,
            // leaving those lists empty and the remaining locals at their defaults, and the catch
            // below only logs it.
            try
            {
                firmwareFlashVersion = device.GetStringParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_FLASH_BUNDLE_VERSION);
                var partNoParam = device.GetStringParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PLANT_CODE);
                // An empty or null plant code keeps "N/A" rather than showing a blank part number.
                if (!string.IsNullOrEmpty(partNoParam))
                {
                    partNo = partNoParam;
                }

                // The service-pack text is derived from the HS_FW_VERSION byte array. Whether it
                // is empty decides which firmware-version format is registered below.
                servicePackVersion = DeviceApi.Utilities.GetValueAndServicePackString(device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.HS_FW_VERSION));
                regionName = DeviceApi.Utilities.GetRegionName(device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LANGUAGE_REGION));
                var languageListParam = device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DEVICE_VOICE_PROMPT_LANGUAGES);
                // The language list starts with a count byte. A null or empty array leaves both
                // language arrays empty.
                if (languageListParam != null && languageListParam.Length > 0)
                {
                    var nLanguages = languageListParam[0];
                    languageSettingValues = new int[nLanguages];
                    languageSettingValueNames = new string[nLanguages];
                    for (var i = 0; i < nLanguages; i++)
                    {
                        // Each language code takes two bytes after the count byte and is read by
                        // BitConverter.ToInt16 in the machine's byte order. With a count of 3,
                        // codes are read at offsets 1, 3 and 5. An array shorter than 1 + 2 ×
                        // count throws here and ends the whole try block.
                        var languageValue = BitConverter.ToInt16(languageListParam, 1 + (i * 2));
                        languageSettingValues[i] = languageValue;
                        languageSettingValueNames[i] = DeviceApi.Utilities.GetLanguageName(languageValue);
                    }
                }

                // The ringtone list is one count byte followed by one byte per tone. The entry
                // filtered below is left out of both lists together, so names and values keep the
                // same indexes.
                var tonesListParam = device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AVAILABLE_RINGTONES);
                if (tonesListParam != null && tonesListParam.Length > 0)
                {
                    var nTones = tonesListParam[0];
                    var toneValues = new List<int>();
                    var toneNames = new List<string>();
                    // Reads indexes 1 through count inclusive: a count of 4 reads bytes 1, 2, 3
                    // and 4. A list shorter than count + 1 bytes throws IndexOutOfRangeException
                    // into the catch.
                    for (var i = 1; i <= nTones; i++)
                    {
                        // Skip the "none" entry in the ringtone list
                        if (tonesListParam[i] != 0xFE)
                        {
                            toneValues.Add(tonesListParam[i]);
                            toneNames.Add(DeviceApi.Utilities.GetRingtoneName(tonesListParam[i]));
                        }
                    }
                    // Assigned only after the loop completes, so an exception mid-loop leaves the
                    // earlier empty arrays in place rather than half-filled ones.
                    softphoneRingtoneTypeSettingValues = toneValues.ToArray();
                    softphoneRingtoneTypeSettingValueNames = toneNames.ToArray();
                }

                var eHookNamesListParam = device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_NAMES);
                if (eHookNamesListParam != null && eHookNamesListParam.Length > 0)
                {
                    // Same count-then-bytes layout as the ringtone list. Because the automatic
                    // entry is removed, a device set to automatic matches no item here;
                    // UpdateSettingsFromDevice handles that by showing the probed protocol
                    // instead.
                    var nLifterTypes = eHookNamesListParam[0];
                    var hookLifterValues = new List<int>();
                    var hookLifterNames = new List<string>();
                    for (var i = 1; i <= nLifterTypes; i++)
                    {
                        if (eHookNamesListParam[i] != GNP_EHOOK_TYPE_AUTO)    // Filter out the auto choice, as it is handled independently now
                        {
                            hookLifterValues.Add(eHookNamesListParam[i]);
                            hookLifterNames.Add(DeviceApi.Utilities.GetEhookProtocolName(eHookNamesListParam[i]));
                        }
                    }
                    hookLifterSettingValues = hookLifterValues.ToArray();
                    hookLifterSettingValueNames = hookLifterNames.ToArray();
                }
            }
            catch (Exception e)
            {
                // Construction continues after a failed read, so the plugin still gets a complete
                // set of Settings built from the defaults.
                Logger.Write("MOTIONOFFICE: Settings constructor exception: " + e);
            }

            // Read-only text rows are enabled, not protected, not invokable and excluded from the
            // configuration file. Their values stay as set here unless UpdateSettingsFromDevice or
            // UpdateMobileName replaces them.
            this.deviceSettings[this.audioNameGuid] = new Setting(
                this.audioNameGuid,
                audioNameName,
                audioNameHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(firmwareFlashVersion));

            // With a service-pack string the row reads "<three-part version> (<service pack>)".
            // Without one, only the three-part text from FirmwareVersion.ToString(3) is shown.
            if (servicePackVersion.Length > 0)
            {
                this.deviceSettings[this.fwVersionGuid] = new Setting(
                    this.fwVersionGuid,
                    fwVersionName,
                    fwVersionHelp,
                    true,
                    false,
                    false,
                    false,
                    new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), servicePackVersion)));
            }
            else
            {
                this.deviceSettings[this.fwVersionGuid] = new Setting(
                    this.fwVersionGuid,
                    fwVersionName,
                    fwVersionHelp,
                    true,
                    false,
                    false,
                    false,
                    new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            }

            // Shows "Yes" only when the product id equals MS_PID. The value is fixed for the
            // object's lifetime.
            this.deviceSettings[this.lyncCompliantGuid] = new Setting(
                this.lyncCompliantGuid,
                lyncCompliantName,
                lyncCompliantHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(device.ProductId == MS_PID ? "Yes" : "No"));

            this.deviceSettings[this.skuNoGuid] = new Setting(
                this.skuNoGuid,
                skuNoName,
                skuNoHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(partNo));

            // Editable settings start with the first list entry, or false, as placeholder values,
            // and with their *Enabled field still false. UpdateSettingsFromDevice replaces each of
            // them with the device's value.
            this.deviceSettings[this.soundSettingGuid] = new Setting(
                this.soundSettingGuid,
                soundSettingName,
                soundSettingHelp,
                this.soundSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.soundSettingValueNames), this.soundSettingValueNames[0]));

            this.deviceSettings[this.audioProtectionSettingGuid] = new Setting(
                this.audioProtectionSettingGuid,
                audioProtectionSettingName,
                audioProtectionSettingHelp,
                this.audioProtectionSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.audioProtectionSettingValueNames), this.audioProtectionSettingValueNames[0]));

            this.deviceSettings[this.enableMrtGuid] = new Setting(
                this.enableMrtGuid,
                enableMrtSettingName,
                enableMrtSettingHelp,
                this.enableMrtSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.busyLightGuid] = new Setting(
                this.busyLightGuid,
                busyLightSettingName,
                busyLightSettingHelp,
                this.busyLightSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.voiceControlGuid] = new Setting(
                this.voiceControlGuid,
                voiceControlSettingName,
                voiceControlSettingHelp,
                this.voiceControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.callAssistGuid] = new Setting(
                this.callAssistGuid,
                callAssistSettingName,
                callAssistSettingHelp,
                this.callAssistSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.powerNapGuid] = new Setting(
                this.powerNapGuid,
                powerNapSettingName,
                powerNapSettingHelp,
                this.powerNapSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.ivcGuid] = new Setting(
                this.ivcGuid,
                ivcSettingName,
                ivcSettingHelp,
                this.ivcSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.autoRejectMobileGuid] = new Setting(
                this.autoRejectMobileGuid,
                autoRejectMobileSettingName,
                autoRejectMobileSettingHelp,
                this.autoRejectMobileSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // Buttons are marked invokable and excluded from the configuration file.
            // UpdateSettingsGroups shows only one of the connect and disconnect buttons, chosen by
            // the headset connection state, and Invoke sends the matching pair or unpair command.
            this.deviceSettings[this.connectHeadsetControlGuid] = new Setting(
                this.connectHeadsetControlGuid,
                connectHeadsetControlSettingName,
                connectHeadsetControlSettingHelp,
                true,
                false,
                true,
                false,
                new ButtonSettingValue("Connect"));

            this.deviceSettings[this.disconnectHeadsetControlGuid] = new Setting(
                this.disconnectHeadsetControlGuid,
                disconnectHeadsetControlSettingName,
                disconnectHeadsetControlSettingHelp,
                true,
                false,
                true,
                false,
                new ButtonSettingValue("Disconnect"));

            // Created with the empty languageName so the dictionary entry exists. It is replaced
            // only when a headset is connected and the plugin reports a non-null language.
            this.deviceSettings[this.headsetLanguageGuid] = new Setting(
                this.headsetLanguageGuid,
                headsetLanguageName,
                headsetLanguageHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(languageName));

            this.deviceSettings[this.clickToneLevelGuid] = new Setting(
                this.clickToneLevelGuid,
                clickToneLevelSettingName,
                clickToneLevelSettingHelp,
                this.clickToneLevelSettingEnabled,
                false,
                true,
                this.clickToneLevelSettingCanInvoke,
                new ListSettingValue(new List<string>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[0]));

            this.deviceSettings[this.backlightLevelGuid] = new Setting(
                this.backlightLevelGuid,
                backlightLevelSettingName,
                backlightLevelSettingHelp,
                this.backlightLevelSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.backlightLevelSettingValueNames), this.backlightLevelSettingValueNames[0]));

            // FirstOrDefault with an empty-string fallback keeps construction from throwing when
            // the device supplied no ringtone list.
            this.deviceSettings[this.softphoneRingtoneTypeGuid] = new Setting(
                this.softphoneRingtoneTypeGuid,
                softphoneRingtoneTypeName,
                softphoneRingtoneTypeHelp,
                this.softphoneRingtoneTypeEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.softphoneRingtoneTypeSettingValueNames), this.softphoneRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty));

            this.deviceSettings[this.dimDelayGuid] = new Setting(
                this.dimDelayGuid,
                dimDelaySettingName,
                dimDelaySettingHelp,
                this.dimDelaySettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.dimDelaySettingValueNames), this.dimDelaySettingValueNames[0]));

            // The language-pack row shows the region name derived from LANGUAGE_REGION, or an
            // empty string if that read failed.
            this.deviceSettings[this.langPackGuid] = new Setting(
                this.langPackGuid,
                langPackName,
                langPackHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(regionName));

            // Same empty-list guard as the ringtone type, because the touch-screen language list
            // is empty when the device list could not be read.
            this.deviceSettings[this.languageGuid] = new Setting(
                this.languageGuid,
                languageSettingName,
                languageSettingHelp,
                this.languageSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.languageSettingValueNames), this.languageSettingValueNames.FirstOrDefault() ?? string.Empty));

            this.deviceSettings[this.wirelessRangeGuid] = new Setting(
                this.wirelessRangeGuid,
                wirelessRangeSettingName,
                wirelessRangeSettingHelp,
                this.wirelessRangeSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.wirelessRangeSettingValueNames), this.wirelessRangeSettingValueNames[0]));

            this.deviceSettings[this.enableSoftphoneGuid] = new Setting(
                this.enableSoftphoneGuid,
                enableSoftphoneSettingName,
                enableSoftphoneSettingHelp,
                this.enableSoftphoneSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(
                this.softphoneRingtoneVolumeGuid,
                softphoneRingtoneVolumeSettingName,
                softphoneRingtoneVolumeSettingHelp,
                this.softphoneRingtoneVolumeSettingEnabled,
                false,
                this.softphoneRingtoneVolumeCanInvoke,
                true,
                new ListSettingValue(new List<string>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[0]));

            this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(
                this.openPhoneLineOnUndockGuid,
                openPhoneLineOnUndockSettingName,
                openPhoneLineOnUndockSettingHelp,
                this.openPhoneLineOnUndockSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            // At this point the list holds only the standard entry, so index 0 is safe. The
            // AvailableSoftphones setter later rebuilds this setting with the full list.
            var preferredSoftphoneSettingGuidValueNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(
                this.preferredSoftphoneGuid,
                preferredSoftphoneSettingName,
                preferredSoftphoneSettingHelp,
                this.preferredSoftphoneSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValueNames), preferredSoftphoneSettingGuidValueNames[0]));

            this.deviceSettings[this.pcAudioControlGuid] = new Setting(
                this.pcAudioControlGuid,
                pcAudioControlControlSettingName,
                pcAudioControlControlSettingHelp,
                this.pcAudioControlControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(
                this.enableCommunicationLinkControlGuid,
                enableCommunicationLinkControlSettingName,
                enableCommunicationLinkControlSettingHelp,
                this.enableCommunicationLinkControlSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.connectToDeskPhoneGuid] = new Setting(
                this.connectToDeskPhoneGuid,
                connectToDeskPhoneSettingName,
                connectToDeskPhoneSettingHelp,
                this.connectToDeskPhoneSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(
                this.deskphoneRingtoneVolumeGuid,
                deskphoneRingtoneVolumeSettingName,
                deskphoneRingtoneVolumeSettingHelp,
                this.deskphoneRingtoneVolumeSettingEnabled,
                false,
                this.deskphoneRingtoneVolumeCanInvoke,
                true,
                new ListSettingValue(new List<string>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[0]));

            this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(
                this.deskphoneOpenPhoneOnUndockGuid,
                deskphoneOpenPhoneOnUndockSettingName,
                deskphoneOpenPhoneOnUndockSettingHelp,
                this.deskphoneOpenPhoneOnUndockSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(
                this.deskphoneEnableWidebandAudioGuid,
                deskphoneEnableWidebandAudioSettingName,
                deskphoneEnableWidebandAudioSettingHelp,
                this.deskphoneEnableWidebandAudioSettingEnabled,
                false,
                false,
                true,
                new BoolSettingValue(false));

            this.deviceSettings[this.hookLifterGuid] = new Setting(
                this.hookLifterGuid,
                hookLifterSettingName,
                hookLifterSettingHelp,
                this.hookLifterSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.hookLifterSettingValueNames), this.hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty));

            this.deviceSettings[this.micLevelGuid] = new Setting(
                this.micLevelGuid,
                micLevelSettingName,
                micLevelSettingHelp,
                this.micLevelSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[0]));

            this.deviceSettings[this.clearDialToneSwitchGuid] = new Setting(
                this.clearDialToneSwitchGuid,
                clearDialToneSwitchSettingName,
                clearDialToneSwitchSettingHelp,
                this.clearDialToneSwitchSettingEnabled,
                false,
                false,
                true,
                new ListSettingValue(new List<string>(this.clearDialToneSwitchSettingValueNames), this.clearDialToneSwitchSettingValueNames[0]));

            this.deviceSettings[this.mobileRingtoneVolumeGuid] = new Setting(
                this.mobileRingtoneVolumeGuid,
                mobileRingtoneVolumeSettingName,
                mobileRingtoneVolumeSettingHelp,
                this.mobileRingtoneVolumeSettingEnabled,
                false,
                this.mobileRingtoneVolumeCanInvoke,
                true,
                new ListSettingValue(new List<string>(this.mobileRingtoneVolumeSettingValueNames), this.mobileRingtoneVolumeSettingValueNames[0]));

            this.deviceSettings[this.pairedMobilePhoneGuid] = new Setting(
                this.pairedMobilePhoneGuid,
                pairedMobilePhoneSettingName,
                pairedMobilePhoneSettingHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue("None"));

            // The first grouping needs every GUID used by UpdateSettingsGroups to be present,
            // which is why all registrations above come before this call.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Both capability flags are constant true, so the host always treats this device as having
        /// settings for its firmware.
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
        /// Builds a new read-only collection on each access, in a fixed display order: headset,
        /// base, softphone, desk phone, mobile phone, product information. The groups reflect the
        /// last UpdateSettingsGroups call, not the dictionary at the time of access.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { this.headsetGroup, this.baseGroup, this.softphoneGroup, this.deskphoneGroup, this.mobilephoneGroup, this.productInfoGroup }); }
        }

        /// <summary>
        /// Reads every device parameter while holding the plugin device's lock and replaces each
        /// Setting with its live value and protection flag. Each row's enabled state comes from its
        /// protection and, for softphone and desk-phone rows, also from the matching master switch.
        /// Headset rows are read only while a headset is connected. Any exception is logged and
        /// rethrown, and Settings already replaced before it keep their new values.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("MOTIONOFFICE: UpdateSettingsFromDevice");
            // Clearing first means a refresh discards edits made through SetSetting that
            // ApplySettings has not yet written. The dictionary values for most of those GUIDs are
            // then overwritten below as each row is read.
            this.unwrittenSettingIds.Clear();

            try
            {
                // Holding deviceAccessLock serializes this refresh with ApplySettings, which takes
                // the same lock, so a refresh and an apply do not interleave their device reads
                // and writes.
                lock (this.pluginDevice.deviceAccessLock)
                {
                    // A plugin device without a device handle is treated as absent: the refresh
                    // returns after the pending list was cleared, but without changing any
                    // Setting.
                    if (this.pluginDevice.device == null)
                    {
                        return;
                    }

                    // Must run before any IsParameterProtected call below, because it refreshes
                    // isPasswordProtected, which decides whether passwordProtectedIds apply.
                    this.CheckForPassword();

                    // When no headset is connected, these rows keep their previous values, and
                    // UpdateSettingsGroups hides them behind the connect button.
                    if (this.pluginDevice.IsHeadsetConnected)
                    {
                        // Byte 4 of the sound-profile array is the profile index into
                        // soundSettingValueNames. A value above 2, or an array shorter than five
                        // bytes, throws; the exception is logged and rethrown below.
                        var soundProfileParameter = this.device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SOUND_PROFILE);
                        var isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SOUND_PROFILE);

                        // Each row follows the same pattern: enabled is the inverse of protection,
                        // and the protection flag itself is stored in the Setting's protected
                        // slot.
                        this.soundSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.soundSettingGuid] = new Setting(
                            this.soundSettingGuid,
                            soundSettingName,
                            soundSettingHelp,
                            this.soundSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new ListSettingValue(new List<string>(this.soundSettingValueNames), this.soundSettingValueNames[soundProfileParameter[4]]));

                        // Any positive volume parameter selects the second entry, and 0 selects
                        // the first. ApplySettings writes 3 for the second entry, which reads back
                        // as positive.
                        var audioProtectionParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_VOLUME);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_VOLUME);

                        this.audioProtectionSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.audioProtectionSettingGuid] = new Setting(
                            this.audioProtectionSettingGuid,
                            audioProtectionSettingName,
                            audioProtectionSettingHelp,
                            this.audioProtectionSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new ListSettingValue(new List<string>(this.audioProtectionSettingValueNames), this.audioProtectionSettingValueNames[audioProtectionParameter > 0 ? 1 : 0]));

                        // Read as an integer and shown as on when positive. ApplySettings writes
                        // 20 for on and 0 for off, so a round trip keeps the state.
                        var enableMrtParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MRT);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MRT);

                        this.enableMrtSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.enableMrtGuid] = new Setting(
                            this.enableMrtGuid,
                            enableMrtSettingName,
                            enableMrtSettingHelp,
                            this.enableMrtSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(enableMrtParameter > 0));

                        // Boolean parameters pass straight into BoolSettingValue and are written
                        // back unchanged by ApplySettings.
                        var busylightParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_BUSY_LIGHT);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_BUSY_LIGHT);

                        this.busyLightSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.busyLightGuid] = new Setting(
                            this.busyLightGuid,
                            busyLightSettingName,
                            busyLightSettingHelp,
                            this.busyLightSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(busylightParameter));

                        var voiceControlParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AD2P_STD);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AD2P_STD);

                        this.voiceControlSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.voiceControlGuid] = new Setting(
                            this.voiceControlGuid,
                            voiceControlSettingName,
                            voiceControlSettingHelp,
                            this.voiceControlSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(voiceControlParameter));

                        // Positive means on; the write side uses 1 for on and 0 for off.
                        var callAssistParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CALL_ASSIST);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CALL_ASSIST);

                        this.callAssistSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.callAssistGuid] = new Setting(
                            this.callAssistGuid,
                            callAssistSettingName,
                            callAssistSettingHelp,
                            this.callAssistSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(callAssistParameter > 0));

                        // Positive means on; ApplySettings writes 2 for on and 0 for off.
                        var powerNapParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_POWER_NAP);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_POWER_NAP);

                        this.powerNapSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.powerNapGuid] = new Setting(
                            this.powerNapGuid,
                            powerNapSettingName,
                            powerNapSettingHelp,
                            this.powerNapSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(powerNapParameter > 0));

                        // Positive means on; ApplySettings writes 4 for on and 0 for off.
                        var ivcParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_INTELLIGENT_VOLUME_CONTROL);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_INTELLIGENT_VOLUME_CONTROL);

                        this.ivcSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.ivcGuid] = new Setting(
                            this.ivcGuid,
                            ivcSettingName,
                            ivcSettingHelp,
                            this.ivcSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(ivcParameter > 0));

                        var autoRejectMobileParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AUTO_REJECT_MOBILE);
                        isParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AUTO_REJECT_MOBILE);

                        this.autoRejectMobileSettingEnabled = !isParameterProtected;
                        this.deviceSettings[this.autoRejectMobileGuid] = new Setting(
                            this.autoRejectMobileGuid,
                            autoRejectMobileSettingName,
                            autoRejectMobileSettingHelp,
                            this.autoRejectMobileSettingEnabled,
                            isParameterProtected,
                            false,
                            true,
                            new BoolSettingValue(autoRejectMobileParameter));

                        // A null language leaves the previous language Setting in place.
                        // UpdateSettingsGroups reads the same field to decide whether to list the
                        // row.
                        this.languageName = this.pluginDevice.voicePromptLanguage;
                        if (this.languageName != null)
                        {
                            this.deviceSettings[this.headsetLanguageGuid] = new Setting(
                                this.headsetLanguageGuid,
                                headsetLanguageName,
                                headsetLanguageHelp,
                                true,
                                false,
                                false,
                                false,
                                new StaticTextSettingValue(this.languageName));
                        }
                    }

                    // UI LEDs click tone volume
                    var uiLedsClickToneVolumeParameter = 0;

                    // Read outside the headset block because it belongs to the base. The value
                    // indexes clickToneLevelSettingValueNames directly, so it must be 0 to 3.
                    uiLedsClickToneVolumeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE);
                    var isLedsClickToneVolumeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE);

                    this.clickToneLevelSettingEnabled = !isLedsClickToneVolumeParameterProtected;
                    // The test button is offered only when the current level is not 0 (Off).
                    // SetSetting recomputes this from the selected name after each edit.
                    this.clickToneLevelSettingCanInvoke = uiLedsClickToneVolumeParameter != 0;
                    this.deviceSettings[this.clickToneLevelGuid] = new Setting(
                        this.clickToneLevelGuid,
                        clickToneLevelSettingName,
                        clickToneLevelSettingHelp,
                        this.clickToneLevelSettingEnabled,
                        isLedsClickToneVolumeParameterProtected,
                        this.clickToneLevelSettingCanInvoke,
                        true,
                        new ListSettingValue(new List<string>(this.clickToneLevelSettingValueNames), this.clickToneLevelSettingValueNames[uiLedsClickToneVolumeParameter]));

                    var ringtoneTypeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SPEAKER_VOLUME);
                    // A SPEAKER_VOLUME reading of 254 is replaced by the RINGER_VALUE reading
                    // before it is looked up among the ringtone values.
                    if (ringtoneTypeParameter == 254)
                    {
                        ringtoneTypeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_RINGER_VALUE);
                    }
                    // Protection is always taken from SPEAKER_VOLUME, even when the displayed
                    // value came from RINGER_VALUE, matching the parameter ApplySettings writes.
                    var isRingtonParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SPEAKER_VOLUME);

                    this.softphoneRingtoneTypeEnabled = !isRingtonParameterProtected;
                    // A value not in the device-supplied list (IndexOf returns -1) falls back to
                    // the first name, or to an empty string when the list is empty.
                    var ringtoneTypeIndex = Array.IndexOf(softphoneRingtoneTypeSettingValues, ringtoneTypeParameter);
                    this.deviceSettings[this.softphoneRingtoneTypeGuid] = new Setting(
                        this.softphoneRingtoneTypeGuid,
                        softphoneRingtoneTypeName,
                        softphoneRingtoneTypeHelp,
                        this.softphoneRingtoneTypeEnabled,
                        isRingtonParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.softphoneRingtoneTypeSettingValueNames), (ringtoneTypeIndex >= 0) ? this.softphoneRingtoneTypeSettingValueNames[ringtoneTypeIndex] : (this.softphoneRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty)));

                    // Backlight levels are 1-based on the device: a reading of 1 shows "1
                    // (Darkest)" and 10 shows "10 (Brightest)". A reading of 0 or anything above
                    // 10 throws.
                    var uiLedsBackLightVolumeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_BACKLIGHT);
                    var isUiLedsBackLightVolumeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_BACKLIGHT);

                    this.backlightLevelSettingEnabled = !isUiLedsBackLightVolumeParameterProtected;
                    this.deviceSettings[this.backlightLevelGuid] = new Setting(
                        this.backlightLevelGuid,
                        backlightLevelSettingName,
                        backlightLevelSettingHelp,
                        this.backlightLevelSettingEnabled,
                        isUiLedsBackLightVolumeParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.backlightLevelSettingValueNames), this.backlightLevelSettingValueNames[uiLedsBackLightVolumeParameter - 1]));

                    var dimDelayParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DIM_DELAY);
                    var isDimDelayIdxParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DIM_DELAY);
                    // Picks the list entry nearest to the device's delay in seconds. For a reading
                    // of 45 the distances are 45, 35, 15, 15, 45 and 75, so index 2 ("30") wins.
                    var dimDelaySettingIdx = 0;
                    for (var i = 0; i < this.dimDelaySettingValues.Length; i++)
                    {
                        // Strict less-than keeps the earlier entry on a tie, which is why 45 maps
                        // to 30 rather than 60.
                        if (Math.Abs(this.dimDelaySettingValues[i] - dimDelayParameter) < Math.Abs(this.dimDelaySettingValues[dimDelaySettingIdx] - dimDelayParameter))
                        {
                            dimDelaySettingIdx = i;
                        }
                    }

                    // Keeps a small non-zero delay from showing as "Never dim": a reading of 3 is
                    // nearest to 0 but is moved to index 1 ("10"). Only an exact 0 maps to Never
                    // dim.
                    if (dimDelayParameter != 0 && dimDelaySettingIdx == 0)
                    {
                        dimDelaySettingIdx = 1;
                    }

                    this.dimDelaySettingEnabled = !isDimDelayIdxParameterProtected;
                    this.deviceSettings[this.dimDelayGuid] = new Setting(
                        this.dimDelayGuid,
                        dimDelaySettingName,
                        dimDelaySettingHelp,
                        this.dimDelaySettingEnabled,
                        isDimDelayIdxParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.dimDelaySettingValueNames), this.dimDelaySettingValueNames[dimDelaySettingIdx]));

                    var languageLanguageParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LANGUAGE_UI);
                    var isLanguageLanguageParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LANGUAGE_UI);

                    this.languageSettingEnabled = !isLanguageLanguageParameterProtected;
                    // An unknown language code falls back to index 0. ElementAtOrDefault then
                    // returns null for an empty list, which becomes an empty string.
                    var languageIndex = Array.IndexOf(this.languageSettingValues, languageLanguageParameter);
                    if (languageIndex < 0)
                    {
                        languageIndex = 0;
                    }
                    this.deviceSettings[this.languageGuid] = new Setting(
                        this.languageGuid,
                        languageSettingName,
                        languageSettingHelp,
                        this.languageSettingEnabled,
                        isLanguageLanguageParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.languageSettingValueNames), this.languageSettingValueNames.ElementAtOrDefault(languageIndex) ?? string.Empty));

                    // Wireless range is 1-based on the device: 1 selects "Normal" and 3 selects
                    // "Very low". Other values throw.
                    var wirelessRangeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_WIRELESS_RANGE);
                    var isWirelessRangeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_WIRELESS_RANGE);

                    this.wirelessRangeSettingEnabled = !isWirelessRangeParameterProtected;
                    this.deviceSettings[this.wirelessRangeGuid] = new Setting(
                        this.wirelessRangeGuid,
                        wirelessRangeSettingName,
                        wirelessRangeSettingHelp,
                        this.wirelessRangeSettingEnabled,
                        isWirelessRangeParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.wirelessRangeSettingValueNames), this.wirelessRangeSettingValueNames[(wirelessRangeParameter - 1)]));

                    // This value also gates the enabled state of each softphone row below.
                    // SetSetting repeats the same gating when the switch is edited before
                    // applying.
                    var enableSoftphoneParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_ENABLE);
                    var isEnableSoftphoneParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_ENABLE);

                    this.enableSoftphoneSettingEnabled = !isEnableSoftphoneParameterProtected;
                    this.deviceSettings[this.enableSoftphoneGuid] = new Setting(
                        this.enableSoftphoneGuid,
                        enableSoftphoneSettingName,
                        enableSoftphoneSettingHelp,
                        this.enableSoftphoneSettingEnabled,
                        isEnableSoftphoneParameterProtected,
                        false,
                        true,
                        new BoolSettingValue(enableSoftphoneParameter));

                    // The volume level indexes the four-entry list directly, so 0 is Off. The test
                    // button is offered only for a non-zero level.
                    var ringtoneVolumeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_RINGER_LEVEL);
                    var isRingtoneVolumeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_RINGER_LEVEL);

                    // Disabled both when protected and when softphone support is off. The
                    // protected flag itself reflects only the parameter's protection.
                    this.softphoneRingtoneVolumeSettingEnabled = enableSoftphoneParameter && !isRingtoneVolumeParameterProtected;
                    this.softphoneRingtoneVolumeCanInvoke = ringtoneVolumeParameter != 0;
                    this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(
                        this.softphoneRingtoneVolumeGuid,
                        softphoneRingtoneVolumeSettingName,
                        softphoneRingtoneVolumeSettingHelp,
                        this.softphoneRingtoneVolumeSettingEnabled,
                        isRingtoneVolumeParameterProtected,
                        this.softphoneRingtoneVolumeCanInvoke,
                        true,
                        new ListSettingValue(new List<string>(this.softphoneRingtoneVolumeSettingValueNames), this.softphoneRingtoneVolumeSettingValueNames[ringtoneVolumeParameter]));

                    var openPhoneLineOnUndockParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_OPEN_PHONE_LINE_ON_UNDOCK);
                    var isOpenPhoneLineOnUndockSettingProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_OPEN_PHONE_LINE_ON_UNDOCK);

                    this.openPhoneLineOnUndockSettingEnabled = enableSoftphoneParameter && !isOpenPhoneLineOnUndockSettingProtected;
                    this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(
                        this.openPhoneLineOnUndockGuid,
                        openPhoneLineOnUndockSettingName,
                        openPhoneLineOnUndockSettingHelp,
                        this.openPhoneLineOnUndockSettingEnabled,
                        isOpenPhoneLineOnUndockSettingProtected,
                        false,
                        true,
                        new BoolSettingValue(openPhoneLineOnUndockParameter));

                    // The stored target softphone is parsed here. A malformed string is logged and
                    // leaves spGuid as Guid.Empty.
                    string targetSoftphoneGuid = device.GetStringParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.TARGET_SOFTPHONE_GUID);
                    var spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(targetSoftphoneGuid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("MOTIONOFFICE: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // The preferred-softphone row depends only on the softphone switch and is
                    // never marked protected, unlike the neighbouring rows.
                    this.preferredSoftphoneSettingEnabled = enableSoftphoneParameter;
                    var softphoneSettingValues = availableSoftphoneInfos.Select(preferreSoftphoneSettingGuidValue => preferreSoftphoneSettingGuidValue.Name).ToList();
                    // The displayed selection is the entry whose Id equals the stored GUID. A GUID
                    // that matches no entry falls back to index 0, the standard softphone.
                    SoftphoneInfo defaultSoftphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string defaultSoftphoneName = defaultSoftphone != null ? defaultSoftphone.Name : availableSoftphoneInfos[0].Name;

                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(
                        this.preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            this.preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true,
                            new ListSettingValue(softphoneSettingValues, defaultSoftphoneName)
                        );

                    // SoftphoneInFocus tracks the device's stored target. The property-changed
                    // notification is raised only when the value actually differs, so repeated
                    // refreshes raise nothing.
                    if (this.pluginDevice.SoftphoneInFocus != spGuid)
                    {
                        this.pluginDevice.SoftphoneInFocus = spGuid;
                        this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    var audioControlControlParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PREFERRED_MEDIA_CONTROL);
                    var isAudioControlControlParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PREFERRED_MEDIA_CONTROL);

                    this.pcAudioControlControlSettingEnabled = enableSoftphoneParameter && !isAudioControlControlParameterProtected;
                    this.deviceSettings[this.pcAudioControlGuid] = new Setting(
                        this.pcAudioControlGuid,
                        pcAudioControlControlSettingName,
                        pcAudioControlControlSettingHelp,
                        this.pcAudioControlControlSettingEnabled,
                        isAudioControlControlParameterProtected,
                        false,
                        true,
                        new BoolSettingValue(audioControlControlParameter));

                    var enableCommunicationLinkControlParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_COMMUNICATION_LINK_CONTROL);

                    // Always show settings in Direct Dashboard for softphone, no device parameter required to show/hide audio switch button
                    this.enableCommunicationLinkControlSettingEnabled = enableSoftphoneParameter;
                    this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(
                        this.enableCommunicationLinkControlGuid,
                        enableCommunicationLinkControlSettingName,
                        enableCommunicationLinkControlSettingHelp,
                        this.enableCommunicationLinkControlSettingEnabled,
                        false,
                        false,
                        true,
                        new BoolSettingValue(enableCommunicationLinkControlParameter));

                    // Master switch for the desk-phone rows. The ringtone-volume, open-line,
                    // wideband, hook-lifter, microphone and dial-tone-switch rows below are
                    // enabled only when it is on and their own parameter is unprotected.
                    var connectToDeskPhoneParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_ENABLE);
                    var isConnectToDeskPhoneParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_ENABLE);

                    this.connectToDeskPhoneSettingEnabled = !isConnectToDeskPhoneParameterProtected;
                    this.deviceSettings[this.connectToDeskPhoneGuid] = new Setting(
                        this.connectToDeskPhoneGuid,
                        connectToDeskPhoneSettingName,
                        connectToDeskPhoneSettingHelp,
                        this.connectToDeskPhoneSettingEnabled,
                        isConnectToDeskPhoneParameterProtected,
                        false,
                        true,
                        new BoolSettingValue(connectToDeskPhoneParameter));

                    // Level 0 to 3 indexes the volume names directly, and the test button requires
                    // a non-zero level.
                    var deskphoneRingtoneVolumeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_RINGER_LEVEL);
                    var isDeskphoneRingtoneVolumeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_RINGER_LEVEL);

                    this.deskphoneRingtoneVolumeSettingEnabled = connectToDeskPhoneParameter && !isDeskphoneRingtoneVolumeParameterProtected;
                    this.deskphoneRingtoneVolumeCanInvoke = deskphoneRingtoneVolumeParameter != 0;
                    this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(
                        this.deskphoneRingtoneVolumeGuid,
                        deskphoneRingtoneVolumeSettingName,
                        deskphoneRingtoneVolumeSettingHelp,
                        this.deskphoneRingtoneVolumeSettingEnabled,
                        isDeskphoneRingtoneVolumeParameterProtected,
                        this.deskphoneRingtoneVolumeCanInvoke,
                        true,
                        new ListSettingValue(new List<string>(this.deskphoneRingtoneVolumeSettingValueNames), this.deskphoneRingtoneVolumeSettingValueNames[deskphoneRingtoneVolumeParameter]));

                    var deskphoneOpenPhoneOnUndockParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_OPEN_PHONE_LINE_ON_UNDOCK);
                    var isDeskphoneOpenPhoneOnUndockParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_OPEN_PHONE_LINE_ON_UNDOCK);

                    // The parameter is numeric, but in the GUI it toggles between being disabled and a linkid (hardcoded to a specific number)
                    this.deskphoneOpenPhoneOnUndockSettingEnabled = connectToDeskPhoneParameter && !isDeskphoneOpenPhoneOnUndockParameterProtected;
                    // Remembered so that ApplySettings writes this parameter only when the toggle
                    // ends in a different state from this reading.
                    this.deskphoneOpenLinkOnUndockInitialState = deskphoneOpenPhoneOnUndockParameter != 0;
                    this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(
                        this.deskphoneOpenPhoneOnUndockGuid,
                        deskphoneOpenPhoneOnUndockSettingName,
                        deskphoneOpenPhoneOnUndockSettingHelp,
                        this.deskphoneOpenPhoneOnUndockSettingEnabled,
                        isDeskphoneOpenPhoneOnUndockParameterProtected,
                        false,
                        true,
                        new BoolSettingValue(deskphoneOpenPhoneOnUndockParameter != 0));

                    var deskphoneWideBandAudioParameter = this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_WIDEBAND_AUDIO);
                    var isDeskphoneWideBandAudioParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_WIDEBAND_AUDIO);

                    this.deskphoneEnableWidebandAudioSettingEnabled = connectToDeskPhoneParameter && !isDeskphoneWideBandAudioParameterProtected;
                    this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(
                        this.deskphoneEnableWidebandAudioGuid,
                        deskphoneEnableWidebandAudioSettingName,
                        deskphoneEnableWidebandAudioSettingHelp,
                        this.deskphoneEnableWidebandAudioSettingEnabled,
                        isDeskphoneWideBandAudioParameterProtected,
                        false,
                        true,
                        new BoolSettingValue(deskphoneWideBandAudioParameter));

                    var hookLifterParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROTOCOL);
                    // In automatic mode the probed protocol is read and shown in place of the
                    // stored value, because the automatic value is not in the selectable list. The
                    // row is then disabled below.
                    bool autoEHookMode = (hookLifterParameter == GNP_EHOOK_TYPE_AUTO);
                    if (autoEHookMode)
                        hookLifterParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROBED);
                    var isEhookManagementParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROTOCOL);

                    this.hookLifterSettingEnabled = (connectToDeskPhoneParameter && !isEhookManagementParameterProtected && !autoEHookMode);

                    // A protocol missing from the list, including a probed value that is not
                    // offered, shows the first name or an empty string.
                    int hookLifterIdx = Array.IndexOf(this.hookLifterSettingValues, hookLifterParameter);
                    this.deviceSettings[this.hookLifterGuid] = new Setting(
                        this.hookLifterGuid,
                        hookLifterSettingName,
                        hookLifterSettingHelp,
                        this.hookLifterSettingEnabled,
                        isEhookManagementParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.hookLifterSettingValueNames), (hookLifterIdx >= 0) ? this.hookLifterSettingValueNames[hookLifterIdx] : (this.hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty)));

                    // The microphone level indexes the thirteen names directly, so valid readings
                    // are 0 to 12.
                    var micLevelParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_MICVOLUME);
                    var isMicLevelParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_MICVOLUME);

                    this.micLevelSettingEnabled = connectToDeskPhoneParameter && !isMicLevelParameterProtected;
                    this.deviceSettings[this.micLevelGuid] = new Setting(
                        this.micLevelGuid,
                        micLevelSettingName,
                        micLevelSettingHelp,
                        this.micLevelSettingEnabled,
                        isMicLevelParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.micLevelSettingValueNames), this.micLevelSettingValueNames[micLevelParameter]));

                    // The switch position is 1-based: device value 1 shows "A", and 0 or anything
                    // above 7 throws.
                    var clearDialToneSwitchParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_SWITCH1);
                    var isClearDialToneSwitchParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_SWITCH1);

                    this.clearDialToneSwitchSettingEnabled = connectToDeskPhoneParameter && !isClearDialToneSwitchParameterProtected;
                    this.deviceSettings[this.clearDialToneSwitchGuid] = new Setting(
                        this.clearDialToneSwitchGuid,
                        clearDialToneSwitchSettingName,
                        clearDialToneSwitchSettingHelp,
                        this.clearDialToneSwitchSettingEnabled,
                        isClearDialToneSwitchParameterProtected,
                        false,
                        true,
                        new ListSettingValue(new List<string>(this.clearDialToneSwitchSettingValueNames), this.clearDialToneSwitchSettingValueNames[clearDialToneSwitchParameter - 1]));

                    // Unlike the softphone and desk-phone volumes, the mobile ringtone volume is
                    // not gated by a connection switch, only by protection.
                    var mobileRingtoneVolumeParameter = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CP_RINGER_LEVEL);
                    var isMobileRingtoneVolumeParameterProtected = this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CP_RINGER_LEVEL);

                    this.mobileRingtoneVolumeSettingEnabled = !isMobileRingtoneVolumeParameterProtected;
                    this.mobileRingtoneVolumeCanInvoke = mobileRingtoneVolumeParameter != 0;
                    this.deviceSettings[this.mobileRingtoneVolumeGuid] = new Setting(
                        this.mobileRingtoneVolumeGuid,
                        mobileRingtoneVolumeSettingName,
                        mobileRingtoneVolumeSettingHelp,
                        this.mobileRingtoneVolumeSettingEnabled,
                        isMobileRingtoneVolumeParameterProtected,
                        this.mobileRingtoneVolumeCanInvoke,
                        true,
                        new ListSettingValue(new List<string>(this.mobileRingtoneVolumeSettingValueNames), this.mobileRingtoneVolumeSettingValueNames[mobileRingtoneVolumeParameter]));

                    // The status array goes to UpdateMobileName, which derives the connected-phone
                    // text and also rebuilds the groups.
                    var pairedPhoneStatusParameter = this.device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DYNAMIC_CELLULAR_PHONE_STATUS);
                    this.UpdateMobileName(pairedPhoneStatusParameter);

                    // Rebuilds the groups so they hold the Setting objects created during this
                    // refresh; otherwise they would keep referencing the replaced ones.
                    this.UpdateSettingsGroups();

                    // Read last. Any value other than 2 makes the next ApplySettings enter
                    // configuration mode and write 2 to this parameter.
                    this.isSetupWizardShownOnTouchScreen = this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DEVICE_CONFIGURATION_NECESSARY) != 2;

                    Logger.Write("MOTIONOFFICE: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception e)
            {
                // Logs and rethrows so the caller sees the failure. The lock statement releases
                // the lock on the way out, and Settings already replaced keep their new values.
                Logger.Write(string.Format("MOTIONOFFICE: UpdateSettingsFromDevice exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Reports pending edits exactly while unwrittenSettingIds is non-empty. ApplySettings
        /// removes GUIDs as it writes them, and UpdateSettingsFromDevice clears them all.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return this.unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Runs the action behind an invokable row: a tone test for the click-tone and
        /// ringtone-volume rows, or a pair or unpair command for the headset buttons. It reads the
        /// values currently stored in deviceSettings, so a test plays an edited level before
        /// ApplySettings writes it. Failures are logged and rethrown.
        /// </summary>
        public override void Invoke(Guid id)
        {
            try
            {
                if (id == this.clickToneLevelGuid)
                {
                    var value = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                    // The selected name's position in the names array is the level. A name that is
                    // not found gives -1, which matches no case.
                    var settingValueIndex = Array.IndexOf(this.clickToneLevelSettingValueNames, value.Value);

                    // Index 0 (Off) and -1 fall through without a device call, consistent with the
                    // test button being off for Off.
                    switch (settingValueIndex)
                    {
                        case 1:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE_LEVEL_TEST_LOW, 0);
                            break;

                        case 2:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE_LEVEL_TEST_MED, 0);
                            break;

                        case 3:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE_LEVEL_TEST_HIGH, 0);
                            break;
                    }
                }

                if (id == this.connectHeadsetControlGuid)
                {
                    // Sends the pair command to the device; no Setting is changed here.
                    this.device.SendCommand((int)GNServiceLib.GNP_BASE.GNP_COMMAND_TYPE.GNP_COMMAND_NONIDLE_REQUEST_PAIR);
                }

                if (id == this.disconnectHeadsetControlGuid)
                {
                    this.device.SendCommand((int)GNServiceLib.GNP_BASE.GNP_COMMAND_TYPE.GNP_COMMAND_NONIDLE_REQUEST_UNPAIR);
                }

                // The test plays the currently selected ringtone type at the chosen volume. The
                // volume index picks the LOW, MED or HIGH test parameter, and the ringtone type's
                // device value is passed as the parameter value.
                if (id == this.softphoneRingtoneVolumeGuid)
                {
                    var value = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                    var settingValueIndex = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, value.Value);
                    var ringtoneTypeSetting = this.deviceSettings[this.softphoneRingtoneTypeGuid].Value as ListSettingValue;
                    // Position of the ringtone-type selection in its own list, used to fetch the
                    // matching device value. An empty ringtone list gives -1, and the array access
                    // in the cases below then throws, which is logged and rethrown.
                    var ringtonTypeIndex = ringtoneTypeSetting.Values.IndexOf(ringtoneTypeSetting.Value);
                    switch (settingValueIndex)
                    {
                        case 1:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_LOW, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 2:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_MED, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 3:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_HIGH, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;
                    }
                }

                // The desk-phone volume test uses the same test parameters and the same softphone
                // ringtone type as the softphone test. It differs only in which volume row
                // supplies the level.
                if (id == this.deskphoneRingtoneVolumeGuid)
                {
                    var value = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                    // Looked up in the softphone volume names, which hold the same four entries as
                    // the desk-phone list, so the index comes out the same.
                    var settingValueIndex = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, value.Value);
                    var ringtoneTypeSetting = this.deviceSettings[this.softphoneRingtoneTypeGuid].Value as ListSettingValue;
                    var ringtonTypeIndex = ringtoneTypeSetting.Values.IndexOf(ringtoneTypeSetting.Value);
                    switch (settingValueIndex)
                    {
                        case 1:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_LOW, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 2:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_MED, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 3:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_HIGH, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;
                    }
                }

                // The mobile volume test follows the same steps as the desk-phone test, taking its
                // level from the mobile row.
                if (id == this.mobileRingtoneVolumeGuid)
                {
                    var value = this.deviceSettings[this.mobileRingtoneVolumeGuid].Value as ListSettingValue;
                    var settingValueIndex = Array.IndexOf(this.softphoneRingtoneVolumeSettingValueNames, value.Value);
                    var ringtoneTypeSetting = this.deviceSettings[this.softphoneRingtoneTypeGuid].Value as ListSettingValue;
                    var ringtonTypeIndex = ringtoneTypeSetting.Values.IndexOf(ringtoneTypeSetting.Value);
                    switch (settingValueIndex)
                    {
                        case 1:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_LOW, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 2:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_MED, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;

                        case 3:
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LEDMONO_RINGER_LEVEL_TEST_HIGH, this.softphoneRingtoneTypeSettingValues[ringtonTypeIndex]);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write(string.Format("MOTIONOFFICE: Invoke exception: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Writes every queued edit to the device while holding deviceAccessLock, in three stages.
        /// First come headset rows (only while a headset is connected), then the direct base and
        /// phone rows, and last the rows that need configuration mode, which is entered only after
        /// the device reports configuration is allowed. Each GUID leaves the queue right after its
        /// write, so a failure keeps the rest queued. An exception is recorded, the finally block
        /// either ends configuration mode or rebuilds the groups, and the exception is then
        /// rethrown.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("MOTIONOFFICE: ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));
            // With nothing queued, the method takes no lock, touches no device and rebuilds no
            // groups.
            if (!this.HasUnsavedChanges())
            {
                return;
            }

            // Same lock as UpdateSettingsFromDevice, so a refresh cannot interleave with these
            // writes.
            lock (this.pluginDevice.deviceAccessLock)
            {
                if (this.pluginDevice.device == null)
                {
                    return;
                }

                // isTransactionOpen records whether configuration mode was entered, which decides
                // the cleanup in finally. lastException carries a failure past the finally block
                // so it can be rethrown after cleanup.
                var isTransactionOpen = false;
                Exception lastException = null;

                try
                {
                    // Headset writes are skipped entirely without a connected headset. Their GUIDs
                    // stay in unwrittenSettingIds, so HasUnsavedChanges keeps reporting them.
                    if (this.pluginDevice.IsHeadsetConnected)
                    {
                        if (this.unwrittenSettingIds.Contains(this.soundSettingGuid))
                        {
                            var sound = this.deviceSettings[this.soundSettingGuid].Value as ListSettingValue;
                            // The selected name's index in the value list is the profile number.
                            var index = Array.FindIndex(sound.Values.ToArray(), i => i == sound.Value);
                            // Written as a two-byte array: 0x01 followed by the profile index, for
                            // example {0x01, 0x02} for "Outdoor".
                            var bytes = new byte[2] { 0x01, (byte)index };
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SOUND_PROFILE, bytes);
                            this.unwrittenSettingIds.Remove(this.soundSettingGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.audioProtectionSettingGuid))
                        {
                            var audioProtection = this.deviceSettings[this.audioProtectionSettingGuid].Value as ListSettingValue;

                            // The first entry writes 0 and the other writes 3; the reader maps 3
                            // back to the second entry because it is positive.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_VOLUME, audioProtection.Value == audioProtection.Values[0] ? 0 : 3);
                            
                            this.unwrittenSettingIds.Remove(this.audioProtectionSettingGuid);
                        }
                        
                        if (this.unwrittenSettingIds.Contains(this.enableMrtGuid))
                        {
                            var mrtSetting = this.deviceSettings[this.enableMrtGuid].Value as BoolSettingValue;
                            // On writes 20 and off writes 0, and UpdateSettingsFromDevice shows
                            // any positive value as on.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MRT, mrtSetting.Value ? 20 : 0);
                            this.unwrittenSettingIds.Remove(this.enableMrtGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.busyLightGuid))
                        {
                            var busyLightSetting = this.deviceSettings[this.busyLightGuid].Value as BoolSettingValue;
                            // Boolean parameters such as the busy light are written as the bool
                            // itself, with no mapping.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_BUSY_LIGHT, busyLightSetting.Value);
                            this.unwrittenSettingIds.Remove(this.busyLightGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.voiceControlGuid))
                        {
                            var ad2pSetting = this.deviceSettings[this.voiceControlGuid].Value as BoolSettingValue;
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AD2P_STD, ad2pSetting.Value);
                            this.unwrittenSettingIds.Remove(this.voiceControlGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.callAssistGuid))
                        {
                            var callAssistSetting = this.deviceSettings[this.callAssistGuid].Value as BoolSettingValue;
                            // Written as 1 or 0, matching the positive-means-on reading.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CALL_ASSIST, callAssistSetting.Value ? 1 : 0);
                            this.unwrittenSettingIds.Remove(this.callAssistGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.powerNapGuid))
                        {
                            var powerNapSetting = this.deviceSettings[this.powerNapGuid].Value as BoolSettingValue;
                            // Written as 2 or 0. The reader only checks for a positive value, so 2
                            // reads back as on.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_POWER_NAP, powerNapSetting.Value ? 2 : 0);
                            this.unwrittenSettingIds.Remove(this.powerNapGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.ivcGuid))
                        {
                            var ivcSetting = this.deviceSettings[this.ivcGuid].Value as BoolSettingValue;
                            // Written as 4 or 0, which the reader again treats as on when
                            // positive.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_INTELLIGENT_VOLUME_CONTROL, ivcSetting.Value ? 4 : 0);
                            this.unwrittenSettingIds.Remove(this.ivcGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.autoRejectMobileGuid))
                        {
                            var autoRejectMobileSetting = this.deviceSettings[this.autoRejectMobileGuid].Value as BoolSettingValue;
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_AUTO_REJECT_MOBILE, autoRejectMobileSetting.Value);
                            this.unwrittenSettingIds.Remove(this.autoRejectMobileGuid);
                        }
                    }

                    // The selected index is the device click-tone level, from 0 for Off through 3
                    // for High.
                    if (this.unwrittenSettingIds.Contains(this.clickToneLevelGuid))
                    {
                        var clickToneLevelSetting = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                        var clickToneLevelSettingValueIndex = clickToneLevelSetting.Values.IndexOf(clickToneLevelSetting.Value);

                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_CLICK_TONE, clickToneLevelSettingValueIndex);
                        this.unwrittenSettingIds.Remove(this.clickToneLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.softphoneRingtoneTypeGuid))
                    {
                        var softphoneRingtoneTypeSetting = this.deviceSettings[this.softphoneRingtoneTypeGuid].Value as ListSettingValue;
                        var softphoneRingtoneTypeSettingValueIndex = softphoneRingtoneTypeSetting.Values.IndexOf(softphoneRingtoneTypeSetting.Value);

                        // Translates the selected name back to the device value through the
                        // parallel array. A name missing from the list gives index -1, and the
                        // access throws.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_SPEAKER_VOLUME, this.softphoneRingtoneTypeSettingValues[softphoneRingtoneTypeSettingValueIndex]);
                        this.unwrittenSettingIds.Remove(this.softphoneRingtoneTypeGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.backlightLevelGuid))
                    {
                        var backlightLevelSetting = this.deviceSettings[this.backlightLevelGuid].Value as ListSettingValue;
                        var backlightLevelSettingValueIndex = backlightLevelSetting.Values.IndexOf(backlightLevelSetting.Value);

                        // Adds 1 to turn the 0-based list index back into the device's 1-based
                        // level.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LED_BACKLIGHT, backlightLevelSettingValueIndex + 1);
                        this.unwrittenSettingIds.Remove(this.backlightLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.dimDelayGuid))
                    {
                        var dimDelayIdxSetting = this.deviceSettings[this.dimDelayGuid].Value as ListSettingValue;
                        var dimDelayIdxSettingValueIndex = dimDelayIdxSetting.Values.IndexOf(dimDelayIdxSetting.Value);
                        // Writes the delay in seconds: selecting "60" (index 3) writes 60, and
                        // "Never dim" writes 0.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DIM_DELAY, this.dimDelaySettingValues[dimDelayIdxSettingValueIndex]);
                        this.unwrittenSettingIds.Remove(this.dimDelayGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.softphoneRingtoneVolumeGuid))
                    {
                        var ringtoneVolumeSetting = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var ringtoneVolumeSettingValueIndex = ringtoneVolumeSetting.Values.IndexOf(ringtoneVolumeSetting.Value);
                        // The list index is written as the ringer level, so Off writes 0.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_RINGER_LEVEL, ringtoneVolumeSettingValueIndex);
                        this.unwrittenSettingIds.Remove(this.softphoneRingtoneVolumeGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.openPhoneLineOnUndockGuid))
                    {
                        var openPhoneLineOnUndockSetting = this.deviceSettings[this.openPhoneLineOnUndockGuid].Value as BoolSettingValue;
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_OPEN_PHONE_LINE_ON_UNDOCK, openPhoneLineOnUndockSetting.Value);
                        this.unwrittenSettingIds.Remove(this.openPhoneLineOnUndockGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.pcAudioControlGuid))
                    {
                        var preferredMediaControlSetting = this.deviceSettings[this.pcAudioControlGuid].Value as BoolSettingValue;
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PREFERRED_MEDIA_CONTROL, preferredMediaControlSetting.Value);
                        this.unwrittenSettingIds.Remove(this.pcAudioControlGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.enableCommunicationLinkControlGuid))
                    {
                        var enableCommunicationLinkControlSetting = this.deviceSettings[this.enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_COMMUNICATION_LINK_CONTROL, enableCommunicationLinkControlSetting.Value);
                        this.unwrittenSettingIds.Remove(this.enableCommunicationLinkControlGuid);
                        // Besides the device parameter, the plugin device's
                        // ShowCommunicationLinkControl property is updated and announced, so
                        // listeners get the new value without a refresh.
                        this.pluginDevice.ShowCommunicationLinkControl = enableCommunicationLinkControlSetting.Value;
                        this.pluginDevice.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }

                    if (this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                    {
                        var setting = this.deviceSettings[this.preferredSoftphoneGuid].Value as ListSettingValue;
                        // The list stores names, so the GUID is found by name. An unmatched name
                        // writes the standard softphone's GUID.
                        var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        Guid spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                        // The telephony-control flag comes from the same GUID: false for the
                        // standard softphone or the first IsLyncSoftphone entry, true otherwise.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.PROPRIETARY_TELEPHONY_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));

                        // SoftphoneInFocus is updated here too, so it matches what was written
                        // without waiting for a refresh.
                        this.pluginDevice.SoftphoneInFocus = spGuid;
                        this.pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                        this.unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.deskphoneRingtoneVolumeGuid))
                    {
                        var ringtoneVolumeSetting = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        var ringtoneVolumeSettingValueIndex = ringtoneVolumeSetting.Values.IndexOf(ringtoneVolumeSetting.Value);
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_RINGER_LEVEL, ringtoneVolumeSettingValueIndex);
                        this.unwrittenSettingIds.Remove(this.deskphoneRingtoneVolumeGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.deskphoneOpenPhoneOnUndockGuid))
                    {
                        var deskphoneOpenPhoneOnUndockSetting = this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;

                        // Only a change from the last read or written state is sent. The parameter
                        // is written as 0x3F for on and 0x00 for off.
                        if (deskphoneOpenPhoneOnUndockSetting.Value != this.deskphoneOpenLinkOnUndockInitialState)
                        {
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_OPEN_PHONE_LINE_ON_UNDOCK, deskphoneOpenPhoneOnUndockSetting.Value ? 0x3F : 0x00);
                            this.deskphoneOpenLinkOnUndockInitialState = deskphoneOpenPhoneOnUndockSetting.Value;
                        }

                        this.unwrittenSettingIds.Remove(this.deskphoneOpenPhoneOnUndockGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.deskphoneEnableWidebandAudioGuid))
                    {
                        var deskphoneEnableWidebandAudioSetting = this.deviceSettings[this.deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_WIDEBAND_AUDIO, deskphoneEnableWidebandAudioSetting.Value);
                        this.unwrittenSettingIds.Remove(this.deskphoneEnableWidebandAudioGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.micLevelGuid))
                    {
                        var deskphoneMicLevelSetting = this.deviceSettings[this.micLevelGuid].Value as ListSettingValue;
                        var deskphoneMicLevelSettingValueIndex = deskphoneMicLevelSetting.Values.IndexOf(deskphoneMicLevelSetting.Value);
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_MICVOLUME, deskphoneMicLevelSettingValueIndex);
                        this.unwrittenSettingIds.Remove(this.micLevelGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.clearDialToneSwitchGuid))
                    {
                        var deskphoneDialToneSwitchSetting = this.deviceSettings[this.clearDialToneSwitchGuid].Value as ListSettingValue;
                        var deskphoneDialToneSwitchSettingValueIndex = deskphoneDialToneSwitchSetting.Values.IndexOf(deskphoneDialToneSwitchSetting.Value);
                        // Adds 1 so that "A" (index 0) is written as 1, matching the 1-based read.
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_SWITCH1, deskphoneDialToneSwitchSettingValueIndex + 1);
                        this.unwrittenSettingIds.Remove(this.clearDialToneSwitchGuid);
                    }

                    if (this.unwrittenSettingIds.Contains(this.mobileRingtoneVolumeGuid))
                    {
                        var mobileRingtoneVolumeSetting = this.deviceSettings[this.mobileRingtoneVolumeGuid].Value as ListSettingValue;
                        var mobileRingtoneVolumeSettingValueIndex = mobileRingtoneVolumeSetting.Values.IndexOf(mobileRingtoneVolumeSetting.Value);
                        this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_CP_RINGER_LEVEL, mobileRingtoneVolumeSettingValueIndex);
                        this.unwrittenSettingIds.Remove(this.mobileRingtoneVolumeGuid);
                    }

                    // These settings, and a pending touch-screen setup wizard, are written only
                    // after entering configuration mode below. The rows above are written without
                    // it.
                    if (this.unwrittenSettingIds.Contains(this.languageGuid) ||
                        this.unwrittenSettingIds.Contains(this.wirelessRangeGuid) ||
                        this.unwrittenSettingIds.Contains(this.enableSoftphoneGuid) ||
                        this.unwrittenSettingIds.Contains(this.connectToDeskPhoneGuid) ||
                        this.unwrittenSettingIds.Contains(this.hookLifterGuid) ||
                        this.isSetupWizardShownOnTouchScreen)
                    {
                        Logger.Write("MOTIONOFFICE: Entering configuration update mode");

                        // When the device refuses configuration, the exception skips these writes,
                        // but the earlier stages' writes stay in effect. The configuration-mode
                        // GUIDs stay queued, and because isTransactionOpen is still false, finally
                        // rebuilds the groups instead of sending the write-done command.
                        if (!this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DEVICE_CONFIGURATION_ALLOWED))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        // Set only after the permission check passes, so the write-done command in
                        // finally is sent exactly when configuration mode was entered.
                        isTransactionOpen = true;
                   
                        if (this.unwrittenSettingIds.Contains(this.enableSoftphoneGuid))
                        {
                            var enableSoftphoneSetting = this.deviceSettings[this.enableSoftphoneGuid].Value as BoolSettingValue;
                            var enableSoftphone = enableSoftphoneSetting.Value;
                            // The softphone switch is written first among the configuration-mode
                            // rows.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_ENABLE, enableSoftphone);
                            this.unwrittenSettingIds.Remove(this.enableSoftphoneGuid);
                            if (!enableSoftphone && this.unwrittenSettingIds.Contains(this.preferredSoftphoneGuid))
                            {
                                this.unwrittenSettingIds.Remove(this.preferredSoftphoneGuid);
                            }
                        }
                     
                        if (this.unwrittenSettingIds.Contains(this.connectToDeskPhoneGuid))
                        {
                            var connectToDeskPhoneSetting = this.deviceSettings[this.connectToDeskPhoneGuid].Value as BoolSettingValue;
                            var connectToDeskPhone = connectToDeskPhoneSetting.Value;
                            // The desk-phone switch is written before the hook lifter, so the
                            // check below can decide whether a pending hook-lifter change is still
                            // sent.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_ENABLE, connectToDeskPhone);
                            this.unwrittenSettingIds.Remove(this.connectToDeskPhoneGuid);
                            // Turning the desk phone off discards a pending hook-lifter change
                            // without writing it.
                            if (!connectToDeskPhone && this.unwrittenSettingIds.Contains(this.hookLifterGuid))
                            {
                                this.unwrittenSettingIds.Remove(this.hookLifterGuid);
                            }
                        }

                        if (this.unwrittenSettingIds.Contains(this.languageGuid))
                        {
                            var languageSetting = this.deviceSettings[this.languageGuid].Value as ListSettingValue;
                            var languageIdx = languageSetting.Values.IndexOf(languageSetting.Value);
                            // Writes the device language code from the parallel array, not the
                            // list index.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_LANGUAGE_UI, this.languageSettingValues[languageIdx]);
                            this.unwrittenSettingIds.Remove(this.languageGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.wirelessRangeGuid))
                        {
                            var wirelessRangeSetting = this.deviceSettings[this.wirelessRangeGuid].Value as ListSettingValue;
                            var wirelessRangeSettingValueIndex = wirelessRangeSetting.Values.IndexOf(wirelessRangeSetting.Value);
                            // Index plus one gives the device's 1-based range value: "Low" at
                            // index 1 writes 2.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_WIRELESS_RANGE, wirelessRangeSettingValueIndex + 1);
                            this.unwrittenSettingIds.Remove(this.wirelessRangeGuid);
                        }

                        if (this.unwrittenSettingIds.Contains(this.hookLifterGuid))
                        {
                            var hookLifterSetting = this.deviceSettings[this.hookLifterGuid].Value as ListSettingValue;
                            var hookLifterIdx = hookLifterSetting.Values.IndexOf(hookLifterSetting.Value);
                            // Writes the protocol number from the parallel array. The automatic
                            // value cannot be selected, because it was filtered out of the list.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROTOCOL, this.hookLifterSettingValues[hookLifterIdx]);
                            this.unwrittenSettingIds.Remove(this.hookLifterGuid);
                        }
                        // In case the setup wizard is running on the touch screen, we cancel it because we simulate having applied all it's settings
                        // ine one go. Note that this _ought_ to cancel _any_ setup wizard on _any_ phone, but the P&I only cancels it if it's the
                        // setup wizard from that phone. If it's another phone, the screen stays in setup wizard mode but the settings have been
                        // changed behind it's back, so it might display wrong settings.
                        if (this.isSetupWizardShownOnTouchScreen)
                        {
                            Logger.Write("MOTIONOFFICE: Turn off touch screen setup wizard");
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DEVICE_CONFIGURATION_NECESSARY, 0x02);
                        }

                    }

                    Logger.Write("MOTIONOFFICE: ApplySettings done");
                }
                catch (Exception e)
                {
                    // The error is recorded instead of thrown here, so the finally block still
                    // runs its cleanup before the exception leaves the method.
                    lastException = e;
                    Logger.Write(string.Format("MOTIONOFFICE: ApplySettings exception: {0}", e));
                }
                finally
                {
                    try
                    {
                        // If configuration mode was entered, the write-done command is sent.
                        // Otherwise the groups are rebuilt and a "Settings" change is announced;
                        // that branch also runs after a failure that happened before configuration
                        // mode was entered.
                        if (isTransactionOpen)
                        {
                            Logger.Write("MOTIONOFFICE: Leaving configuration update mode");
                            this.device.SendCommand((int)GNServiceLib.GNP_BASE.GNP_COMMAND_TYPE.GNP_COMMAND_CONFIGURATION_WRITE_DONE);
                        }
                        else
                        {
                            this.UpdateSettingsGroups();
                            this.pluginDevice.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception e)
                    {
                        // A cleanup failure replaces any earlier recorded exception, so only the
                        // later one is rethrown.
                        lastException = e;
                    }
                }

                // The recorded exception is rethrown inside the lock block, so the lock is
                // released as it propagates.
                if (lastException != null)
                {
                    throw lastException;
                }
            }
        }

        /// <summary>
        /// Records an edit without touching the device. The value is stored in a new Setting, the
        /// GUID is queued for ApplySettings, and rows whose state depends on the edited one are
        /// updated. For ringtone and click-tone volumes it recomputes whether the test button is
        /// offered, and for the softphone and desk-phone switches it enables or disables the
        /// dependent rows. The groups are rebuilt at the end.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("MOTIONOFFICE: Change setting {0}", id));
            // An unknown GUID is logged and ignored: nothing is queued and no group is rebuilt.
            if (!this.deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("MOTIONOFFICE: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // A GUID is queued once no matter how many times it is edited. ApplySettings writes
            // whatever value is current when it runs.
            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }

            var oldSetting = this.deviceSettings[id];
            // Keeps all metadata of the old Setting and swaps only the value.
            this.deviceSettings[id] = new Setting(oldSetting.Id, oldSetting.Name, oldSetting.HelpText, oldSetting.Enabled, oldSetting.IsProtected, oldSetting.CanInvoke, oldSetting.IncludeInConfigurationFile, newValue);

            if (id == this.clickToneLevelGuid)
            {
                var value = this.deviceSettings[this.clickToneLevelGuid].Value as ListSettingValue;
                // The test button is offered for every level except "Off". The Setting is then
                // rebuilt a second time with the new CanInvoke flag.
                this.clickToneLevelSettingCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.clickToneLevelGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    this.clickToneLevelSettingCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }

            // The same CanInvoke recomputation follows for each of the three ringtone-volume rows.
            if (id == this.softphoneRingtoneVolumeGuid)
            {
                var value = this.deviceSettings[this.softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.softphoneRingtoneVolumeCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    this.softphoneRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }

            if (id == this.deskphoneRingtoneVolumeGuid)
            {
                var value = this.deviceSettings[this.deskphoneRingtoneVolumeGuid].Value as ListSettingValue;
                this.deskphoneRingtoneVolumeCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    this.deskphoneRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }

            if (id == this.mobileRingtoneVolumeGuid)
            {
                var value = this.deviceSettings[this.mobileRingtoneVolumeGuid].Value as ListSettingValue;
                this.mobileRingtoneVolumeCanInvoke = !value.Value.Equals("Off");
                this.deviceSettings[this.mobileRingtoneVolumeGuid] = new Setting(
                    oldSetting.Id,
                    oldSetting.Name,
                    oldSetting.HelpText,
                    oldSetting.Enabled,
                    oldSetting.IsProtected,
                    this.mobileRingtoneVolumeCanInvoke,
                    oldSetting.IncludeInConfigurationFile,
                    newValue);
            }

            // Applies the same gating as UpdateSettingsFromDevice, so the five softphone-dependent
            // rows follow the new switch value at once, before ApplySettings runs. Their values
            // and protected flags are kept.
            if (id == this.enableSoftphoneGuid)
            {
                var value = this.deviceSettings[this.enableSoftphoneGuid].Value as BoolSettingValue;
                var isSoftphoneEnabled = value.Value;

                var setting = this.deviceSettings[this.softphoneRingtoneVolumeGuid];
                // Protection is rechecked through IsParameterProtected, so a protected row stays
                // disabled even when softphone support is turned on.
                this.softphoneRingtoneVolumeSettingEnabled = isSoftphoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_MONO_RINGER_LEVEL);
                this.deviceSettings[this.softphoneRingtoneVolumeGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.softphoneRingtoneVolumeSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.openPhoneLineOnUndockGuid];
                this.openPhoneLineOnUndockSettingEnabled = isSoftphoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_ADP2P_OPEN_PHONE_LINE_ON_UNDOCK);
                this.deviceSettings[this.openPhoneLineOnUndockGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.openPhoneLineOnUndockSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.preferredSoftphoneGuid];
                this.preferredSoftphoneSettingEnabled = isSoftphoneEnabled;
                this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.preferredSoftphoneSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.pcAudioControlGuid];
                this.pcAudioControlControlSettingEnabled = isSoftphoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_PREFERRED_MEDIA_CONTROL);
                this.deviceSettings[this.pcAudioControlGuid] = new Setting(
                setting.Id,
                setting.Name,
                setting.HelpText,
                this.pcAudioControlControlSettingEnabled,
                setting.IsProtected,
                setting.CanInvoke,
                setting.IncludeInConfigurationFile,
                setting.Value);

                setting = this.deviceSettings[this.enableCommunicationLinkControlGuid];
                this.enableCommunicationLinkControlSettingEnabled = isSoftphoneEnabled;
                this.deviceSettings[this.enableCommunicationLinkControlGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.enableCommunicationLinkControlSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);
            }

            // Same re-gating for the six desk-phone-dependent rows when the desk-phone switch is
            // edited.
            if (id == this.connectToDeskPhoneGuid)
            {
                var value = this.deviceSettings[this.connectToDeskPhoneGuid].Value as BoolSettingValue;
                var isConnectToDeskPhoneEnabled = value.Value;

                var setting = this.deviceSettings[this.deskphoneRingtoneVolumeGuid];
                this.deskphoneRingtoneVolumeSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_RINGER_LEVEL);
                this.deviceSettings[this.deskphoneRingtoneVolumeGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.deskphoneRingtoneVolumeSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid];
                this.deskphoneOpenPhoneOnUndockSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_OPEN_PHONE_LINE_ON_UNDOCK);
                this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.deskphoneOpenPhoneOnUndockSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.deskphoneEnableWidebandAudioGuid];
                this.deskphoneEnableWidebandAudioSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DP_WIDEBAND_AUDIO);
                this.deviceSettings[this.deskphoneEnableWidebandAudioGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.deskphoneEnableWidebandAudioSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.hookLifterGuid];
                this.hookLifterSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_EHOOK_PROTOCOL);
                this.deviceSettings[this.hookLifterGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.hookLifterSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.micLevelGuid];
                this.micLevelSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_MICVOLUME);
                this.deviceSettings[this.micLevelGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.micLevelSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);

                setting = this.deviceSettings[this.clearDialToneSwitchGuid];
                this.clearDialToneSwitchSettingEnabled = isConnectToDeskPhoneEnabled && !this.IsParameterProtected((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_HP_SWITCH1);
                this.deviceSettings[this.clearDialToneSwitchGuid] = new Setting(
                    setting.Id,
                    setting.Name,
                    setting.HelpText,
                    this.clearDialToneSwitchSettingEnabled,
                    setting.IsProtected,
                    setting.CanInvoke,
                    setting.IncludeInConfigurationFile,
                    setting.Value);
            }

            // Rebuilds the groups so they contain the new Setting objects created above.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Merges the supplied ids into protectedParameterIds, skipping duplicates; ids are never
        /// removed, and a null list makes the foreach throw NullReferenceException. The change
        /// takes effect on enabled states at the next UpdateSettingsFromDevice or SetSetting call.
        /// </summary>
        public override List<int> ProtectedParameterIds
        {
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

        /// <summary>
        /// Reflects the password state found by the last UpdateSettingsFromDevice. Before the first
        /// refresh it returns true, because isPasswordProtected starts false.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get { return !this.isPasswordProtected; }
        }

        /// <summary>
        /// Asks the device to restore its default configuration and waits for it to finish. It
        /// first checks configuration permission, then clears the communication-link control and
        /// the stored target softphone, sets the reset parameter and polls it, and finally ends
        /// configuration with the write-done command. A refusal, or any failure outside the inner
        /// try blocks, is logged and rethrown.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("MOTIONOFFICE: Resetting settings to default values");
            try
            {
                if (this.device.GetBooleanParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_DEVICE_CONFIGURATION_ALLOWED))
                {
                    // These two writes come before the try/finally, so if either one throws, the
                    // write-done command is not sent and the outer catch rethrows.
                    this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_COMMUNICATION_LINK_CONTROL, false);
                    this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");

                    try
                    {
                        try
                        {
                            // Failures of the reset write and of the polling are swallowed by the
                            // empty catches, so the method still reaches the finally block and
                            // returns normally.
                            this.device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_RESET_DEFAULT_CONFIGURATION, 1);

                            try
                            {
                                // Polls every 500 ms until the reset parameter reads non-zero.
                                // There is no iteration limit, so the loop ends only on a non-zero
                                // read or an exception.
                                do
                                {
                                    System.Threading.Thread.Sleep(500);
                                }
                                while (this.device.GetIntegerParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_RESET_DEFAULT_CONFIGURATION) == 0);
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
                        // Sent whether or not the reset write and polling succeeded, ending
                        // configuration mode.
                        this.device.SendCommand((int)GNServiceLib.GNP_BASE.GNP_COMMAND_TYPE.GNP_COMMAND_CONFIGURATION_WRITE_DONE);
                    }
                }
                else
                {
                    Logger.Write("MOTIONOFFICE: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // Thrown inside the try, so the catch below logs it before rethrowing.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception exception)
            {
                Logger.Write("MOTIONOFFICE: ResetSettingsToDefaultValues exception: " + exception.Message);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the softphone list from the supplied entries with the standard entry first,
        /// then checks the device's stored target GUID. If that GUID matches no entry, a
        /// replacement is chosen and written back to the device. Either way the preferred-softphone
        /// Setting and the telephony-control flag are refreshed. Device failures after the list
        /// rebuild are logged and swallowed.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set 
            {
                List<SoftphoneInfo> softphoneInfos = value;

                // The list is cleared and refilled in place, keeping the standard entry at index 0
                // as the other methods expect.
                this.availableSoftphoneInfos.Clear();
                this.availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                // This loop runs outside the try, so a null value throws to the caller after the
                // list has already been reduced to the standard entry.
                foreach (SoftphoneInfo info in softphoneInfos) {
                    availableSoftphoneInfos.Add(info);
                }

                try
                {
                    string targetSoftphoneGuid = device.GetStringParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.TARGET_SOFTPHONE_GUID);
                    Guid spGuid = Guid.Empty;

                    try
                    {
                        spGuid = new Guid(targetSoftphoneGuid);
                    }
                    catch(Exception e)
                    {
                        Logger.Write("MOTIONOFFICE: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // True when the stored GUID names a listed softphone, and only then is the
                    // device's choice kept unchanged. A GUID that failed to parse is Guid.Empty
                    // and is kept only if some entry uses that id.
                    bool zeroGuid = (from softphoneInfo in this.availableSoftphoneInfos where softphoneInfo.Id == spGuid select softphoneInfo).Any();

                    // When the device is first installed the TARGET_SOFTPHONE_GUID ("Target Softphone") setting is
                    // all zeros so that no softphone is selected when the Pairing & Installation app has not run and
                    // applied settings. This can happen if you never pair a mobile phone.  We want the softphone to remain
                    // the last one that was used during a pairing, but there is no way around the fact that when an install happens
                    // on the PC the setting will be zeros.

                    if (!zeroGuid)
                    {
                        // The first entry with IsLyncSoftphone set, used as a fallback in several
                        // branches below.
                        var defaultSoftphone = (from softphone in availableSoftphoneInfos where softphone.IsLyncSoftphone select softphone).FirstOrDefault();
                        // Devices with product id MS_PID take that IsLyncSoftphone entry if
                        // present, and otherwise the standard softphone.
                        if (device.ProductId == MS_PID)
                        {
                            if (defaultSoftphone != null)
                            {
                                spGuid = defaultSoftphone.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // For other devices, an entry with IsSdkSoftphone set takes priority
                            // over every other choice.
                            var sdkSoftphone = (from softphone in this.availableSoftphoneInfos where softphone.IsSdkSoftphone select softphone).FirstOrDefault();

                            if (sdkSoftphone != null)
                            {
                                spGuid = sdkSoftphone.Id;
                            }
                            else if (defaultSoftphone != null && softphoneInfos.Count == 1)
                            {
                                // With no IsSdkSoftphone entry, exactly one supplied softphone,
                                // and an IsLyncSoftphone entry present, that entry is chosen.
                                spGuid = defaultSoftphone.Id;
                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                // Priority #1: The first softphone thats isn't Lync
                                // We have a list of all available softphone guids
                                // Look for a softphone GUID within that list
                                // that isn't Lync.  It will be the first one not Lync.
                                spGuid = Guid.Empty;
                                // Example: supplied [A with IsLyncSoftphone, B without] and no
                                // IsSdkSoftphone entry gives B. If every supplied entry is
                                // flagged, spGuid stays Guid.Empty, and the fallback below picks
                                // the flagged entry.
                                foreach (var softphoneGuidValue in softphoneInfos)
                                {
                                    if (!softphoneGuidValue.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneGuidValue.Id;
                                        break;
                                    }
                                }

                                // Priority #2; Standard softphone
                                // If we didn't find a softphone guid within our list
                                // that was not Lync then we just use standard softphone.

                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (defaultSoftphone != null)
                                    {
                                        spGuid = defaultSoftphone.Id;
                                    }
                                    else
                                    {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                // Priority #2; Standard softphone
                                // If we didn't find a softphone guid within our list
                                // that was not Lync then we just use standard softphone.
                                spGuid = standardSoftphoneGuid;
                            }
                        }

                        // Only a replacement choice is written back; a stored GUID that already
                        // matched is left untouched.
                        device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                    }

                    var softphoneSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    SoftphoneInfo defaultSp = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    // The Setting is rebuilt with the full name list and the chosen entry
                    // selected. Its enabled flag keeps the value from the last refresh or
                    // SetSetting.
                    string defaultSoftphoneName = defaultSp != null ? defaultSp.Name : availableSoftphoneInfos[0].Name;

                    this.deviceSettings[this.preferredSoftphoneGuid] = new Setting(
                        this.preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            this.preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true,
                            new ListSettingValue(softphoneSettingValues, defaultSoftphoneName)
                        );

                    // The telephony-control flag is written on every successful pass, even when
                    // the target GUID was kept.
                    device.SetParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.PROPRIETARY_TELEPHONY_CONTROL, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                    UpdateSettingsGroups();
                }
                catch (Exception e)
                {
                    // Errors are only logged. The list already holds the new entries, but the
                    // preferred-softphone Setting and the groups may still reflect the previous
                    // list.
                    Logger.Write("MOTIONOFFICE: Exception during initialization of HID interface: " + e);
                }
            }
        }

        /// <summary>
        /// Derives the connected-mobile-phone text from a status array whose first byte is 0 for no
        /// phone and whose remaining bytes hold a UTF-8 name. It then rebuilds that Setting and the
        /// groups. A null array is treated like a 0 first byte.
        /// </summary>
        public void UpdateMobileName(byte[] data)
        {
            if (data != null)       // Possibly [0] == 0 -> No phone paired
            {
                // An empty array throws here, since only null is checked above.
                if(data[0] != 0)
                {
                    // Bytes after the first are decoded as UTF-8, so {1, 0x50, 0x31} gives "P1".
                    this.pairedMobileName = System.Text.Encoding.UTF8.GetString(data, 1, data.Length - 1);
                    // A one-byte array with a non-zero first byte decodes to an empty name and is
                    // shown as "Yes".
                    this.pairedMobileName = this.pairedMobileName.Length > 0 ? this.pairedMobileName : "Yes";   // Check for empty string
                }
                else
                {
                    this.pairedMobileName = "None";
                }
            }
            else
            {
                this.pairedMobileName = "None";
            }

            this.deviceSettings[this.pairedMobilePhoneGuid] = new Setting(
                this.pairedMobilePhoneGuid,
                pairedMobilePhoneSettingName,
                pairedMobilePhoneSettingHelp,
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(this.pairedMobileName));
            // Regrouping here puts the new row into the groups right away, whoever called this
            // method.
            this.UpdateSettingsGroups();
        }

        /// <summary>
        /// Recreates all six groups from the current deviceSettings entries. Groups hold references
        /// to Setting objects, and every edit stores a new object, so each method that replaces
        /// Settings calls this to keep the groups current. The headset group switches between the
        /// full headset list and a single connect button, depending on the headset connection.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            var headsetSettings = new List<Setting>();
            // A null pluginDevice, or no connected headset, shows only the connect button. The
            // headset rows keep their values in deviceSettings but are not listed.
            if (this.pluginDevice != null && this.pluginDevice.IsHeadsetConnected)
            {
                headsetSettings.Add(this.deviceSettings[this.soundSettingGuid]);
                headsetSettings.Add(this.deviceSettings[this.audioProtectionSettingGuid]);
                headsetSettings.Add(this.deviceSettings[this.voiceControlGuid]);
                headsetSettings.Add(this.deviceSettings[this.enableMrtGuid]);
                headsetSettings.Add(this.deviceSettings[this.busyLightGuid]);
                headsetSettings.Add(this.deviceSettings[this.callAssistGuid]);
                headsetSettings.Add(this.deviceSettings[this.powerNapGuid]);
                headsetSettings.Add(this.deviceSettings[this.ivcGuid]);
                headsetSettings.Add(this.deviceSettings[this.autoRejectMobileGuid]);
                // Matches the null check in UpdateSettingsFromDevice: the voice-prompt language
                // row appears unless the last reported language was null.
                if (this.languageName != null)
                {
                    headsetSettings.Add(this.deviceSettings[this.headsetLanguageGuid]);
                }

                // The disconnect button sits last in the headset list, after the optional language
                // row.
                headsetSettings.Add(this.deviceSettings[this.disconnectHeadsetControlGuid]);
            }
            else
            {
                headsetSettings.Add(this.deviceSettings[this.connectHeadsetControlGuid]);
            }

            this.headsetGroup = new SettingsGroup(
                this.headsetGroupGuid,
                headsetGroupName,
                null,
                true,
                headsetSettings);

            // Base rows in display order. The ringtone-type row comes last, although the three
            // volume tests in Invoke also read its value.
            var baseSettings = new List<Setting>
                                   {
			                           this.deviceSettings[this.clickToneLevelGuid],
			                           this.deviceSettings[this.backlightLevelGuid],
                                       this.deviceSettings[this.dimDelayGuid],
			                           this.deviceSettings[this.langPackGuid],
			                           this.deviceSettings[this.languageGuid],
                                       this.deviceSettings[this.wirelessRangeGuid],
                                       this.deviceSettings[this.softphoneRingtoneTypeGuid],
			                       };

            this.baseGroup = new SettingsGroup(
                this.baseGroupGuid,
                baseGroupName,
                null,
                false,
                baseSettings);

            // The softphone rows start with the master switch that gates the rest.
            var softphoneSettings = new List<Setting>
                                        {
                                            this.deviceSettings[this.enableSoftphoneGuid],
                                            this.deviceSettings[this.preferredSoftphoneGuid],
                                            this.deviceSettings[this.openPhoneLineOnUndockGuid],
                                            this.deviceSettings[this.softphoneRingtoneVolumeGuid],
                                            this.deviceSettings[this.pcAudioControlGuid],
                                            this.deviceSettings[this.enableCommunicationLinkControlGuid],
                                        };

            this.softphoneGroup = new SettingsGroup(
                this.softphoneGroupGuid,
                softphoneGroupName,
                null,
                false,
                softphoneSettings);

            // The desk-phone rows also start with their master switch, followed by the rows it
            // gates.
            var deskphoneSettings = new List<Setting>
                                        {
                                            this.deviceSettings[this.connectToDeskPhoneGuid],
                                            this.deviceSettings[this.deskphoneEnableWidebandAudioGuid],
                                            this.deviceSettings[this.deskphoneRingtoneVolumeGuid],
                                            this.deviceSettings[this.hookLifterGuid],
                                            this.deviceSettings[this.clearDialToneSwitchGuid],
                                            this.deviceSettings[this.micLevelGuid],
                                            this.deviceSettings[this.deskphoneOpenPhoneOnUndockGuid],
                                        };

            this.deskphoneGroup = new SettingsGroup(
                this.deskphoneGroupGuid,
                deskphoneGroupName,
                null,
                false,
                deskphoneSettings);

            var mobilephoneSettings = new List<Setting>
                                          {
                                              this.deviceSettings[this.mobileRingtoneVolumeGuid],
                                              this.deviceSettings[this.pairedMobilePhoneGuid],
                                          };

            this.mobilephoneGroup = new SettingsGroup(
                this.mobilephoneGroupGuid,
                mobilephoneGroupName,
                null,
                false,
                mobilephoneSettings);

           
            // The product-information rows are read-only texts set during construction.
            var productinfoSettings = new List<Setting>
                                          {
                                              this.deviceSettings[this.audioNameGuid],
                                              this.deviceSettings[this.fwVersionGuid],
                                              this.deviceSettings[this.lyncCompliantGuid],
                                              this.deviceSettings[this.skuNoGuid],
                                          };

            this.productInfoGroup = new SettingsGroup(
                this.productInfoGroupGuid,
                productInfoGroupName,
                null,
                false,
                productinfoSettings);
        }

        /// <summary>
        /// Returns false for the standard softphone and for the first entry with IsLyncSoftphone
        /// set, and true for any other GUID. ApplySettings and the AvailableSoftphones setter both
        /// write this result to PROPRIETARY_TELEPHONY_CONTROL.
        /// </summary>
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            SoftphoneInfo info = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
            if (spGuid.Equals(standardSoftphoneGuid) || ((info != null) && spGuid.Equals(info.Id)))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Sets isPasswordProtected when the REGISTERED_HS array contains a non-zero byte, and
        /// leaves it false otherwise.
        /// </summary>
        private void CheckForPassword()
        {
            // Reset before the read, so a failed read counts as not password protected; that
            // includes a null array, which makes the foreach throw.
            this.isPasswordProtected = false;
            try
            {
                foreach (var b in this.device.GetByteArrayParameter((int)GNServiceLib.GNP_BASE.GNP_PARAM_TYPE.GNP_PARAM_REGISTERED_HS))
                {
                    if (b != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A parameter is protected when it was supplied through ProtectedParameterIds, or when the
        /// device is password protected and the parameter is one of the ten in
        /// passwordProtectedIds. Example: MRT is not in that fixed list, so it can only be
        /// protected through the supplied ids.
        /// </summary>
        bool IsParameterProtected(int parameterId)
        {
            return protectedParameterIds.Contains(parameterId) ||
                   (isPasswordProtected && passwordProtectedIds.Contains(parameterId));
        }
    }
}
