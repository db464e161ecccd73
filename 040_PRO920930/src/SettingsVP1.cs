/*
 * Builds and maintains the settings panel for a headset and its base, in a USB variant or a 4-wire
 * desk phone variant chosen by the variant id read from the device. The constructor reads
 * capability lists from the device and fills deviceSettings with placeholder Setting objects.
 * UpdateSettingsFromDevice then replaces them with current device values, SetSetting stores user
 * edits and records their ids in unwrittenSettingIds, and ApplySettings turns each pending edit
 * into a device parameter write. After each of these steps UpdateSettingsGroups rebuilds the
 * grouped view that SettingsGroups returns. UpdateSettingsFromDevice and ApplySettings run under
 * the plugin device's lock, and some writes need the device's internal state mode, which is left
 * again with LEAVE_INTERNAL_MODE.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DeviceApi;

namespace PRO920_930
{
    class SettingsVP1 : SettingsBase
    {
        /// <summary>
        /// Value of EHOOK_TYPE that selects automatic hook lifter detection. The constructor keeps
        /// it out of the manual hook lifter list and sets supportsAutoEhookDetection when the
        /// device lists it. ApplySettings writes it when the automatic setting is on, and
        /// UpdateSettingsFromDevice treats reading it as auto mode and then shows the type from
        /// ACTIVE_EHOOK_TYPE.
        /// </summary>
        const int GNP_EHOOK_TYPE_AUTO = 8;

        /// <summary>
        /// Variant id compared with HEADSET_VARIANT_ID. This variant gets the desk phone group, the
        /// headset ringtone type list with its added "None" entry, the hook lifter settings and the
        /// microphone level.
        /// </summary>
        const int GNP_ID_SCORPIO_4WIRE_ONLY = 13;
        /// <summary>
        /// Variant id for the USB variant. It gets the softphone group, the serial number shown as
        /// the audio device name, the base ringtone and second-call announcement settings, and the
        /// list of supported preferred softphone ids.
        /// </summary>
        const int GNP_ID_SCORPIO_USB_ONLY = 14;

        /// <summary>
        /// Ringtone type id dropped from both ringtone lists in the constructor. When the device
        /// reports it as the current type, UpdateSettingsFromDevice reads SECURED_RINGTONE_TYPE and
        /// shows that type instead.
        /// </summary>
        const int RANDOM_RINGTONE_TYPE = 254;

        /// <summary>
        /// Id of the entry that is always first in availableSoftphoneInfos.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps it to 0xFF, and it is the fallback
        /// whenever a name or Guid matches no listed softphone.
        /// </summary>
        Guid standardSoftphoneGuid = new Guid("CE3C9575-D398-4460-9D34-68B68E4AA794"); // GNP_PREFERRED_SOFTPHONE_STANDARD
        const string standardSoftphoneName = "Standard softphone";
        /// <summary>
        /// Id of the entry that is always last in availableSoftphoneInfos;
        /// ConvertSoftphoneGuidToPreferredSoftphoneId maps it to 0x08 before the supported-id
        /// check.
        /// </summary>
        Guid noneSoftphoneGuid = new Guid("946A2770-905A-430E-8C08-9D725A1D2D3D"); // GNP_PREFERRED_SOFTPHONE_NONE
        const string noneSoftphoneName = "None (Audio only)";

        /// <summary>
        /// Parameter ids that IsParameterProtected reports as protected only while CheckForPassword
        /// has found a password set on the device.
        /// </summary>
        readonly int[] passwordProtectedIds = { 5004, 5064, 5035, 5006, 5008, 5019 };

        /// <summary>
        /// All reads and writes in this class go through this field. pluginDevice supplies the
        /// lock, the null check on its own device field, and the property change notifications.
        /// </summary>
        readonly IDevice device;
        readonly PluginDevice pluginDevice;

        /// <summary>
        /// Holds every Setting by its Guid. Entries are always replaced with new Setting objects,
        /// and UpdateSettingsGroups reads entries by key, so every Guid it reads must have been
        /// added by the constructor for the current variant and firmware.
        /// </summary>
        readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids edited through SetSetting and not yet written. SetSetting adds an id only once;
        /// ApplySettings and Invoke remove an id only after its write returns, so a write that
        /// throws leaves the id pending for the next ApplySettings. UpdateSettingsFromDevice clears
        /// the list, dropping any unapplied edits.
        /// </summary>
        readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Preferred softphone ids accepted by the USB variant, read from PREFERRED_SOFTPHONES.
        /// ConvertSoftphoneGuidToPreferredSoftphoneId replaces any id not in this list with 0x07;
        /// the list stays empty for the 4-wire variant or when the read fails.
        /// </summary>
        readonly List<int> supportedSoftphoneIds;

        /// <summary>
        /// Whether CRADLE_OFFHOOK_CONTROL was non-zero at the last read or write. ApplySettings
        /// writes that parameter only when the edited on/off value differs from this state.
        /// </summary>
        bool deskphoneOpenLinkOnUndockInitialState;

        /// <summary>
        /// Set only in the constructor, when SUPPORTED_EHOOKS lists GNP_EHOOK_TYPE_AUTO. It decides
        /// whether the automatic detection setting is created there and whether
        /// UpdateSettingsGroups shows it.
        /// </summary>
        readonly bool supportsAutoEhookDetection;
        /// <summary>
        /// Set by CheckForPassword at the start of every UpdateSettingsFromDevice and false before
        /// the first call. While true, IsParameterProtected also checks passwordProtectedIds and
        /// SupportsResetSettingsToDefaultValues returns false.
        /// </summary>
        bool isPasswordProtected;

        /// <summary>
        /// Read once in the constructor and never changed, so all methods see the same variant. If
        /// that read throws it keeps the default 0, which matches neither variant constant.
        /// </summary>
        readonly int variantId;

        /// <summary>
        /// Softphones offered in the preferred softphone list, in display order: the standard
        /// entry, then any passed to AvailableSoftphones, then the none entry. Settings hold only
        /// the Name, so a selection is turned back into an Id by searching this list by name.
        /// </summary>
        List<SoftphoneInfo> availableSoftphoneInfos;

        #region Setting Values
        #region Product Information
        /// <summary>
        /// Product information settings are static text built once in the constructor;
        /// UpdateSettingsFromDevice never rebuilds them.
        /// </summary>
        readonly Guid productInfoGroupGuid = new Guid("EB236A85-4C08-434D-8E3F-9BBA68390837");
        const string productInfoGroupName = "Product Information";

        readonly Guid audioNameGuid = new Guid("AADCB1F1-6268-49DD-99E5-970E12EC2E64");
        const string audioNameName = "Windows audio device name";
        const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        readonly Guid fwVersionGuid = new Guid("D33EE175-9054-4215-A754-F08A93BE31FC");
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";

        readonly Guid lyncCompliantGuid = new Guid("354048D2-8170-4C09-AEFB-931D73EBF283");
        const string lyncCompliantName = "Optimized for Microsoft Lync";
        const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        readonly Guid skuNoGuid = new Guid("C4373211-0293-4A41-8910-101236A8E747");
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";

        readonly Guid dectRegionGuid = new Guid("D1453C65-D7BE-4D94-A50F-FBCB417FAC17");
        const string dectRegionName = "DECT region";
        const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside this region.";

        SettingsGroup productInfoGroup;
        #endregion // Product Information

        #region Headset Settings
        readonly Guid headsetGroupGuid = new Guid("F5F70EDA-E5B4-42A6-8C9E-116BC9708B25");
        const string headsetGroupName = "Headset";
        SettingsGroup headsetGroup;

        readonly Guid toneSettingGuid = new Guid("677E6484-FABF-4E10-B40C-F19E0E56AA01");
        const string toneSettingName = "Tone setting";
        const string toneSettingHelp = "Select an audio preference for all sounds.";
        /// <summary>
        /// Each field of this kind is false until UpdateSettingsFromDevice sets it to the inverse
        /// of the parameter's protection, so every placeholder Setting built by the constructor
        /// starts disabled.
        /// </summary>
        bool toneSettingEnabled;
        /// <summary>
        /// The index of a name is the value written to and read from TONE_SETTING: Normal is 0,
        /// Bass 1 and Treble 2.
        /// </summary>
        readonly string[] toneSettingValueNames = { "Normal", "Bass", "Treble" };

        readonly Guid intelliToneGuid = new Guid("BBA09241-8E57-48A0-B4B4-CE8DAD8D67E8");
        const string intelliToneSettingName = "Audio protection (SafeTone)";
        const string intelliToneSettingHelp = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        bool intelliToneSettingEnabled;
        /// <summary>
        /// Only two choices: ApplySettings writes 0x03 for the second and 0x00 for the first, and
        /// any non-zero SAFE_TONE_STATE read back selects the second.
        /// </summary>
        readonly string[] intelliToneSettingValueNames = { "Basic protection against sound spikes. No auto volume", "Auto adjust volume for 8 hours average daily exposure" };

        readonly Guid enableMuteReminderGuid = new Guid("E6E1515B-AB27-4348-98F7-27FB05828248");
        const string enableMuteReminderSettingName = "Mute reminder tone";
        const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        bool enableMuteReminderSettingEnabled;

        readonly Guid enableRingtoneInHeadsetGuid = new Guid("C4BF7DBA-34C2-4165-B8B8-19374465BA45");
        const string enableRingtoneInHeadsetSettingName = "Ringtone in headset";
        const string enableRingtoneInHeadsetSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        bool enableRingtoneInHeadsetSettingEnabled;

        readonly Guid headsetRingtoneTypeGuid = new Guid("449D41EF-5829-4808-9E6D-0C38DD7C326E");
        const string headsetRingtoneTypeSettingName = "Ringtone in headset";
        const string headsetRingtoneTypeSettingHelp = "Select ringtone for incoming calls.";
        bool headsetRingtoneTypeSettingEnabled;
        bool headsetRingtoneTypeCanInvoke;
        /// <summary>
        /// Parallel with headsetRingtoneTypeSettingValues: the name at index i is shown for the
        /// ringtone type id at index i. Both are filled only for the 4-wire variant on firmware
        /// 2.4.0 or later and stay empty otherwise, which gives the setting an empty list and an
        /// empty name.
        /// </summary>
        readonly string[] headsetRingtoneTypeSettingValueNames = new string[0];
        readonly int[] headsetRingtoneTypeSettingValues = new int[0];
        #endregion // Headset Settings

        #region Base Settings
        readonly Guid baseGroupGuid = new Guid("20822763-9246-4729-8A4B-FAB8DCB70521");
        const string baseGroupName = "Base";
        SettingsGroup baseGroup;

        readonly Guid baseRingtoneGuid = new Guid("B6C88916-AF29-4045-9A9E-411840466D3E");
        const string baseRingtoneSettingName = "Base ringtone";
        const string baseRingtoneSettingHelp = "Select ringtone for incoming calls.";
        bool baseRingtoneSettingEnabled;
        bool baseRingtoneTypeCanInvoke;
        /// <summary>
        /// Parallel with baseRingtoneTypeSettingValues and filled only for variants other than
        /// 4-wire on firmware 2.4.0 or later; ApplySettings and Invoke use the selected name's
        /// index to pick the type id to write.
        /// </summary>
        readonly string[] baseRingtoneTypeSettingValueNames = new string[0];
        readonly int[] baseRingtoneTypeSettingValues = new int[0];

        readonly Guid announceSecondIncomingCallGuid = new Guid("2CD14C15-6044-4868-9E54-21B1C341A4A0");
        const string announceSecondIncomingCallSettingName = "Announce second incoming call";
        const string announceSecondIncomingCallSettingHelp = "This setting controls how an incoming call is announced while you are in a call.";
        /// <summary>
        /// The displayed index is written as CALL_SETUP_OUTPUT_DEV_TYPE, except that the third
        /// entry maps to 3 in both directions.
        /// </summary>
        readonly string[] announceSecondIncomingCallSettingValueNames = { "Off", "In headset", "In headset and base" };
        bool announceSecondIncomingCallSettingEnabled;

        readonly Guid enableAutoSleepModeGuid = new Guid("20657D9D-C75D-4862-A10F-12A20723D0DD");
        const string enableAutoSleepModeSettingName = "Auto sleep mode";
        const string enableAutoSleepModeSettingHelp = "This setting will allow base to enter a power saving sleep mode after being idle for 8 hours. If base is disconnected from a PC, or if the PC is turned off or put into sleep mode, the base will automatically enter sleep mode, regardless of this setting.";
        bool enableAutoSleepModeSettingEnabled;

        readonly Guid headsetConferencingGuid = new Guid("755B1670-D344-4FFA-A9A3-E5BDC87257D8");
        const string headsetConferencingSettingName = "Headset conference mode";
        const string headsetConferencingSettingHelp = "This setting controls when a headset conference will be ended.";
        /// <summary>
        /// Index 0 corresponds to END_CONF_AFTER_EACH_CALL true and index 1 to false, both when
        /// writing and when reading.
        /// </summary>
        readonly string[] headsetConferencingSettingValueNames = { "End headset conference after each call", "End headset conference when primary headset is docked" };
        bool headsetConferencingSettingEnabled;

        readonly Guid wirelessRangeGuid = new Guid("D2E00D77-8D51-48F1-97EA-0379857ECA38");
        const string wirelessRangeSettingName = "Wireless range";
        const string wirelessRangeSettingHelp = "Select the wireless signal strength generated by the headset and the base. " +
            "The default setting is 'Normal'. If you have issues with too many wireless devices interefering with one another, select 'Low' or 'Very low'.";
        bool wirelessRangeSettingEnabled;
        /// <summary>
        /// Index i corresponds to RANGE value i + 1, so "Normal" is 1 and "Very low" is 3.
        /// </summary>
        readonly string[] wirelessRangeSettingValueNames = { "Normal", "Low", "Very low" };
        #endregion // Base Settings

        #region SoftPhone Settings
        readonly Guid softphoneGroupGuid = new Guid("519A47BC-D98A-449A-9592-CFC983A47BEB");
        const string softphoneGroupName = "Softphone (PC)";
        SettingsGroup softphoneGroup;

        readonly Guid softphoneRingtoneVolumeGuid = new Guid("EB6CE3FA-04DB-43CB-9260-2005BF30047C");
        const string softphoneRingtoneVolumeSettingName = "Base ringtone volume";
        const string softphoneRingtoneVolumeSettingHelp = "Select the ringtone level on the base for incoming calls from a softphone (PC).";
        bool softphoneRingtoneVolumeSettingEnabled;
        bool softphoneRingtoneVolumeCanInvoke;
        /// <summary>
        /// The index is the RINGTONE_LEVEL value. On firmware 2.4.0 or later it also chooses which
        /// SOFT_SCO ring type parameter Invoke writes, and "Off" turns off invoking for both
        /// ringtone settings.
        /// </summary>
        readonly string[] softphoneRingtoneVolumeSettingValueNames = { "Off", "Low", "Medium", "High" };

        readonly Guid softphoneOpenPhoneOnUndockGuid = new Guid("CA7C79F2-60A6-42FC-8D7A-16E639631062");
        const string softphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        const string softphoneOpenPhoneOnUndockSettingHelp = "Enable or disable an audio link to the softphone when the headset is lifted from the docking cradle. " +
            "This is similar to tapping the multi-function button on the headset.";
        bool softphoneOpenPhoneOnUndockSettingEnabled;

        readonly Guid softphoneEnableWidebandAudioGuid = new Guid("B5579B50-5859-4E74-92FF-6A8BD9D9E62A");
        const string softphoneEnableWidebandAudioSettingName = "PC wideband audio";
        const string softphoneEnableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        bool softphoneEnableWidebandAudioSettingEnabled;

        readonly Guid preferredSoftphoneGuid = new Guid("305BDB8D-5502-406C-A96F-E233D95546A9");
        const string preferredSoftphoneSettingName = "Preferred softphone";
        const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        /// <summary>
        /// Set to true by UpdateSettingsFromDevice without a protection check; until then the
        /// preferred softphone setting is disabled.
        /// </summary>
        bool preferredSoftphoneSettingEnabled;

        readonly Guid pcAudioControlGuid = new Guid("8E7C9624-56CE-4334-9F09-33562F0BAA4F");
        const string pcAudioControlControlSettingName = "PC audio";
        const string pcAudioControlControlSettingHelp = "When enabled, audio played on the PC will automatically play in the headset. There will be a short delay before the audio starts playing in the headset.";
        bool pcAudioControlControlSettingEnabled;

        readonly Guid enableCommunicationLinkControlGuid = new Guid("915BF74A-D252-473C-AF92-DBF9A3EACBB6");
        const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the device that will not be interrupted when an incoming call from another connected phone is received.";
        bool enableCommunicationLinkControlSettingEnabled;

        #endregion // SoftPhone Settings

        #region Deskphone Settings
        readonly Guid deskphoneGroupGuid = new Guid("9CA97F38-9FBA-41DC-A06D-F17C77987FC4");
        const string deskphoneGroupName = "Desk phone";
        SettingsGroup deskphoneGroup;

        readonly Guid deskphoneOpenPhoneOnUndockGuid = new Guid("AE153B10-2A23-4384-8BC4-149D49B20186");
        const string deskphoneOpenPhoneOnUndockSettingName = "Open phone line when headset is undocked";
        const string deskphoneOpenPhoneOnUndockSettingHelp = "When enabled, a link to the desk phone is automatically opened when the headset is lifted up from the cradle. This is similar to tapping the multi-function button on the headset.";
        bool deskphoneOpenPhoneOnUndockSettingEnabled;

        readonly Guid deskphoneEnableWidebandAudioGuid = new Guid("86F6DB2D-6C92-4A7D-ABAA-AE6D978FFBC5");
        const string deskphoneEnableWidebandAudioSettingName = "Desk phone wideband audio";
        const string deskphoneEnableWidebandAudioSettingHelp = "Enable or disable desk phone wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        bool deskphoneEnableWidebandAudioSettingEnabled;

        readonly Guid autoHookLifterDetectionGuid = new Guid("F6813FA3-D8A0-4FBF-9983-DA0C5DBF4DE6");
        const string autoHookLifterDetectionSettingName = "Automatic detection of hook lifter type";
        const string autoHookLifterDetectionSettingHelp = "When enabled the device will attempt to automatically detect the hook lifter type of the attached desk phone. Note that it may require an incoming desk phone call before the hook lifter type can be automatically determined.";
        bool autoHookLifterDetectionSettingEnabled;

        readonly Guid hookLifterGuid = new Guid("6E034454-0567-475B-956D-7CE6985F6C15");
        const string hookLifterSettingName = "Hook lifter type";
        const string hookLifterSettingHelp = "Select which electronic hook lifter is used by your desk phone.";
        bool hookLifterSettingEnabled;
        /// <summary>
        /// Parallel with hookLifterSettingValues; both leave out the automatic type, which has its
        /// own on/off setting.
        /// </summary>
        readonly string[] hookLifterSettingValueNames = new string[0];
        readonly int[] hookLifterSettingValues = new int[0];

        readonly Guid micLevelGuid = new Guid("4DA6B9CA-CAFE-43E3-BD3F-B6100CB5A129");
        const string micLevelSettingName = "Microphone level";
        const string micLevelSettingHelp = "Select the volume of the headset microphone. It is recommended to adjust the microphone volume to ensure it is not too quiet or too loud for your desk phone.";
        bool micLevelSettingEnabled;
        /// <summary>
        /// Thirteen entries whose index 0 to 12 is written to EHOOK_MIC_LVL and read back from it
        /// as the index.
        /// </summary>
        readonly string[] micLevelSettingValueNames = { "1 (Lowest)", "2", "3", "4", "5", "6", "7 (Medium)", "8", "9", "10", "11", "12", "13 (Loudest)" };
        #endregion // Deskphone Settings
        #endregion // Setting Values

        /// <summary>
        /// Reads variant and capability data in one try block, then creates a placeholder Setting
        /// for each feature available on this variant and firmware, using first list entries and
        /// false values, and builds the groups. No device lock is taken here. Current device values
        /// appear only after UpdateSettingsFromDevice.
        /// </summary>
        public SettingsVP1(IDevice device, PluginDevice pluginDevice)
        {
            // These four strings become static text settings; each keeps its initial value when
            // the read that would replace it is skipped or throws.
            string mfgAccessoryPartNumber = "N/A"; // 5050
            string valueAndServicePack = string.Empty; // 3500
            string dectRegion = string.Empty; // 5046
            // Shown as the value of the audio device name setting, which only the USB variant's
            // product information group contains.
            string serialNumber = "N/A"; // Only for USB variant, parameter 4 // SERIAL_NO (STRING)

            this.device = device;
            this.pluginDevice = pluginDevice;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            // Created empty here; IsParameterProtected checks it on every call alongside the
            // password-based list.
            ProtectedParameterIds = new List<int>();
            // Starts with only the standard and none entries, so the preferred softphone list
            // offers two choices until the AvailableSoftphones setter adds others.
            availableSoftphoneInfos = new List<SoftphoneInfo>
            {
                new SoftphoneInfo
                {
                    Id = standardSoftphoneGuid,
                    Name = standardSoftphoneName
                },
                new SoftphoneInfo
                {
                    Id = noneSoftphoneGuid,
                    Name = noneSoftphoneName
                }
            };
            supportedSoftphoneIds = new List<int>();

            // Every read in this block can fail independently. A failure part-way leaves later
            // arrays and supportedSoftphoneIds empty. The settings built below then show the
            // first entry of a list, or an empty name when the list is empty.
            try
            {
                // Read first because the serial number, softphone list, ringtone list and hook
                // lifter reads below all depend on it.
                variantId = device.GetIntegerParameter(GNP.HEADSET_VARIANT_ID);
                if (variantId == GNP_ID_SCORPIO_USB_ONLY && device.IsParameterSupported(GNP.SERIAL_NO))
                {
                    serialNumber = device.GetStringParameter(GNP.SERIAL_NO);
                }

                // A null or empty part number keeps the "N/A" text.
                string partNumberData = device.GetStringParameter(GNP.MFG_ACCESSORY_PART_NUMBER);
                if (!string.IsNullOrEmpty(partNumberData))
                {
                    mfgAccessoryPartNumber = partNumberData;
                }

                byte[] valueAndServicePackData = device.GetByteArrayParameter(GNP.VALUE_AND_SERVICE_PACK);
                valueAndServicePack = DeviceApi.Utilities.GetValueAndServicePackString(valueAndServicePackData);

                int dectRegionId = device.GetIntegerParameter(GNP.DECT_REGION); // UInt8, but not bool or enum
                dectRegion = DeviceApi.Utilities.GetDectRegionName(dectRegionId);

                if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                {
                    // The data is read as a count byte followed by that many ids; for example [2,
                    // 5, 9] adds ids 5 and 9. A count larger than the bytes that follow throws
                    // IndexOutOfRangeException, which the catch below logs.
                    byte[] gnpPreferredSoftphonesData = device.GetByteArrayParameter(GNP.PREFERRED_SOFTPHONES);
                    if (gnpPreferredSoftphonesData != null && gnpPreferredSoftphonesData.Length > 0)
                    {
                        int count = gnpPreferredSoftphonesData[0];
                        for (int i = 1; i <= count; i++)
                        {
                            supportedSoftphoneIds.Add(gnpPreferredSoftphonesData[i]);
                        }
                    }
                }

                // Base and Deskphone
                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    // Same count-prefixed layout. Example: [3, 1, 254, 4] has three entries; 1 and
                    // 4 are kept with their names from GetRingtoneName, and 254 is skipped because
                    // it is RANDOM_RINGTONE_TYPE.
                    byte[] supportedRingtoneTypesData = device.GetByteArrayParameter(GNP.SUPPORTED_RING_TONE_TYPES);
                    List<int> supportedRingtoneTypeIds = new List<int>();
                    List<string> supportedRingtoneTypeNames = new List<string>();

                    if (supportedRingtoneTypesData != null && supportedRingtoneTypesData.Length > 0)
                    {
                        int typeCount = 0;
                        typeCount = supportedRingtoneTypesData[0];

                        for (int i = 1; i <= typeCount; i++)
                        {
                            if (supportedRingtoneTypesData[i] != RANDOM_RINGTONE_TYPE)
                            {
                                supportedRingtoneTypeIds.Add(supportedRingtoneTypesData[i]);
                                supportedRingtoneTypeNames.Add(DeviceApi.Utilities.GetRingtoneName(supportedRingtoneTypesData[i]));
                            }
                        }

                        // The 4-wire variant uses the list for the headset ringtone and appends
                        // "None" with the current count as its id; ids [1, 4] become [1, 4, 2].
                        // ApplySettings never writes that id, and UpdateSettingsFromDevice shows
                        // the last entry when the ringtone is disabled. Other variants use the
                        // list for the base ringtone.
                        if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                        {
                            supportedRingtoneTypeIds.Add(supportedRingtoneTypeIds.Count);
                            supportedRingtoneTypeNames.Add("None");
                            headsetRingtoneTypeSettingValues = supportedRingtoneTypeIds.ToArray();
                            headsetRingtoneTypeSettingValueNames = supportedRingtoneTypeNames.ToArray();
                        }
                        else
                        {
                            baseRingtoneTypeSettingValues = supportedRingtoneTypeIds.ToArray();
                            baseRingtoneTypeSettingValueNames = supportedRingtoneTypeNames.ToArray();
                        }
                    }
                }

                // Deskphone
                if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                {
                    // Same count-prefixed layout. Example: [3, 1, 8, 2] gives manual ids 1 and 2
                    // with their protocol names, and the 8 (GNP_EHOOK_TYPE_AUTO) only sets
                    // supportsAutoEhookDetection.
                    byte[] gnpSupportedEhooksData = device.GetByteArrayParameter(GNP.SUPPORTED_EHOOKS);
                    if (gnpSupportedEhooksData != null && gnpSupportedEhooksData.Length > 0)
                    {
                        int count = gnpSupportedEhooksData[0];
                        List<int> supportedEhookTypeIds = new List<int>();
                        List<string> supportedEhookTypeNames = new List<string>();

                        for (int i = 1; i <= count; i++)
                        {
                            if (gnpSupportedEhooksData[i] != GNP_EHOOK_TYPE_AUTO)
                            {
                                supportedEhookTypeIds.Add(gnpSupportedEhooksData[i]);
                                supportedEhookTypeNames.Add(DeviceApi.Utilities.GetEhookProtocolName(gnpSupportedEhooksData[i]));
                            }
                            else
                            {
                                supportsAutoEhookDetection = true;
                            }
                        }

                        hookLifterSettingValues = supportedEhookTypeIds.ToArray();
                        hookLifterSettingValueNames = supportedEhookTypeNames.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the constructor always goes on to
                // create the settings.
                Logger.Write("PRO920_930: SettingsVP1 constructor exception: " + ex);
            }

            // Create settings for all features.

            // Product Information
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(serialNumber));

            // Shows three version components and the service pack text; firmware 2.4.0 with pack
            // text "X" reads "2.4.0 (X)". Static settings pass enabled true, then false for
            // protected, invokable and included in the configuration file, in the argument order
            // SetSetting copies.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false,
                new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), valueAndServicePack)));

            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false,
                new StaticTextSettingValue(device.IsLyncCompliant ? "Yes" : "No"));

            deviceSettings[dectRegionGuid] = new Setting(dectRegionGuid, dectRegionName, dectRegionHelp, true, false, false, false,
                new StaticTextSettingValue(dectRegion));

            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(mfgAccessoryPartNumber));

            // Headset
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));

            // Firmware 2.4.0 or later on a variant other than USB gets the ringtone type list; USB
            // or older firmware gets the on/off toggle instead.
            if (device.FirmwareVersion >= new Version("2.4.0"))
            {
                if (variantId != GNP_ID_SCORPIO_USB_ONLY)
                {
                    deviceSettings[headsetRingtoneTypeGuid] = new Setting(headsetRingtoneTypeGuid, headsetRingtoneTypeSettingName, headsetRingtoneTypeSettingHelp,
                        headsetRingtoneTypeSettingEnabled, false, true, headsetRingtoneTypeCanInvoke,
                        new ListSettingValue(new List<string>(headsetRingtoneTypeSettingValueNames), headsetRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty));
                }
                else
                {
                    deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp,
                        enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));
                }
            }
            else
            {
                deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid, enableRingtoneInHeadsetSettingName, enableRingtoneInHeadsetSettingHelp,
                    enableRingtoneInHeadsetSettingEnabled, false, false, true, new BoolSettingValue(false));
            }

            deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp,
                enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));

            deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp, intelliToneSettingEnabled, false, false, true,
                new ListSettingValue(new List<string>(intelliToneSettingValueNames), intelliToneSettingValueNames[0]));

            // Base
            if (device.FirmwareVersion >= new Version("2.4.0") && variantId == GNP_ID_SCORPIO_USB_ONLY)
            {
                // Both settings exist only on the USB variant with firmware 2.4.0 or later, the
                // same condition ApplySettings and UpdateSettingsGroups use for them.
                deviceSettings[baseRingtoneGuid] = new Setting(baseRingtoneGuid, baseRingtoneSettingName, baseRingtoneSettingHelp,
                    baseRingtoneSettingEnabled, false, true, softphoneRingtoneVolumeCanInvoke,
                    new ListSettingValue(new List<string>(baseRingtoneTypeSettingValueNames), baseRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty));

                deviceSettings[announceSecondIncomingCallGuid] = new Setting(announceSecondIncomingCallGuid, announceSecondIncomingCallSettingName, announceSecondIncomingCallSettingHelp,
                    announceSecondIncomingCallSettingEnabled, false, false, true, new ListSettingValue(new List<string>(announceSecondIncomingCallSettingValueNames), announceSecondIncomingCallSettingValueNames[0]));
            }

            deviceSettings[enableAutoSleepModeGuid] = new Setting(enableAutoSleepModeGuid, enableAutoSleepModeSettingName, enableAutoSleepModeSettingHelp,
                enableAutoSleepModeSettingEnabled, false, false, true, new BoolSettingValue(false));

            deviceSettings[headsetConferencingGuid] = new Setting(headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp,
                headsetConferencingSettingEnabled, false, false, true, new ListSettingValue(new List<string>(headsetConferencingSettingValueNames), headsetConferencingSettingValueNames[0]));

            deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeSettingHelp,
                wirelessRangeSettingEnabled, false, false, true, new ListSettingValue(new List<string>(wirelessRangeSettingValueNames), wirelessRangeSettingValueNames[0]));

            // Softphone
            if (variantId == GNP_ID_SCORPIO_USB_ONLY)
            {
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp,
                    softphoneRingtoneVolumeSettingEnabled, false, false, true,
                    new ListSettingValue(new List<string>(softphoneRingtoneVolumeSettingValueNames), softphoneRingtoneVolumeSettingValueNames[0]));

                deviceSettings[softphoneOpenPhoneOnUndockGuid] = new Setting(softphoneOpenPhoneOnUndockGuid, softphoneOpenPhoneOnUndockSettingName, softphoneOpenPhoneOnUndockSettingHelp,
                    softphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));

                deviceSettings[softphoneEnableWidebandAudioGuid] = new Setting(softphoneEnableWidebandAudioGuid, softphoneEnableWidebandAudioSettingName, softphoneEnableWidebandAudioSettingHelp,
                    softphoneEnableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));

                // The list holds only the standard and none names here, so the initial choice is
                // the standard entry; the AvailableSoftphones setter and UpdateSettingsFromDevice
                // replace this Setting.
                var availableSoftphonesAsList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                    false, false, false, true, new ListSettingValue(new List<string>(availableSoftphonesAsList), availableSoftphonesAsList[0]));

                deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlControlSettingName, pcAudioControlControlSettingHelp,
                    pcAudioControlControlSettingEnabled, false, false, true, new BoolSettingValue(false));

                deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp,
                    enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(false));

            }

            // Deskphone
            if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
            {
                // The 4-wire variant's desk phone settings; wideband needs firmware 2.4.0 or
                // later, matching the checks in ApplySettings and UpdateSettingsGroups.
                deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp,
                    deskphoneOpenPhoneOnUndockSettingEnabled, false, false, true, new BoolSettingValue(false));

                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp,
                        deskphoneEnableWidebandAudioSettingEnabled, false, false, true, new BoolSettingValue(false));
                }

                // Created only when the device listed the automatic type, because
                // UpdateSettingsGroups reads this key only under the same condition.
                if (supportsAutoEhookDetection)
                {
                    deviceSettings[autoHookLifterDetectionGuid] = new Setting(autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName, autoHookLifterDetectionSettingHelp,
                        autoHookLifterDetectionSettingEnabled, false, false, true, new BoolSettingValue(false));
                }

                deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp,
                    hookLifterSettingEnabled, false, false, true, new ListSettingValue(new List<string>(hookLifterSettingValueNames), hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty));

                deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp,
                    micLevelSettingEnabled, false, false, true, new ListSettingValue(new List<string>(micLevelSettingValueNames), micLevelSettingValueNames[0]));
            }

            // Builds the groups now so SettingsGroups has content before the first
            // UpdateSettingsFromDevice.
            UpdateSettingsGroups();
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool SupportsResetSettingsToDefaultValues
        {
            // False while a password is set, as found by the last CheckForPassword; before the
            // first UpdateSettingsFromDevice it is always true.
            get { return !isPasswordProtected; }
        }

        // Headset,  Base, Settings
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Variants other than USB get the desk phone group in third place; the USB variant
                // gets the softphone group there.
                return variantId != GNP_ID_SCORPIO_USB_ONLY
                    ? new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { headsetGroup, baseGroup, deskphoneGroup, productInfoGroup })
                    : new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { headsetGroup, baseGroup, softphoneGroup, productInfoGroup });
            }
        }

        public override List<SoftphoneInfo> AvailableSoftphones
        {
            // Rebuilds the softphone list, reads the device's target softphone, picks a default
            // when that target is not listed and writes it back, rebuilds the preferred softphone
            // Setting, then brings PREFERRED_SOFTPHONE in line with the chosen softphone. Errors
            // after the list rebuild are logged and not rethrown.
            set
            {
                var availableSoftphones = value;
                // The list is cleared and rebuilt so the standard entry stays first and the none
                // entry last, with the passed softphones in their given order between them.
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(
                    new SoftphoneInfo
                    {
                        Id = standardSoftphoneGuid,
                        Name = standardSoftphoneName
                    });
                foreach (SoftphoneInfo si in availableSoftphones)
                {
                    availableSoftphoneInfos.Add(si);
                }
                availableSoftphoneInfos.Add(
                    new SoftphoneInfo
                    {
                        Id = noneSoftphoneGuid,
                        Name = noneSoftphoneName
                    });


                // Getting the proper softphone to start the service with
                try
                {
                    // Both values are read before anything changes; currentPrefSoftphone is used
                    // only to decide later whether PREFERRED_SOFTPHONE needs a write.
                    string targetSpGuidAsString = device.GetStringParameter(GNP.TARGET_SOFTPHONE_GUID);
                    int currentPrefSoftphone = device.GetIntegerParameter(GNP.PREFERRED_SOFTPHONE);
                    
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(targetSpGuidAsString);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("PRO920_930: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // The stored target counts as valid when its Guid matches any entry, including
                    // the standard and none entries.
                    bool guidIsValid = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();

                    // For a missing, unparsable or unlisted target a default is chosen. A device
                    // with IsLyncCompliant set takes the first IsLyncSoftphone entry, else
                    // standard. Otherwise it takes the first IsSdkSoftphone entry, else the
                    // IsLyncSoftphone entry when exactly one softphone was passed, else the first
                    // passed entry without IsLyncSoftphone, else the IsLyncSoftphone entry, else
                    // standard. Example: passed [A flagged IsLyncSoftphone, B], no SDK entry,
                    // device not compliant gives B.
                    if (!guidIsValid)
                    {
                        // Decide on the proper default softphone/platform
                        var lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        if (device.IsLyncCompliant)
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
                        else
                        {
                            var sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (sdkSoftphone != null)
                            {
                                spGuid = sdkSoftphone.Id;
                            }
                            else if (lyncSoftphone != null && value.Count == 1)
                            {
                                spGuid = lyncSoftphone.Id;
                            }
                            else if (value.Count > 0)
                            {
                                // Reset first so the loop result can be tested: Guid.Empty after
                                // the loop means every passed softphone was flagged
                                // IsLyncSoftphone.
                                spGuid = Guid.Empty;
                                foreach (SoftphoneInfo softphoneInfo in value)
                                {
                                    if (!softphoneInfo.IsLyncSoftphone)
                                    {
                                        spGuid = softphoneInfo.Id;
                                        break;
                                    }
                                }
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphone != null)  // In case, everything else has failed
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
                                spGuid = standardSoftphoneGuid;
                            }
                        }

                        // Setting a new target softphone in the pairing phase for the USB SKUs so
                        // the headset will be correctly initialized with RTC-usb.
                        device.SetParameter(GNP.TARGET_SOFTPHONE_GUID, spGuid.ToString());
                    }


                    // Updating the list of settings
                    var availableSoftphonesAsList = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    // The chosen Guid is looked up to get its display name; when it is not listed,
                    // the first entry, the standard softphone, is selected.
                    SoftphoneInfo softphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string softphoneNameToSet = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;

                    // The Setting is enabled only if UpdateSettingsFromDevice has already set
                    // preferredSoftphoneSettingEnabled.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                        preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(availableSoftphonesAsList, softphoneNameToSet));

                    // Rebuilds the groups so SettingsGroups returns the new preferred softphone
                    // Setting.
                    UpdateSettingsGroups();

                    // Now, sending chosen softphoneId to the device itself to update last used softphone
                    int newPrefSoftphone = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                    // The write is skipped when the device already holds the converted id.
                    // Example: the standard entry converts to 0xFF, which becomes 0x07 when 0xFF
                    // is not in supportedSoftphoneIds; a device already holding 0x07 gets no
                    // write.
                    if (newPrefSoftphone != currentPrefSoftphone)
                    {
                        Logger.Write(string.Format(
                            "PRO920_930: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}",
                            currentPrefSoftphone,
                            newPrefSoftphone));

                        // PREFERRED_SOFTPHONE is written only while TARGET_INTERNAL_STATE_MODE
                        // reads true, and LEAVE_INTERNAL_MODE is then sent whether or not the
                        // write threw; when it reads false the change is only logged.
                        if (device.GetBooleanParameter(GNP.TARGET_INTERNAL_STATE_MODE))
                        {
                            try
                            {
                                device.SetParameter(GNP.PREFERRED_SOFTPHONE, newPrefSoftphone);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("PRO920_930: Exception setting PREFERRED_SOFTPHONE: " + ex);
                            }

                            device.SendCommand(GNP.LEAVE_INTERNAL_MODE);
                        }
                        else
                        {
                            Logger.Write("PRO920_930: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from any read or write above, so the setter itself does not
                    // throw for them.
                    Logger.Write("PRO920_930: Exception during initialization of preferred softphone: " + ex);
                }
            }
        }

        /// <summary>
        /// Writes every pending setting in a fixed order while holding the device lock. Settings
        /// that need internal state mode (range, hook lifter type and detection, preferred
        /// softphone) come last. Each id is removed only after its write, so an exception leaves
        /// that id and all later ones pending. The first error is kept and rethrown once the
        /// finally block has left internal mode or refreshed the groups.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("PRO920_930: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            if (HasUnsavedChanges())
            {
                // The lock is held for every write, so UpdateSettingsFromDevice, which takes the
                // same lock, cannot replace settings in the middle of an apply.
                lock (pluginDevice.deviceAccessLock)
                {
                    // Returns with every id still pending, so the edits can be applied later.
                    if (pluginDevice.device == null)
                    {
                        return;
                    }

                    // Becomes true only after the internal state check passes, so
                    // LEAVE_INTERNAL_MODE is sent only when the mode was entered.
                    bool inConfigurationMode = false;
                    // Holds the error to rethrow after the finally block; an error raised inside
                    // the finally block replaces one from the main body.
                    Exception ex = null;
                    try
                    {
                        #region Headset Settings
                        // 5009
                        if (unwrittenSettingIds.Contains(toneSettingGuid))
                        {
                            var setting = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                // The position in the list is the value written, so "Bass" writes
                                // 1.
                                int selectedIndex = setting.Values.IndexOf(setting.Value);
                                device.SetParameter(GNP.TONE_SETTING, selectedIndex);
                            }

                            unwrittenSettingIds.Remove(toneSettingGuid);
                        }
                        
                        // 5062 / 5061 & 5072
                        if (unwrittenSettingIds.Contains(enableRingtoneInHeadsetGuid) || unwrittenSettingIds.Contains(headsetRingtoneTypeGuid))
                        {
                            // The on/off value always comes from the toggle's Setting, even when
                            // only the ringtone type changed; a missing or non-Boolean value
                            // writes false. Variants other than USB write ENABLE_ALERT_RINGTONE
                            // from it only on firmware older than 2.4.0, and variants other than
                            // 4-wire write ENABLE_MAIN_RINGTONE from it.
                            var setting = deviceSettings[enableRingtoneInHeadsetGuid].Value as BoolSettingValue;
                            if (variantId != GNP_ID_SCORPIO_USB_ONLY)
                            {
                                if (device.FirmwareVersion >= new Version("2.4.0"))
                                {
                                    if (unwrittenSettingIds.Contains(headsetRingtoneTypeGuid))
                                    {
                                        // Example: names ["A", "B", "None"] with values [1, 4, 2];
                                        // choosing "B" writes ENABLE_ALERT_RINGTONE true and
                                        // ALERT_RINGTONE_TYPE 4.
                                        var headsetRingtoneTypesetting = deviceSettings[headsetRingtoneTypeGuid].Value as ListSettingValue;
                                        if (headsetRingtoneTypesetting != null)
                                        {
                                            int currentRingtone = headsetRingtoneTypesetting.Values.IndexOf(headsetRingtoneTypesetting.Value);
                                            // Choosing "None" turns the alert ringtone off and
                                            // leaves ALERT_RINGTONE_TYPE as it was. Any other
                                            // choice enables it and writes the chosen entry's
                                            // type id.
                                            device.SetParameter(GNP.ENABLE_ALERT_RINGTONE, headsetRingtoneTypesetting.Value != "None"); // None
                                            if (headsetRingtoneTypesetting.Value != "None")
                                            {
                                                device.SetParameter(GNP.ALERT_RINGTONE_TYPE, headsetRingtoneTypeSettingValues[currentRingtone]);
                                            }
                                        }
                                        // This id is removed only inside the firmware 2.4.0
                                        // branch, where the type list exists.
                                        unwrittenSettingIds.Remove(headsetRingtoneTypeGuid);
                                    }
                                }
                                else
                                {
                                    device.SetParameter(GNP.ENABLE_ALERT_RINGTONE, setting != null && setting.Value);
                                }
                            }

                            if (variantId != GNP_ID_SCORPIO_4WIRE_ONLY)
                            {
                                device.SetParameter(GNP.ENABLE_MAIN_RINGTONE, setting != null && setting.Value);
                            }
                            // Removed once both ringtone parameters have been written, whichever
                            // of the two ids triggered this block.
                            unwrittenSettingIds.Remove(enableRingtoneInHeadsetGuid);
                        }

                        // 5051
                        if (unwrittenSettingIds.Contains(enableMuteReminderGuid))
                        {
                            var setting = deviceSettings[enableMuteReminderGuid].Value as BoolSettingValue;
                            // On writes 0x14 and off writes 0x00; UpdateSettingsFromDevice reads
                            // any non-zero interval as on.
                            device.SetParameter(GNP.MUTE_NOTIFICATION_REMINDER_INTERVAL, setting != null && setting.Value ? 0x14 : 0x00);
                            unwrittenSettingIds.Remove(enableMuteReminderGuid);
                        }

                        // 5004
                        if (unwrittenSettingIds.Contains(intelliToneGuid))
                        {
                            var setting = deviceSettings[intelliToneGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                int selectedIndex = setting.Values.IndexOf(setting.Value);
                                // Any choice after the first writes 0x03, so the auto volume entry
                                // at index 1 writes 0x03 and the first entry writes 0x00.
                                device.SetParameter(GNP.SAFE_TONE_STATE, selectedIndex > 0 ? 0x03 : 0x00);
                            }

                            unwrittenSettingIds.Remove(intelliToneGuid);
                        }
                        #endregion

                        #region Base Settings
                        // 5064
                        if (unwrittenSettingIds.Contains(enableAutoSleepModeGuid))
                        {
                            var setting = deviceSettings[enableAutoSleepModeGuid].Value as BoolSettingValue;
                            // On writes 0x20 and off writes 0x00; any non-zero value read back
                            // shows as on.
                            device.SetParameter(GNP.SLEEP_TIMER_DELAY, setting != null && setting.Value ? 0x20 : 0x00);
                            unwrittenSettingIds.Remove(enableAutoSleepModeGuid);
                        }

                        // 5060
                        if (unwrittenSettingIds.Contains(headsetConferencingGuid))
                        {
                            var setting = deviceSettings[headsetConferencingGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                int selectedIndex = setting.Values.IndexOf(setting.Value);
                                // The first entry, ending the conference after each call, writes
                                // true and the second writes false.
                                device.SetParameter(GNP.END_CONF_AFTER_EACH_CALL, selectedIndex == 0);
                            }

                            unwrittenSettingIds.Remove(headsetConferencingGuid);
                        }

                        // Written only on the USB variant with firmware 2.4.0 or later, the same
                        // condition under which the constructor created both settings.
                        if (variantId == GNP_ID_SCORPIO_USB_ONLY && device.FirmwareVersion >= new Version("2.4.0"))
                        {
                            // 5071
                            if (unwrittenSettingIds.Contains(baseRingtoneGuid))
                            {
                                var setting = deviceSettings[baseRingtoneGuid].Value as ListSettingValue;
                                // The base ringtone is written as the chosen entry's type id from
                                // baseRingtoneTypeSettingValues, as Invoke does.
                                int baseRingtoneTypeSelectedIndex = setting.Values.IndexOf(setting.Value);

                                // The name's index picks the type id from the parallel array;
                                // names ["A", "B"] with ids [3, 6] and "B" selected write 6.
                                device.SetParameter(GNP.CALL_STATUS_MEDIUM_RING_TYPE, baseRingtoneTypeSettingValues[baseRingtoneTypeSelectedIndex]);

                                unwrittenSettingIds.Remove(baseRingtoneGuid);
                            }

                            // 5074
                            if (unwrittenSettingIds.Contains(announceSecondIncomingCallGuid))
                            {
                                var setting = deviceSettings[announceSecondIncomingCallGuid].Value as ListSettingValue;
                                int incomingCallSelectedIndex = setting.Values.IndexOf(setting.Value);
                                // Index of "Off" is 0, "In headset" is 1 and "In headset and base" is 2
                                // 5074 parameter values are "0: Off", "1: In headset", "2: Off" and "3: In headset and base"
                                if (incomingCallSelectedIndex == 2)
                                {
                                    incomingCallSelectedIndex = 3; // Index of "In headset and base"
                                }
                                device.SetParameter(GNP.CALL_SETUP_OUTPUT_DEV_TYPE, incomingCallSelectedIndex);
                                unwrittenSettingIds.Remove(announceSecondIncomingCallGuid);
                            }

                        }
                        #endregion

                        #region SoftPhone Settings
                        if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                        {
                            // 5013
                            if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                            {
                                var setting = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                                int selectedIndex = setting.Values.IndexOf(setting.Value);
                                // "Off" writes 0 and "High" writes 3.
                                device.SetParameter(GNP.RINGTONE_LEVEL, selectedIndex);
                                unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                            }

                            // 5055
                            if (unwrittenSettingIds.Contains(softphoneOpenPhoneOnUndockGuid))
                            {
                                var setting = deviceSettings[softphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                                // The Boolean value is written directly; the 4-wire variant never
                                // reaches this block.
                                device.SetParameter(GNP.UOVP_VALUE, setting.Value);
                                unwrittenSettingIds.Remove(softphoneOpenPhoneOnUndockGuid);
                            }

                            // 5006
                            if (unwrittenSettingIds.Contains(softphoneEnableWidebandAudioGuid))
                            {
                                var setting = deviceSettings[softphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                                device.SetParameter(GNP.PC_WIDEBAND_STATE,
                                                    setting.Value
                                                    );
                                unwrittenSettingIds.Remove(softphoneEnableWidebandAudioGuid);
                            }

                            // 4006
                            if (unwrittenSettingIds.Contains(pcAudioControlGuid))
                            {
                                var setting = deviceSettings[pcAudioControlGuid].Value as BoolSettingValue;
                                device.SetParameter(GNP.AUDIO_CONTROL, setting.Value);
                                unwrittenSettingIds.Remove(pcAudioControlGuid);
                            }

                            // 10004
                            if (unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                            {
                                var setting = deviceSettings[enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                                device.SetParameter(GNP.COMMUNICATION_LINK_CONTROL, setting.Value);
                                unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);

                                // The plugin device's ShowCommunicationLinkControl property
                                // follows the written value, and the change notification lets
                                // listeners react.
                                pluginDevice.ShowCommunicationLinkControl = setting.Value;
                                pluginDevice.NotifyPropertyChanged("ShowCommunicationLinkControl");
                            }
                        }
                        #endregion

                        #region Deskphone Settings
                        if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                        {
                            // 5054
                            if (unwrittenSettingIds.Contains(deskphoneOpenPhoneOnUndockGuid))
                            {
                                var setting = deviceSettings[deskphoneOpenPhoneOnUndockGuid].Value as BoolSettingValue;
                                // Only a change of on/off state is written. A device value of 0x01
                                // reads as on, so saving on again leaves 0x01 in place instead of
                                // writing 0x3F.
                                if (setting.Value != deskphoneOpenLinkOnUndockInitialState) // only write to device if changed
                                {
                                    // On writes 0x3F and off writes 0x00.
                                    device.SetParameter(GNP.CRADLE_OFFHOOK_CONTROL,
                                                        setting.Value // on
                                                        ? 0x3F
                                                        : 0x00);
                                    // Keeps the stored state in step so a second apply with the
                                    // same value writes nothing.
                                    deskphoneOpenLinkOnUndockInitialState = setting.Value;
                                }
                                unwrittenSettingIds.Remove(deskphoneOpenPhoneOnUndockGuid);
                            }

                            // 5008
                            if (unwrittenSettingIds.Contains(deskphoneEnableWidebandAudioGuid))
                            {
                                var setting = deviceSettings[deskphoneEnableWidebandAudioGuid].Value as BoolSettingValue;
                                device.SetParameter(GNP.DP_WIDEBAND_ENABLED,
                                                    setting.Value);
                                unwrittenSettingIds.Remove(deskphoneEnableWidebandAudioGuid);
                            }

                            // Mic LVL 5021
                            if (unwrittenSettingIds.Contains(micLevelGuid))
                            {
                                var setting = deviceSettings[micLevelGuid].Value as ListSettingValue;
                                int micLVLValueSelectedIndex = setting.Values.IndexOf(setting.Value);
                                // The index is the value written, so "7 (Medium)" writes 6.
                                device.SetParameter(GNP.EHOOK_MIC_LVL, micLVLValueSelectedIndex);
                                unwrittenSettingIds.Remove(micLevelGuid);
                            }
                        }
                        #endregion

                        // EHOOK Settings EHOOK_TYPE 5019
                        //RANGE 5035
                        //PREFERRED_SOFTPHONE 5057
                        if (unwrittenSettingIds.Contains(wirelessRangeGuid) ||
                            unwrittenSettingIds.Contains(autoHookLifterDetectionGuid) ||
                            unwrittenSettingIds.Contains(hookLifterGuid) ||
                            unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            // Entered when any of the four settings that need internal state mode
                            // is pending.
                            Logger.Write("PRO920_930: Entering configuration update mode");
                            
                            // When TARGET_INTERNAL_STATE_MODE reads false, the exception leaves
                            // all four ids pending while the writes above stay done and removed;
                            // the finally block then refreshes the groups because
                            // inConfigurationMode is still false.
                            if (!device.GetBooleanParameter(GNP.TARGET_INTERNAL_STATE_MODE))
                            {
                                throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                            }

                            inConfigurationMode = true;

                            // 5035
                            if (unwrittenSettingIds.Contains(wirelessRangeGuid))
                            {
                                var setting = deviceSettings[wirelessRangeGuid].Value as ListSettingValue;
                                int selectedIndex = setting.Values.IndexOf(setting.Value);
                                // "Very low" at index 2 writes RANGE 3.
                                device.SetParameter(GNP.RANGE, selectedIndex + 1);
                                unwrittenSettingIds.Remove(wirelessRangeGuid);
                            }

                            // Deskphone
                            if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                            {
                                // Stays false unless the automatic setting is pending and on, so a
                                // pending manual hook lifter choice is written in every other
                                // case.
                                bool autoSetEhookDetectionEnabled = false;

                                if (unwrittenSettingIds.Contains(autoHookLifterDetectionGuid))
                                {
                                    var setting = deviceSettings[autoHookLifterDetectionGuid].Value as BoolSettingValue;
                                    // Automatic on writes GNP_EHOOK_TYPE_AUTO and stops the manual
                                    // list from being written. Automatic off with an unchanged
                                    // list queues the list so the manual type replaces the
                                    // automatic value on the device.
                                    autoSetEhookDetectionEnabled = setting.Value;

                                    if (autoSetEhookDetectionEnabled)
                                    {
                                        device.SetParameter(GNP.EHOOK_TYPE, GNP_EHOOK_TYPE_AUTO);
                                    }
                                    else if (!unwrittenSettingIds.Contains(hookLifterGuid))
                                    {
                                        // Manual mode that was unchanged.
                                        // Add to write list to update EHOOK type.
                                        unwrittenSettingIds.Add(hookLifterGuid);
                                    }
                                    unwrittenSettingIds.Remove(autoHookLifterDetectionGuid);
                                }

                                // 5019
                                if (unwrittenSettingIds.Contains(hookLifterGuid))
                                {
                                    if (!autoSetEhookDetectionEnabled)
                                    {
                                        var setting = deviceSettings[hookLifterGuid].Value as ListSettingValue;
                                        int selectedIndex = setting.Values.IndexOf(setting.Value);
                                        // The index picks the type id; values [1, 2] with the
                                        // second name selected write EHOOK_TYPE 2.
                                        device.SetParameter(GNP.EHOOK_TYPE, hookLifterSettingValues[selectedIndex]);
                                    }
                                    unwrittenSettingIds.Remove(hookLifterGuid);
                                }
                            }

                            // Softphone
                            if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                            {
                                // 5057
                                if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                                {
                                    ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;

                                    // Settings store only the name, so the Guid is found by
                                    // matching names; no match falls back to the standard
                                    // softphone.
                                    var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                                    Guid selectedSoftphoneInfo = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                                    // Both the converted preferred id and the target Guid are
                                    // written, so the device holds the same choice in both
                                    // parameters.
                                    device.SetParameter(GNP.PREFERRED_SOFTPHONE, ConvertSoftphoneGuidToPreferredSoftphoneId(selectedSoftphoneInfo));
                                    device.SetParameter(GNP.TARGET_SOFTPHONE_GUID, selectedSoftphoneInfo.ToString()); //To RTC-usb

                                    unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                                }
                            }
                        }

                        Logger.Write("PRO920_930: ApplySettings done!");
                    }
                    catch (Exception ex1)
                    {
                        ex = ex1;
                        Logger.Write(string.Format("PRO920_930: ApplySettings exception: {0}", ex1));
                    }
                    finally
                    {
                        try
                        {
                            // Inside internal state mode the finally block only sends
                            // LEAVE_INTERNAL_MODE; otherwise it rebuilds the groups and raises the
                            // "Settings" notification.
                            if (inConfigurationMode)
                            {
                                Logger.Write("PRO920_930: Leaving configuration update mode");
                                // Signal that we are done with the configuration update
                                device.SendCommand(GNP.LEAVE_INTERNAL_MODE);
                            }
                            else
                            {
                                UpdateSettingsGroups();
                                pluginDevice.NotifyPropertyChanged("Settings");
                            }
                        }
                        catch (Exception ex2)
                        {
                            // An error from leaving internal mode or refreshing replaces any
                            // earlier error.
                            ex = ex2;
                        }
                    }
                    if (ex != null)
                    {
                        // Rethrown after the finally block; the throw also leaves the lock block
                        // and releases the lock.
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each variable Setting with one built from the current device value and its
        /// protection state, under the device lock. CheckForPassword runs first because every
        /// IsParameterProtected call depends on it. Any exception is logged and rethrown; settings
        /// replaced before the failing read keep their new values and the groups are not rebuilt.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("PRO920_930: UpdateSettingsFromDevice");
            // Cleared before the lock and the device check, so pending edits are dropped even when
            // the method then returns early or fails.
            unwrittenSettingIds.Clear();

            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    if (pluginDevice.device == null)
                    {
                        // Returns without touching the settings, which keep their previous values.
                        return;
                    }
                    CheckForPassword();

                    bool parameterIsProtected = false;

                    // Headset
                    int toneSettingsValue = device.GetIntegerParameter(GNP.TONE_SETTING);
                    // A protected parameter still shows its device value but is marked protected
                    // and disabled.
                    parameterIsProtected = IsParameterProtected(GNP.TONE_SETTING);
                    toneSettingEnabled = !parameterIsProtected;
                    // The value read is used directly as the index, so only 0 to 2 are valid; any
                    // other value throws and the catch below logs and rethrows it.
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp,
                        toneSettingEnabled, parameterIsProtected, false, true,
                        new ListSettingValue(
                        new List<string>(toneSettingValueNames),
                        toneSettingValueNames[toneSettingsValue]));

                    int enableMuteReminder = device.GetIntegerParameter(GNP.MUTE_NOTIFICATION_REMINDER_INTERVAL);
                    parameterIsProtected = IsParameterProtected(GNP.MUTE_NOTIFICATION_REMINDER_INTERVAL);
                    enableMuteReminderSettingEnabled = !parameterIsProtected;
                    deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp,
                        enableMuteReminderSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(enableMuteReminder > 0));

                    // The USB variant fills the toggle from ENABLE_MAIN_RINGTONE and the 4-wire
                    // variant from ENABLE_ALERT_RINGTONE, under the same Guid.
                    if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                    {
                        bool enableRingtoneInHeadset = device.GetBooleanParameter(GNP.ENABLE_MAIN_RINGTONE);
                        parameterIsProtected = IsParameterProtected(GNP.ENABLE_MAIN_RINGTONE);
                        enableRingtoneInHeadsetSettingEnabled = !parameterIsProtected;
                        deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid,
                            enableRingtoneInHeadsetSettingName,
                            enableRingtoneInHeadsetSettingHelp,
                            enableRingtoneInHeadsetSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(enableRingtoneInHeadset));
                    }

                    if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                    {
                        bool enableRingtoneInHeadset = device.GetBooleanParameter(GNP.ENABLE_ALERT_RINGTONE);
                        parameterIsProtected = IsParameterProtected(GNP.ENABLE_ALERT_RINGTONE);
                        enableRingtoneInHeadsetSettingEnabled = !parameterIsProtected;
                        deviceSettings[enableRingtoneInHeadsetGuid] = new Setting(enableRingtoneInHeadsetGuid,
                            enableRingtoneInHeadsetSettingName,
                            enableRingtoneInHeadsetSettingHelp,
                            enableRingtoneInHeadsetSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(enableRingtoneInHeadset));

                        if (device.FirmwareVersion >= new Version("2.4.0"))
                        {
                            int headsetRingtoneType = device.GetIntegerParameter(GNP.ALERT_RINGTONE_TYPE);
                            // A random ringtone is shown as the ringtone last played, which
                            // SECURED_RINGTONE_TYPE holds. Array.IndexOf returns -1 for a type
                            // that is not listed, and the first entry is then shown.
                            if (headsetRingtoneType == RANDOM_RINGTONE_TYPE)
                            {
                                headsetRingtoneType = device.GetIntegerParameter(GNP.SECURED_RINGTONE_TYPE);
                            }
                            parameterIsProtected = IsParameterProtected(GNP.ALERT_RINGTONE_TYPE);
                            headsetRingtoneTypeSettingEnabled = !parameterIsProtected;
                            // When the alert ringtone is disabled the last entry is shown, which
                            // is the appended "None" entry; names ["A", "B", "None"] show "None".
                            if (enableRingtoneInHeadset)
                            {
                                // Example: values [1, 4, 2] with ALERT_RINGTONE_TYPE 4 select "B".
                                int headsetRingtoneTypeSelectedIndex = Array.IndexOf(headsetRingtoneTypeSettingValues, headsetRingtoneType);
                                deviceSettings[headsetRingtoneTypeGuid] = new Setting(headsetRingtoneTypeGuid,
                                    headsetRingtoneTypeSettingName,
                                    headsetRingtoneTypeSettingHelp,
                                    headsetRingtoneTypeSettingEnabled, parameterIsProtected, false, true, new ListSettingValue(new List<string>(headsetRingtoneTypeSettingValueNames), (headsetRingtoneTypeSelectedIndex >= 0) ? headsetRingtoneTypeSettingValueNames[headsetRingtoneTypeSelectedIndex] : (headsetRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty)));
                            }
                            else
                            {
                                deviceSettings[headsetRingtoneTypeGuid] = new Setting(headsetRingtoneTypeGuid,
                                    headsetRingtoneTypeSettingName,
                                    headsetRingtoneTypeSettingHelp,
                                    headsetRingtoneTypeSettingEnabled, parameterIsProtected, false, true, new ListSettingValue(new List<string>(headsetRingtoneTypeSettingValueNames), headsetRingtoneTypeSettingValueNames.LastOrDefault() ?? string.Empty));
                            }
                        }
                    }

                    int intelliToneValue = device.GetIntegerParameter(GNP.SAFE_TONE_STATE);
                    parameterIsProtected = IsParameterProtected(GNP.SAFE_TONE_STATE);
                    intelliToneSettingEnabled = !parameterIsProtected;
                    // Any non-zero SAFE_TONE_STATE selects the second entry.
                    deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid, intelliToneSettingName, intelliToneSettingHelp,
                        intelliToneSettingEnabled, parameterIsProtected, false, true, new ListSettingValue(
                        new List<string>(intelliToneSettingValueNames),
                        intelliToneSettingValueNames[intelliToneValue > 0 ? 1 : 0]));

                    // Base Settings
                    int enableAutoSleepMode = device.GetIntegerParameter(GNP.SLEEP_TIMER_DELAY);
                    parameterIsProtected = IsParameterProtected(GNP.SLEEP_TIMER_DELAY);
                    enableAutoSleepModeSettingEnabled = !parameterIsProtected;
                    deviceSettings[enableAutoSleepModeGuid] = new Setting(enableAutoSleepModeGuid, enableAutoSleepModeSettingName, enableAutoSleepModeSettingHelp,
                        enableAutoSleepModeSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(enableAutoSleepMode > 0));

                    bool headsetConferencingSetting = device.GetBooleanParameter(GNP.END_CONF_AFTER_EACH_CALL);
                    parameterIsProtected = IsParameterProtected(GNP.END_CONF_AFTER_EACH_CALL);
                    headsetConferencingSettingEnabled = !parameterIsProtected;
                    // True selects the first entry and false the second, matching what
                    // ApplySettings writes.
                    deviceSettings[headsetConferencingGuid] = new Setting(headsetConferencingGuid, headsetConferencingSettingName, headsetConferencingSettingHelp,
                        headsetConferencingSettingEnabled, parameterIsProtected, false, true,
                        new ListSettingValue(
                        new List<string>(headsetConferencingSettingValueNames),
                        headsetConferencingSettingValueNames[headsetConferencingSetting ? 0 : 1]));

                    if (variantId == GNP_ID_SCORPIO_USB_ONLY && device.FirmwareVersion >= new Version("2.4.0"))
                    {
                        int ringtoneValue = device.GetIntegerParameter(GNP.CALL_STATUS_MEDIUM_RING_TYPE);
                        // Enables the "Last used"-ringtone to be used as an initial value,
                        // and DevicePlugin to find the corresponding "name".
                        if (ringtoneValue == RANDOM_RINGTONE_TYPE)
                        {
                            ringtoneValue = device.GetIntegerParameter(GNP.SECURED_RINGTONE_TYPE);
                        }
                        parameterIsProtected = IsParameterProtected(GNP.CALL_STATUS_MEDIUM_RING_TYPE);
                        baseRingtoneSettingEnabled = !parameterIsProtected;
                        // The base ringtone can be invoked only while RINGTONE_LEVEL is non-zero,
                        // the same rule SetSetting applies to the "Off" choice.
                        int softphoneRingVolume = device.GetIntegerParameter(GNP.RINGTONE_LEVEL);
                        baseRingtoneTypeCanInvoke = !(softphoneRingVolume == 0);
                        // A type missing from the list gives -1, and the first name, or an empty
                        // string for an empty list, is shown.
                        int baseRingtoneSelectedIndex = Array.IndexOf(baseRingtoneTypeSettingValues, ringtoneValue);
                        deviceSettings[baseRingtoneGuid] = new Setting(baseRingtoneGuid, baseRingtoneSettingName,
                            baseRingtoneSettingHelp,
                            baseRingtoneSettingEnabled, parameterIsProtected, baseRingtoneTypeCanInvoke, true,
                            new ListSettingValue(new List<string>(baseRingtoneTypeSettingValueNames), (baseRingtoneSelectedIndex >= 0) ? baseRingtoneTypeSettingValueNames[baseRingtoneSelectedIndex] : (baseRingtoneTypeSettingValueNames.FirstOrDefault() ?? string.Empty))
                    );

                        // Is this second incoming call announced (and possibly combined with an attendant conference)
                        int incomingCallNotification = device.GetIntegerParameter(GNP.CALL_SETUP_OUTPUT_DEV_TYPE);
                        parameterIsProtected = IsParameterProtected(GNP.CALL_SETUP_OUTPUT_DEV_TYPE);
                        announceSecondIncomingCallSettingEnabled = !parameterIsProtected;

                        // Hack to take into account the 4 possible values to be displayed in a simple combobox list
                        if (incomingCallNotification == 3)
                        {
                            // Maps parameter value 3 to the third list entry; a read of 2 also
                            // shows the third entry.
                            incomingCallNotification = 2;
                        }
                        deviceSettings[announceSecondIncomingCallGuid] = new Setting(announceSecondIncomingCallGuid, announceSecondIncomingCallSettingName, announceSecondIncomingCallSettingHelp,
                            announceSecondIncomingCallSettingEnabled, parameterIsProtected, false, true,
                            new ListSettingValue(
                           new List<string>(announceSecondIncomingCallSettingValueNames),
                           announceSecondIncomingCallSettingValueNames[incomingCallNotification]));
                    }

                    // Example: RANGE 2 shows "Low"; a read of 0 gives index -1 and throws, which
                    // the outer catch logs and rethrows.
                    int soundRangeValue = device.GetIntegerParameter(GNP.RANGE);
                    parameterIsProtected = IsParameterProtected(GNP.RANGE);
                    wirelessRangeSettingEnabled = !parameterIsProtected;
                    // Index is -1 because GNP_RANGE_LIMIT (0) is not used. Values are GNP_RANGE_NORMAL (1), GNP_RANGE_REDUCED (2) and GNP_RANGE_MIN (3)
                    deviceSettings[wirelessRangeGuid] = new Setting(wirelessRangeGuid, wirelessRangeSettingName, wirelessRangeSettingHelp,
                        wirelessRangeSettingEnabled, parameterIsProtected, false, true,
                        new ListSettingValue(
                        new List<string>(wirelessRangeSettingValueNames),
                        wirelessRangeSettingValueNames[soundRangeValue - 1]));


                    // Softphone Settings
                    if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                    {
                        int softphoneRingVolume = device.GetIntegerParameter(GNP.RINGTONE_LEVEL);
                        parameterIsProtected = IsParameterProtected(GNP.RINGTONE_LEVEL);
                        softphoneRingtoneVolumeSettingEnabled = !parameterIsProtected;
                        // Only "Off" (0) turns off invoking for the volume setting.
                        softphoneRingtoneVolumeCanInvoke = !(softphoneRingVolume == 0);
                        deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(softphoneRingtoneVolumeGuid, softphoneRingtoneVolumeSettingName, softphoneRingtoneVolumeSettingHelp,
                            softphoneRingtoneVolumeSettingEnabled, parameterIsProtected, softphoneRingtoneVolumeCanInvoke, true,
                            new ListSettingValue(
                            new List<string>(softphoneRingtoneVolumeSettingValueNames),
                            softphoneRingtoneVolumeSettingValueNames[softphoneRingVolume]));

                        var softphoneUOVPValue = device.GetBooleanParameter(GNP.UOVP_VALUE);
                        parameterIsProtected = IsParameterProtected(GNP.UOVP_VALUE);
                        softphoneOpenPhoneOnUndockSettingEnabled = !parameterIsProtected;
                        deviceSettings[softphoneOpenPhoneOnUndockGuid] = new Setting(softphoneOpenPhoneOnUndockGuid, softphoneOpenPhoneOnUndockSettingName, softphoneOpenPhoneOnUndockSettingHelp,
                            softphoneOpenPhoneOnUndockSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(softphoneUOVPValue));
                        
                        bool softphoneWidebandAudioValue = device.GetBooleanParameter(GNP.PC_WIDEBAND_STATE);
                        parameterIsProtected = IsParameterProtected(GNP.PC_WIDEBAND_STATE);
                        softphoneEnableWidebandAudioSettingEnabled = !parameterIsProtected;
                        deviceSettings[softphoneEnableWidebandAudioGuid] = new Setting(softphoneEnableWidebandAudioGuid, softphoneEnableWidebandAudioSettingName, softphoneEnableWidebandAudioSettingHelp,
                            softphoneEnableWidebandAudioSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(softphoneWidebandAudioValue));

                        string targetSoftphoneGuidAsString = device.GetStringParameter(GNP.TARGET_SOFTPHONE_GUID);
                        // As in the AvailableSoftphones setter, an invalid Guid string is logged
                        // and leaves targetSoftphoneGuid as Guid.Empty.
                        Guid targetSoftphoneGuid = Guid.Empty;
                        try
                        {
                            targetSoftphoneGuid = new Guid(targetSoftphoneGuidAsString);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("PRO920_930: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }

                        var availableSoftphonesAsList = availableSoftphoneInfos.Select(s => s.Name).ToList();
                        // A target Guid that matches no entry, including Guid.Empty after a failed
                        // parse, shows the first entry, the standard softphone.
                        SoftphoneInfo softphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == targetSoftphoneGuid).FirstOrDefault();

                        // Always enabled and flagged unprotected; this setting is not checked with
                        // IsParameterProtected.
                        preferredSoftphoneSettingEnabled = true;
                        string softphoneNameToSet = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;

                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                            preferredSoftphoneSettingEnabled, false, false, true,
                            new ListSettingValue(availableSoftphonesAsList, softphoneNameToSet));

                        // SoftphoneInFocus is set and announced only when the target changed, so
                        // repeated reads raise no notification.
                        if (pluginDevice.SoftphoneInFocus != targetSoftphoneGuid)
                        {
                            pluginDevice.SoftphoneInFocus = targetSoftphoneGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        }

                        // 10004
                        bool communicationLinkControlValue = device.GetBooleanParameter(GNP.COMMUNICATION_LINK_CONTROL);
                        // Like the preferred softphone, this setting is always enabled and flagged
                        // unprotected.
                        enableCommunicationLinkControlSettingEnabled = true;
                        deviceSettings[enableCommunicationLinkControlGuid] = new Setting(enableCommunicationLinkControlGuid, enableCommunicationLinkControlSettingName, enableCommunicationLinkControlSettingHelp,
                            enableCommunicationLinkControlSettingEnabled, false, false, true, new BoolSettingValue(communicationLinkControlValue));

                        bool pcAudioControlValue = device.GetBooleanParameter(GNP.AUDIO_CONTROL);
                        parameterIsProtected = IsParameterProtected(GNP.AUDIO_CONTROL);
                        pcAudioControlControlSettingEnabled = !parameterIsProtected;
                        deviceSettings[pcAudioControlGuid] = new Setting(pcAudioControlGuid, pcAudioControlControlSettingName, pcAudioControlControlSettingHelp,
                            pcAudioControlControlSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(pcAudioControlValue));
                    }

                    // Deskphone Settings
                    if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
                    {
                        int hookLifterManagementValue = device.GetIntegerParameter(GNP.CRADLE_OFFHOOK_CONTROL);
                        parameterIsProtected = IsParameterProtected(GNP.CRADLE_OFFHOOK_CONTROL);
                        deskphoneOpenPhoneOnUndockSettingEnabled = !parameterIsProtected;
                        // Stores the device state that ApplySettings compares with before writing
                        // CRADLE_OFFHOOK_CONTROL.
                        deskphoneOpenLinkOnUndockInitialState = !(hookLifterManagementValue == 0);
                        deviceSettings[deskphoneOpenPhoneOnUndockGuid] = new Setting(deskphoneOpenPhoneOnUndockGuid, deskphoneOpenPhoneOnUndockSettingName, deskphoneOpenPhoneOnUndockSettingHelp,
                            deskphoneOpenPhoneOnUndockSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(hookLifterManagementValue != 0));

                        if (device.FirmwareVersion >= new Version("2.4.0"))
                        {
                            bool deskphoneWidebandAudioValue = device.GetBooleanParameter(GNP.DP_WIDEBAND_ENABLED);
                            parameterIsProtected = IsParameterProtected(GNP.DP_WIDEBAND_ENABLED);
                            deskphoneEnableWidebandAudioSettingEnabled = !parameterIsProtected;
                            deviceSettings[deskphoneEnableWidebandAudioGuid] = new Setting(deskphoneEnableWidebandAudioGuid, deskphoneEnableWidebandAudioSettingName, deskphoneEnableWidebandAudioSettingHelp,
                                deskphoneEnableWidebandAudioSettingEnabled, parameterIsProtected, false, true, new BoolSettingValue(deskphoneWidebandAudioValue));
                        }

                        int ehookTypeValue = device.GetIntegerParameter(GNP.EHOOK_TYPE);
                        bool autoDetectEhookTypeActive = false;
                        // In automatic mode the detected type from ACTIVE_EHOOK_TYPE is shown and
                        // the manual list is disabled. Example: EHOOK_TYPE 8 and ACTIVE_EHOOK_TYPE
                        // 2 show the entry with id 2, disabled, with the automatic toggle on.
                        if (ehookTypeValue == GNP_EHOOK_TYPE_AUTO)
                        {
                            autoDetectEhookTypeActive = true;
                            ehookTypeValue = device.GetIntegerParameter(GNP.ACTIVE_EHOOK_TYPE);
                        }

                        parameterIsProtected = IsParameterProtected(GNP.EHOOK_TYPE);
                        hookLifterSettingEnabled = !parameterIsProtected && !autoDetectEhookTypeActive;
                        // A type not in the list gives -1 and shows the first entry or an empty
                        // string.
                        int ehookTypeSelectedIndex = Array.IndexOf(hookLifterSettingValues, ehookTypeValue);
                        deviceSettings[hookLifterGuid] = new Setting(hookLifterGuid, hookLifterSettingName, hookLifterSettingHelp,
                            hookLifterSettingEnabled, parameterIsProtected, false, true, new ListSettingValue(new List<string>(hookLifterSettingValueNames),  (ehookTypeSelectedIndex >= 0) ? hookLifterSettingValueNames[ehookTypeSelectedIndex] : (hookLifterSettingValueNames.FirstOrDefault() ?? string.Empty)));

                        // The automatic toggle shares EHOOK_TYPE's protection. It is always stored
                        // here but shown only when supportsAutoEhookDetection is set.
                        autoHookLifterDetectionSettingEnabled = !parameterIsProtected;
                        deviceSettings[autoHookLifterDetectionGuid] = new Setting(autoHookLifterDetectionGuid, autoHookLifterDetectionSettingName,
                            autoHookLifterDetectionSettingHelp, autoHookLifterDetectionSettingEnabled, parameterIsProtected, false, true,
                            new BoolSettingValue(autoDetectEhookTypeActive));

                        int micLVLValue = device.GetIntegerParameter(GNP.EHOOK_MIC_LVL);
                        parameterIsProtected = IsParameterProtected(GNP.EHOOK_MIC_LVL);
                        micLevelSettingEnabled = !parameterIsProtected;
                        // The value read is the index, so 6 shows "7 (Medium)".
                        deviceSettings[micLevelGuid] = new Setting(micLevelGuid, micLevelSettingName, micLevelSettingHelp,
                            micLevelSettingEnabled, parameterIsProtected, false, true, new ListSettingValue(new List<string>(micLevelSettingValueNames), micLevelSettingValueNames[micLVLValue]));
                    }

                    // Rebuilds the groups only after every read has succeeded.
                    UpdateSettingsGroups();
                    Logger.Write("PRO920_930: UpdateSettingsFromDevice done.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("PRO920_930: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }

        }

        public override bool HasUnsavedChanges()
        {
            // True while any edited id is still waiting to be written.
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Acts only for the volume and base ringtone ids. On firmware 2.4.0 or later it writes the
        /// selected base ringtone type to the ring type parameter for the selected volume, without
        /// playing anything. Older firmware writes a pending volume and then sends PLAY_RINGTONE.
        /// Unlike ApplySettings, it takes no device lock.
        /// </summary>
        public override void Invoke(Guid id)
        {
            if (id == softphoneRingtoneVolumeGuid || id == baseRingtoneGuid)
            {
                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    ListSettingValue  softphoneVolume = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                    if (softphoneVolume != null)
                    {
                        int softphoneVolumeIndex = softphoneVolume.Values.IndexOf(softphoneVolume.Value);
                        ListSettingValue baseRingtoneType = deviceSettings[baseRingtoneGuid].Value as ListSettingValue;
                        if (baseRingtoneType != null)
                        {
                            int baseRingtoneTypeIndex = baseRingtoneType.Values.IndexOf(baseRingtoneType.Value);
                            // Example: volume "High" (index 3) with base ringtone ids [3, 6] and
                            // the second selected writes SOFT_SCO_HIGH_RING_TYPE 6; "Off" writes
                            // nothing.
                            switch (softphoneVolumeIndex)
                            {
                                case 0:
                                    break;
                                case 1:
                                    device.SetParameter(GNP.SOFT_SCO_LOW_RING_TYPE, baseRingtoneTypeSettingValues[baseRingtoneTypeIndex]);
                                    break;
                                case 2:
                                    device.SetParameter(GNP.SOFT_SCO_MEDIUM_RING_TYPE, baseRingtoneTypeSettingValues[baseRingtoneTypeIndex]);
                                    break;
                                case 3:
                                    device.SetParameter(GNP.SOFT_SCO_HIGH_RING_TYPE, baseRingtoneTypeSettingValues[baseRingtoneTypeIndex]);
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    if (unwrittenSettingIds.Contains(softphoneRingtoneVolumeGuid))
                    {
                        ListSettingValue setting = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                        if (setting != null)
                        {
                            // The name's index in the array equals its list position, so "Low"
                            // writes RINGTONE_LEVEL 1.
                            int selectedIndex = Array.IndexOf(softphoneRingtoneVolumeSettingValueNames, setting.Value);
                            device.SetParameter(GNP.RINGTONE_LEVEL, selectedIndex);
                        }
                        // The pending id is removed here, so a later ApplySettings does not write
                        // the volume again.
                        unwrittenSettingIds.Remove(softphoneRingtoneVolumeGuid);
                    }
                    device.SendCommand(GNP.PLAY_RINGTONE);
                }
            }
        }

        /// <summary>
        /// Needs internal state mode, which is checked by reading TARGET_INTERNAL_STATE_MODE. The
        /// USB variant first clears the target softphone and turns off communication link control
        /// when supported. It then starts the factory reset and polls until it completes,
        /// swallowing errors from that wait and always leaving internal mode afterwards. Any other
        /// failure is logged and rethrown.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("PRO920_930: Resetting settings to default values");

            try
            {
                // Configuration mode
                if (device.GetBooleanParameter(GNP.TARGET_INTERNAL_STATE_MODE))
                {
                    // Softphone and USB only variant
                    if (variantId == GNP_ID_SCORPIO_USB_ONLY)
                    {
                        device.SetParameter(GNP.TARGET_SOFTPHONE_GUID, "00000000-0000-0000-0000-000000000000");
                        if (device.IsParameterSupported(GNP.COMMUNICATION_LINK_CONTROL))
                        {
                            device.SetParameter(GNP.COMMUNICATION_LINK_CONTROL, false);
                        }
                    }

                    try
                    {
                        // Writes 0x01 to start the reset, then polls every 500 ms while
                        // FACTORY_DEFAULT reads 0.
                        device.SetParameter(GNP.FACTORY_DEFAULT, 0x01);

                        // Wait for the factory default to complete
                        do
                        {
                            Thread.Sleep(500);
                        } while (device.GetIntegerParameter(GNP.FACTORY_DEFAULT) == 0);
                    }
                    catch (Exception)
                    {
                        // mqx base: device is writing to flash, which blocks the parameter read request.
                    }
                    finally
                    {
                        // MQX base may write to flash which may exceed config mode timeout.
                        // Sending leave config mode to avoid "Entering configuration mode not allowed" error to the user.
                        device.SendCommand(GNP.LEAVE_INTERNAL_MODE);
                    }
                }
                else
                {
                    Logger.Write("PRO920_930: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // Thrown inside the outer try, so it is logged twice: once here and once with
                    // its message by the catch below.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex1)
            {
                // Only the message is logged before rethrowing with the original stack.
                Logger.Write("PRO920_930: ResetSettingsToDefaultValues exception: " + ex1.Message);
                throw;
            }
        }

        /// <summary>
        /// Ids not in deviceSettings are logged and ignored. Otherwise the id is queued once and
        /// the stored Setting is replaced by a copy with every attribute kept except the value. A
        /// volume change also recomputes whether the volume and base ringtone settings can be
        /// invoked. Nothing is written to the device here.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("PRO920_930: Change setting {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("PRO920_930: Setting '{0}' does not exist in the plugin", id));
                return;
            }
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting existingSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(existingSetting.Id, existingSetting.Name, existingSetting.HelpText,
                existingSetting.Enabled, existingSetting.IsProtected, existingSetting.CanInvoke, existingSetting.IncludeInConfigurationFile, newValue);

            if (id == softphoneRingtoneVolumeGuid)
            {
                ListSettingValue selectedSoftphoneRingtoneVolume = deviceSettings[softphoneRingtoneVolumeGuid].Value as ListSettingValue;
                if (selectedSoftphoneRingtoneVolume != null)
                {
                    // Any choice but "Off" allows invoking; a list value that is not a
                    // ListSettingValue leaves the previous flag in place.
                    softphoneRingtoneVolumeCanInvoke = !selectedSoftphoneRingtoneVolume.Value.Equals("Off");
                }
                // existingSetting still refers to the volume Setting from before the change, so
                // this copy keeps its attributes with the new value and new invoke flag.
                deviceSettings[softphoneRingtoneVolumeGuid] = new Setting(existingSetting.Id, existingSetting.Name, existingSetting.HelpText,
                        existingSetting.Enabled, existingSetting.IsProtected, softphoneRingtoneVolumeCanInvoke, existingSetting.IncludeInConfigurationFile, newValue);

                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    // On firmware 2.4.0 or later the base ringtone follows the volume's invoke
                    // flag and keeps its own value.
                    baseRingtoneTypeCanInvoke = softphoneRingtoneVolumeCanInvoke;
                    existingSetting = deviceSettings[baseRingtoneGuid];
                    deviceSettings[baseRingtoneGuid] = new Setting(existingSetting.Id, existingSetting.Name, existingSetting.HelpText,
                    existingSetting.Enabled, existingSetting.IsProtected, baseRingtoneTypeCanInvoke, existingSetting.IncludeInConfigurationFile, existingSetting.Value);
                }
            }

            // Rebuilds the groups so they contain the new Setting objects.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Rebuilds the headset, base, softphone, desk phone and product information groups from
        /// the Setting objects currently in deviceSettings. It must run after any entry is
        /// replaced, because groups are built from the objects present at the call. Every key read
        /// must exist for the current variant and firmware, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        void UpdateSettingsGroups()
        {

            // Only this group starts expanded. Its fourth entry is the ringtone type list on the
            // 4-wire variant with firmware 2.4.0 or later, and the on/off toggle otherwise.
            headsetGroup = new SettingsGroup(
                headsetGroupGuid,
                headsetGroupName,
                null,
                true, // initially expanded
                new List<Setting>
                    {
                        deviceSettings[toneSettingGuid],
                        deviceSettings[intelliToneGuid],
                        deviceSettings[enableMuteReminderGuid],
                        ((device.FirmwareVersion >= new Version("2.4.0")) && (variantId == GNP_ID_SCORPIO_4WIRE_ONLY))
                        ? deviceSettings[headsetRingtoneTypeGuid]
                        : deviceSettings[enableRingtoneInHeadsetGuid]
                    });

            var baseGroupSettings = new List<Setting>
                    {
                        deviceSettings[wirelessRangeGuid],
                        deviceSettings[headsetConferencingGuid]
                    };
            // On the USB variant with firmware 2.4.0 or later the base group also gets the volume,
            // base ringtone and second-call settings; auto sleep mode is always added last.
            if (device.FirmwareVersion >= new Version("2.4.0") && variantId == GNP_ID_SCORPIO_USB_ONLY)
            {
                baseGroupSettings.AddRange(new List<Setting>()
                {
                    deviceSettings[softphoneRingtoneVolumeGuid],
                    deviceSettings[baseRingtoneGuid],
                    deviceSettings[announceSecondIncomingCallGuid]
                });
            }
            // last
            baseGroupSettings.Add(deviceSettings[enableAutoSleepModeGuid]);

            baseGroup = new SettingsGroup(
                baseGroupGuid,
                baseGroupName,
                null,
                false,
                baseGroupSettings);


            // The softphone group is rebuilt only for the USB variant; on the other variant the
            // field keeps its earlier value.
            if (variantId == GNP_ID_SCORPIO_USB_ONLY)
            {
                // Settings that will be settable for USB Vaiant only
                var softphoneGroupSettings = new List<Setting>
                    {
                        deviceSettings[preferredSoftphoneGuid],
                        deviceSettings[softphoneOpenPhoneOnUndockGuid],
                        deviceSettings[softphoneEnableWidebandAudioGuid],
                        deviceSettings[softphoneRingtoneVolumeGuid],
                        deviceSettings[pcAudioControlGuid],
                        deviceSettings[enableCommunicationLinkControlGuid]
                    };

                // On firmware 2.4.0 or later the volume is removed here because the base group
                // already lists it; Remove finds the same object added just above.
                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    // display replaced by a button
                    softphoneGroupSettings.Remove(deviceSettings[softphoneRingtoneVolumeGuid]);
                }

                softphoneGroup = new SettingsGroup(
                    softphoneGroupGuid,
                    softphoneGroupName,
                    null,
                    false,
                    softphoneGroupSettings);
            }

            // Desk phone order: wideband (firmware 2.4.0 or later), automatic detection when
            // supported, hook lifter type, microphone level, then open line on undock.
            if (variantId == GNP_ID_SCORPIO_4WIRE_ONLY)
            {
                // Settings that will be set for non Softphone variant
                var deskphoneGroupSettings = new List<Setting>
                {
                };
                if (device.FirmwareVersion >= new Version("2.4.0"))
                {
                    deskphoneGroupSettings.Add(deviceSettings[deskphoneEnableWidebandAudioGuid]);
                }
                if (supportsAutoEhookDetection)
                {
                    deskphoneGroupSettings.Add(deviceSettings[autoHookLifterDetectionGuid]);
                    deskphoneGroupSettings.Add(deviceSettings[hookLifterGuid]);
                }
                else
                {
                    deskphoneGroupSettings.Add(deviceSettings[hookLifterGuid]);
                }
                deskphoneGroupSettings.Add(deviceSettings[micLevelGuid]);

                // Add this just for the sake of order
                deskphoneGroupSettings.Add(deviceSettings[deskphoneOpenPhoneOnUndockGuid]);

                deskphoneGroup = new SettingsGroup(
                    deskphoneGroupGuid,
                    deskphoneGroupName,
                    null,
                    false,
                    deskphoneGroupSettings);
            }


            var productInfoGroupSettings = new List<Setting>()
            {};
            // The audio device name, which shows the serial number, appears only for the USB
            // variant.
            if (variantId == GNP_ID_SCORPIO_USB_ONLY)
            {
                productInfoGroupSettings.Add(deviceSettings[audioNameGuid]);
            }
            productInfoGroupSettings.Add(deviceSettings[fwVersionGuid]);
            productInfoGroupSettings.Add(deviceSettings[lyncCompliantGuid]);
            productInfoGroupSettings.Add(deviceSettings[skuNoGuid]);
            productInfoGroupSettings.Add(deviceSettings[dectRegionGuid]);

            productInfoGroup = new SettingsGroup(
                productInfoGroupGuid,
                productInfoGroupName,
                null,
                false,
                productInfoGroupSettings);
        }

        /// <summary>
        /// Maps the standard entry to 0xFF, the none entry to 0x08, a listed softphone to its
        /// GnpPreferredSoftphoneId and an unlisted Guid to 0xFF. Any result not in
        /// supportedSoftphoneIds becomes 0x07. Example: supported [7, 8] and the none entry give
        /// 0x08; the standard entry gives 0xFF, which becomes 0x07.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            SoftphoneInfo spInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();
            int prefSoftphoneValue = 0xFF;
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                prefSoftphoneValue = 0xFF;
            }
            else if (spGuid.Equals(noneSoftphoneGuid))
            {
                prefSoftphoneValue = 0x08;
            }
            else if (spInfo != null)
            {
                prefSoftphoneValue = spInfo.GnpPreferredSoftphoneId;
            }

            if (!supportedSoftphoneIds.Contains(prefSoftphoneValue))
            {
                // Use standard softphone as default
                prefSoftphoneValue = 0x07;
            }
            return prefSoftphoneValue;
        }

        private void CheckForPassword()
        {
            // Reset first so a failed read leaves the device treated as having no password.
            isPasswordProtected = false;
            try
            {
                // Lower 128 bits are which settings are protected by password, upper 128
                // bits are 0 if no password is set.
                // We want to check if password is set. There is no chance to unlock
                // a base using the settings panel, so if it is possible, we will not use it
                foreach (byte currUint8 in device.GetByteArrayParameter(GNP.PASSWORD))
                {
                    // Any non-zero byte means a password is set; a null array or a failed read
                    // throws, which the catch ignores, leaving the flag false.
                    if (currUint8 != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private bool IsParameterProtected(int parameterId)
        {
            // A parameter is protected when it is listed in ProtectedParameterIds, or when a
            // password is set and it is one of passwordProtectedIds.
            return ProtectedParameterIds.Contains(parameterId) ||
                (isPasswordProtected && passwordProtectedIds.Contains(parameterId));
        }
    }
}
