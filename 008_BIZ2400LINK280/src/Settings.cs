/*
 * Builds the plugin's settings for the headset and keeps them in step with the device. Each
 * setting is an immutable Setting object stored in deviceSettings under its Guid, and
 * UpdateSettingsGroups packs them into the SettingsGroups the host reads. The constructor reads
 * the soft-button codes and names and creates a default Setting for every key.
 * UpdateSettingsFromDevice then refreshes values and protection under
 * pluginDevice.deviceAccessLock. SetSetting only records edits in unwrittenSettingIds, and
 * ApplySettings later writes them to the device. Invoke sends the pairing commands, and the
 * AvailableSoftphones setter rebuilds the softphone choices and picks a stored or default target.
 */
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;

namespace BIZ2400_LINK280
{
    /// <summary>
    /// Every setting is identified by a fixed Guid below; when a value changes, the whole Setting
    /// in deviceSettings is replaced rather than edited, and the groups are rebuilt from the
    /// dictionary.
    /// </summary>
    class Settings : SettingsBase
    {
        #region Settings String Constants

        #region Product Info Group

        /// <summary>
        /// Group and setting names below are the texts shown to the user; the matching Guids
        /// further down are what the host passes back to SetSetting and Invoke.
        /// </summary>
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// The setting built from these strings displays whatever the constructor read into
        /// serialNumber from string parameter 4, or an empty string if that read failed.
        /// </summary>
        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";

        /// <summary>
        /// The value of this setting is "Yes" only when device.ProductId equals BIZ2400_MONO_MS_PID
        /// or BIZ2400_DUO_MS_PID, and "No" for any other product id.
        /// </summary>
        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        #endregion

        #region Headset Group

        private const string headSetGroupName = "Headset";

        /// <summary>
        /// The device stores this setting as integer parameter 5004, which is used directly as a
        /// position in intelliToneSettingsValueNames when read and written back as a position when
        /// applied.
        /// </summary>
        private const string intelliToneSettingName = "Audio protection (IntelliTone)";
        private const string intelliToneSettingHelp = "Select an audio protection level for the device.";

        #endregion

        #region Softphone Group

        private const string softphoneGroupName = "Softphone (PC)";

        /// <summary>
        /// This name belongs to the entry that is always placed first in availableSoftphoneInfos,
        /// so it is the fallback shown whenever the stored softphone Guid matches no entry.
        /// </summary>
        private const string standardSoftphoneName = "Standard softphone";

        private const string preferredSoftphoneSettingName = "Preferred softphone";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

        #endregion

        #region Bluetooth Group

        private const string bluetoothGroupName = "Bluetooth";

        /// <summary>
        /// Until UpdateMobileName runs, this setting shows "None"; it is only refreshed when a left
        /// or right soft button is found set to the mobile function.
        /// </summary>
        private const string connectedMobileSettingName = "Connected mobile phone";
        private const string connectedMobileSettingHelp = "The name of the mobile phone connected to the headset.";

        /// <summary>
        /// Both pairing settings are commands: Invoke sends device command 2405 for clearing the
        /// list and 2406 for entering pairing mode.
        /// </summary>
        private const string clearPairingListSettingName = "Clear list of paired devices";
        private const string clearPairingListSettingHelp = "Clears the list of all devices that have been paired with the headset.";

        private const string enterPairingModeSettingName = "Enter pairing mode";
        private const string enterPairingModeSettingHelp = "Puts the headset in pairing mode. When in pairing mode, the headset is ready to connect to a mobile device. Ensure Bluetooth is enabled on your mobile device, and select the headset from the list of available devices to connect to.";

        #endregion

        #region Button Configuration Group

        /// <summary>
        /// These codes are what the soft-button parameters hold. Each is also an offset from
        /// softbuttonsStartIndex for reading its display name: SB_MOBILE 4 gives 0x09C4 + 4 = 2500
        /// + 4 = 2504.
        /// </summary>
        private const int SB_NO_FUNCTION = 0;
        private const int SB_HOOK = 1;
        private const int SB_MIC_MUTE = 2;
        private const int SB_MOBILE = 4;
        private const int SB_VOICE_MAIL = 7;
        private const int SB_SPEAKER_MUTE = 8;
        /// <summary>
        /// Equals 2500 in decimal. The name of code c is read from string parameter 2500 + c, so
        /// code 0 (SB_NO_FUNCTION) takes its name from 2500 itself.
        /// </summary>
        private const int softbuttonsStartIndex = 0x09C4;

        private const string buttonConfigurationGroupName = "Button Configuration";
        /// <summary>
        /// Starts with a space because UpdateSettingsGroups appends it to pluginDevice.ProductName
        /// to form the group's help text.
        /// </summary>
        private const string buttonConfigurationGroupHelp = " allows you to configure the buttons. Select the actions that should occur when a button is activated.";

        private const string leftSoftButtonSettingName = "Left soft button function";
        private const string leftSoftButtonSettingHelp = "Select a specific function for when the left soft button is pressed.";

        private const string rightSoftButtonSettingName = "Right soft button function";
        private const string rightSoftButtonSettingHelp = "Select a specific function for when the right soft button is pressed.";

        private const string topSoftButtonSettingName = "Top soft button function";
        private const string topSoftButtonSettingHelp = "Select a specific function for when the top soft button is pressed.";

        private const string bottomSoftButtonSettingName = "Bottom soft button function";
        private const string bottomSoftButtonSettingHelp = "Select a specific function for when the bottom soft button is pressed.";

        #endregion

        #endregion

        #region Settings Group GUIDs

        /// <summary>
        /// These Guids are the dictionary keys and the group identities the host sees; each must be
        /// distinct, or one setting would overwrite another in deviceSettings.
        /// </summary>
        readonly Guid productInfoGroupGuid = new Guid("8F1588B3-EEDF-4B93-9E7F-F1645C675847");

        readonly Guid audioNameGuid = new Guid("990455DB-2C04-427E-B2D3-9EEB29FA0648");

        readonly Guid fwVersionGuid = new Guid("E1BEE6C4-D23E-457C-A6AA-09B5214674E1");

        readonly Guid lyncCompliantGuid = new Guid("451AEA52-92E5-42B9-8F91-174819647A27");

        readonly Guid headSetGroupGuid = new Guid("62E486F2-E0E2-43C7-A8DA-7C5162F1A2FE");

        Guid intelliToneGuid = new Guid("A77AEED2-4519-4863-B15B-F789034C0CFA");
        /// <summary>
        /// The order of these names matters: a name's position is the value of parameter 5004, so
        /// position 2 is written and read as 2. Position 0 is the default until the device is read.
        /// </summary>
        string[] intelliToneSettingsValueNames = new[]
                                                     {
                                                         "Basic protection against sound spikes",
                                                         "Level 1: Less than 4 hours talk time a day",
                                                         "Level 2: 4 to 8 hours talk time a day",
                                                         "Level 3: More than 8 hours talk time a day"
                                                     };

        readonly Guid softphoneGroupGuid = new Guid("079F01CF-3035-4722-8583-0B2C2A3D9680");

        /// <summary>
        /// Used in three places: as the first entry of availableSoftphoneInfos, as the fallback
        /// when a selected name matches no entry, and as the one Guid that
        /// ConvertSoftphoneGuidToProprietaryTelephonyControl always maps to false.
        /// </summary>
        Guid standardSoftphoneGuid = new Guid("FE91062A-C703-4767-998F-C0818701A12A");

        readonly Guid preferredSoftphoneGuid = new Guid("8E01D815-E73B-4B1E-9D51-2C839DD50B89");

        readonly Guid bluetoothGroupGuid = new Guid("CC267101-6A8A-47CB-ABAC-FBBF35D6DD65");

        readonly Guid connectedMobileGuid = new Guid("491FE189-2BBA-48A4-A7EB-CB49D29F2154");

        readonly Guid clearPairingListGuid = new Guid("626B62CC-E3C9-4155-A737-A8B85BA18BC0");

        readonly Guid enterPairingModeGuid = new Guid("6D96D421-D183-4D55-9C09-C6FAA4877FE3");

        readonly Guid buttonConfigurationGroupGuid = new Guid("2777376D-88C4-4244-9A28-D94D12B41E17");

        readonly Guid leftSoftButtonGuid = new Guid("B63508A5-4F3F-4C22-9E67-994B39269FA0");
        /// <summary>
        /// Holds the candidate codes for the left button. Position i pairs with
        /// leftSoftButtonSettingValueNames[i]. The constructor may shrink the array to the codes
        /// the device reports, but position 0 always stays SB_NO_FUNCTION.
        /// </summary>
        readonly byte[] leftSoftButtonSettingValues = new byte[] { SB_NO_FUNCTION, SB_MOBILE, SB_VOICE_MAIL, SB_SPEAKER_MUTE };
        /// <summary>
        /// Assigned only in the constructor, either from the names read from the device or from the
        /// numeric fallback, and always the same length as leftSoftButtonSettingValues.
        /// </summary>
        readonly string[] leftSoftButtonSettingValueNames;
        /// <summary>
        /// Starts false, so the button settings appear disabled until UpdateSettingsFromDevice sets
        /// each flag to the inverse of its protection state.
        /// </summary>
        bool leftSoftButtonSettingEnable = false;

        readonly Guid rightSoftButtonGuid = new Guid("CA2F43D5-B900-4559-9693-68B5C4702990");
        readonly byte[] rightSoftButtonSettingValues = new byte[] { SB_NO_FUNCTION, SB_MOBILE, SB_VOICE_MAIL, SB_SPEAKER_MUTE };
        readonly string[] rightSoftButtonSettingValueNames;
        bool rightSoftbuttonSettingEnable = false;

        readonly Guid topSoftButtonGuid = new Guid("47800F53-4C0B-4FAA-B382-1BB96AAC9D83");
        /// <summary>
        /// The top and bottom buttons are only read, shown and written when device.FirmwareVersion
        /// is at least 1.40.0; their arrays exist regardless, so the constructor can build their
        /// settings.
        /// </summary>
        readonly byte[] topSoftButtonSettingValues = new byte[] { SB_NO_FUNCTION, SB_MIC_MUTE };
        readonly string[] topSoftButtonSettingValueNames;
        bool topSoftButtonSettingEnable = false;

        readonly Guid bottomSoftButtonGuid = new Guid("55495937-6B65-4F9E-9AA0-2195593C3A12");
        readonly byte[] bottomSoftButtonSettingValues = new byte[] { SB_NO_FUNCTION, SB_HOOK };
        readonly string[] bottomSoftButtonSettingValueNames;
        bool bottomSoftButtonSettingEnable = false;
        #endregion

        /// <summary>
        /// All parameter reads and writes go through device, while pluginDevice.device is only
        /// checked for null and pluginDevice.deviceAccessLock serializes the refresh, invoke and
        /// apply paths.
        /// </summary>
        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// UpdateSettingsGroups indexes this dictionary by every Guid, so each key must be present
        /// before it runs; the constructor adds all of them before the first call.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Ids changed through SetSetting and not yet written, each held at most once.
        /// UpdateSettingsFromDevice clears the list, and ApplySettings removes ids as it writes
        /// them.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Set by CheckForPassword; while true, IsParameterProtected reports every parameter as
        /// protected, so every setting refreshed in UpdateSettingsFromDevice is disabled.
        /// </summary>
        private bool isPasswordProtected;

        private SettingsGroup productInfoGroup;
        private SettingsGroup headSetGroup;
        private bool intelliToneSettingEnabled;
        private SettingsGroup softphoneGroup;
        /// <summary>
        /// Entry 0 is always the standard softphone, added first by both the constructor and the
        /// AvailableSoftphones setter; several lookups fall back to
        /// availableSoftphoneInfos[0].Name.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;
        private bool preferredSoftphoneSettingEnabled;
        /// <summary>
        /// Decides whether SettingsGroups includes bluetoothGroup. UpdateSettingsFromDevice sets it
        /// in either direction, and ApplySettings can only turn it on.
        /// </summary>
        private bool bluetoothEnabled;
        private SettingsGroup bluetoothGroup;
        private SettingsGroup buttonConfigurationGroup;

        /// <summary>
        /// Reads the serial string and the soft-button codes and names, creates a Setting for every
        /// key with defaults, and builds the groups. A failing device read is logged, and
        /// construction continues with whatever was read so far.
        /// </summary>
        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            // Starts empty and must stay non-null, because IsParameterProtected calls Contains on
            // it for every refreshed parameter.
            ProtectedParameterIds = new List<int>();
            // Loading the possible values does not fit with the setting lading from the plugin. The availableSoftphoneInfos are
            // default values that are only valid for the BIZ 2400 MS types. Other devices will be set to this default. This
            // is improved when Assisting the PC application with the avaliable softphones.
            availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };
            
            // Stays empty if the read below throws, in which case the audio-name setting shows
            // empty text.
            string serialNumber = string.Empty;

            try
            {
                // *** INITIALIZE STATIC SETTINGS VALUES ***

                serialNumber = device.GetStringParameter(4);
                // Holds the codes the device reports for its soft buttons. If it is null or empty,
                // the branch below is skipped, the value arrays keep every candidate code, and the
                // names come from the numeric fallback.
                byte[] softphoneConfigs = (byte[])device.GetByteArrayParameter(3703);

                //Create dynamic lists to store the soft button function names
                List<string> rightValues = new List<string>();
                List<string> leftValues = new List<string>();
                List<string> topValues = new List<string>();
                List<string> bottomValues = new List<string>();

                // The four name arrays are filled from the device in this branch. The button
                // settings below index element 0 of them.
                if (softphoneConfigs != null && softphoneConfigs.Length > 0)
                {
                    int numItems = softphoneConfigs.Length;

                    // Element 0 of each name list is the name read for code 0 at
                    // softbuttonsStartIndex itself, matching SB_NO_FUNCTION at position 0 of every
                    // value array.
                    rightValues.Add(device.GetStringParameter(softbuttonsStartIndex));
                    leftValues.Add(device.GetStringParameter(softbuttonsStartIndex));
                    topValues.Add(device.GetStringParameter(softbuttonsStartIndex));
                    bottomValues.Add(device.GetStringParameter(softbuttonsStartIndex));

                    // Each button keeps the codes the device reports, in the order of its value
                    // array with SB_NO_FUNCTION first. For example, codes {4, 7, 8, 2, 1} give
                    // left and right [none, 4, 7, 8], top [none, 2] and bottom [none, 1].
                    rightSoftButtonSettingValues = KeepReportedSoftButtonValues(rightSoftButtonSettingValues, softphoneConfigs);
                    leftSoftButtonSettingValues = KeepReportedSoftButtonValues(leftSoftButtonSettingValues, softphoneConfigs);
                    topSoftButtonSettingValues = KeepReportedSoftButtonValues(topSoftButtonSettingValues, softphoneConfigs);
                    bottomSoftButtonSettingValues = KeepReportedSoftButtonValues(bottomSoftButtonSettingValues, softphoneConfigs);
                    // Runs after the filtering above, so names are read only for kept codes, and
                    // each list ends up the same length as its value array. For left [0, 4, 7, 8]
                    // it appends the names from 2504, 2507 and 2508.
                    AddSoftButtonNames(rightValues, rightSoftButtonSettingValues);
                    AddSoftButtonNames(leftValues, leftSoftButtonSettingValues);
                    AddSoftButtonNames(topValues, topSoftButtonSettingValues);
                    AddSoftButtonNames(bottomValues, bottomSoftButtonSettingValues);

                    //Create the name string arrays
                    rightSoftButtonSettingValueNames = rightValues.ToArray();
                    leftSoftButtonSettingValueNames = leftValues.ToArray();
                    topSoftButtonSettingValueNames = topValues.ToArray();
                    bottomSoftButtonSettingValueNames = bottomValues.ToArray();
                }
            }
            catch (Exception ex)
            {
                // If a read throws partway through, the value arrays already filtered stay
                // filtered, and any name array not yet assigned is left null for the fallback
                // below, which builds it from those same arrays.
                Logger.Write("BIZ2400_LINK280: SettingsInitialVersion constructor exception: " + ex);
            }

            // Without names from the device, each code's number is shown as its name.
            rightSoftButtonSettingValueNames = rightSoftButtonSettingValueNames ?? SoftButtonCodeNames(rightSoftButtonSettingValues);
            leftSoftButtonSettingValueNames = leftSoftButtonSettingValueNames ?? SoftButtonCodeNames(leftSoftButtonSettingValues);
            topSoftButtonSettingValueNames = topSoftButtonSettingValueNames ?? SoftButtonCodeNames(topSoftButtonSettingValues);
            bottomSoftButtonSettingValueNames = bottomSoftButtonSettingValueNames ?? SoftButtonCodeNames(bottomSoftButtonSettingValues);

            // Setting arguments are, in order: id, name, help, enabled, protected, invokable,
            // included in the configuration file, and value, as SetSetting shows by copying them
            // back. Product information settings are enabled, unprotected, read-only text and left
            // out of the configuration file.
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid,
                                                        audioNameName,
                                                        audioNameHelp,
                                                        true,
                                                        false,
                                                        false,
                                                        false,
                                                        new StaticTextSettingValue(serialNumber));

            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid,
                                                        fwVersionName,
                                                        fwVersionHelp,
                                                        true,
                                                        false,
                                                        false,
                                                        false,
                                                        new StaticTextSettingValue(String.Format("{0}", device.FirmwareVersion.ToString(3))));

            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid,
                                                        lyncCompliantName,
                                                        lyncCompliantHelp,
                                                        true,
                                                        false,
                                                        false,
                                                        false,
                                                        new StaticTextSettingValue(device.ProductId == BIZ2400_MONO_MS_PID || device.ProductId == BIZ2400_DUO_MS_PID ? "Yes" : "No"));

            // A placeholder until UpdateMobileName replaces this setting with the name read from
            // the device.
            deviceSettings[connectedMobileGuid] = new Setting(connectedMobileGuid,
                                                              connectedMobileSettingName,
                                                              connectedMobileSettingHelp,
                                                              true,
                                                              false,
                                                              false,
                                                              false,
                                                              new StaticTextSettingValue("None"));

            // The invokable flag makes the host call Invoke with this Guid; the ButtonSettingValue
            // only supplies the button text.
            deviceSettings[clearPairingListGuid] = new Setting(clearPairingListGuid,
                                                               clearPairingListSettingName,
                                                               clearPairingListSettingHelp,
                                                               true,
                                                               false,
                                                               true,// Commands require the dynamic string and can not be included in the config file loading
                                                               true,
                                                               new ButtonSettingValue("Clear"));

            deviceSettings[enterPairingModeGuid] = new Setting(enterPairingModeGuid,
                                                               enterPairingModeSettingName,
                                                               enterPairingModeSettingHelp,
                                                               true,
                                                               false,
                                                               true,// Commands require the dynamic string and can not be included in the config file loading
                                                               true,
                                                               new ButtonSettingValue("Enter"));

            // Created with intelliToneSettingEnabled still false and the first name selected;
            // UpdateSettingsFromDevice replaces it with the device's value and protection.
            deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid,
                                                          intelliToneSettingName,
                                                          intelliToneSettingHelp,
                                                          intelliToneSettingEnabled,
                                                          false,
                                                          false,
                                                          true,
                                                          new ListSettingValue(new List<string>(intelliToneSettingsValueNames), intelliToneSettingsValueNames[0]));

            // At this point availableSoftphoneInfos holds only the standard entry, so softphones
            // is a single name and softphones[0] is that name.
            var softphones = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                                                                 preferredSoftphoneSettingName,
                                                                 preferredSoftphoneSettingHelp,
                                                                 preferredSoftphoneSettingEnabled,
                                                                 false,
                                                                 false,
                                                                 true,
                                                                 new ListSettingValue(new List<string>(softphones), softphones[0]));

            // Top and bottom settings are created even for firmware below 1.40.0, so the
            // dictionary lookups in UpdateSettingsGroups never miss; that method only places them
            // in a group on newer firmware.
            deviceSettings[topSoftButtonGuid] = new Setting(topSoftButtonGuid,
                                                            topSoftButtonSettingName,
                                                            topSoftButtonSettingHelp,
                                                            topSoftButtonSettingEnable,
                                                            false,
                                                            false,
                                                            true,
                                                            new ListSettingValue(new List<string>(topSoftButtonSettingValueNames), topSoftButtonSettingValueNames[0]));

            deviceSettings[bottomSoftButtonGuid] = new Setting(bottomSoftButtonGuid,
                                                               bottomSoftButtonSettingName,
                                                               bottomSoftButtonSettingHelp,
                                                               bottomSoftButtonSettingEnable,
                                                               false,
                                                               false,
                                                               true,
                                                               new ListSettingValue(new List<string>(bottomSoftButtonSettingValueNames), bottomSoftButtonSettingValueNames[0]));

            deviceSettings[rightSoftButtonGuid] = new Setting(rightSoftButtonGuid,
                                                              rightSoftButtonSettingName,
                                                              rightSoftButtonSettingHelp,
                                                              rightSoftbuttonSettingEnable,
                                                              false,
                                                              false,
                                                              true,
                                                              new ListSettingValue(new List<string>(rightSoftButtonSettingValueNames), rightSoftButtonSettingValueNames[0]));

            deviceSettings[leftSoftButtonGuid] = new Setting(leftSoftButtonGuid,
                                                             leftSoftButtonSettingName,
                                                             leftSoftButtonSettingHelp,
                                                             leftSoftButtonSettingEnable,
                                                             false,
                                                             false,
                                                             true,
                                                             new ListSettingValue(new List<string>(leftSoftButtonSettingValueNames), leftSoftButtonSettingValueNames[0]));

            // Must come last, because it reads every key added above.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Filters the candidate codes while keeping their order, and always keeps SB_NO_FUNCTION
        /// so position 0 still means no function. For example, {0, 2} with reported {4, 7} gives
        /// {0}.
        /// </summary>
        private static byte[] KeepReportedSoftButtonValues(byte[] values, byte[] reported)
        {
            return values.Where(v => v == SB_NO_FUNCTION || reported.Contains(v)).ToArray();
        }

        /// <summary>
        /// Starts at position 1 because the caller has already added the name for position 0. Each
        /// name is read from softbuttonsStartIndex plus the code, so code 7 reads parameter 2507.
        /// </summary>
        private void AddSoftButtonNames(List<string> names, byte[] values)
        {
            for (int i = 1; i < values.Length; i++)
            {
                names.Add(device.GetStringParameter(softbuttonsStartIndex + values[i]));
            }
        }

        /// <summary>
        /// Turns each code into its decimal text, e.g. {0, 1} becomes ["0", "1"].
        /// </summary>
        private static string[] SoftButtonCodeNames(byte[] values)
        {
            return values.Select(v => v.ToString()).ToArray();
        }

        /// <summary>
        /// Stores a new value without touching the device. The id is marked as unwritten once, the
        /// Setting is replaced with the same metadata and the new value, and the groups are
        /// rebuilt. An unknown id is logged and ignored.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("BIZ2400_LINK280: Change setting {0}", id));

            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("BIZ2400_LINK280: Setting '{0}' does not exist in the plugin", id));
                return;
            }
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            var setting = deviceSettings[id];
            // Copies Enabled, IsProtected, CanInvoke and IncludeInConfigurationFile from the
            // current Setting, so only the value changes; protection set by the last refresh is
            // kept.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Parameter ids the host marks as protected; IsParameterProtected checks the refreshed
        /// parameters 5004, 3701, 3702, 3704 and 3705 against this list.
        /// </summary>
        public override List<int> ProtectedParameterIds { get; set; }

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new read-only collection on each call from the groups last built by
        /// UpdateSettingsGroups; the only difference between the two orders is bluetoothGroup,
        /// placed before productInfoGroup when bluetoothEnabled is true.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                if (bluetoothEnabled)
                {
                    return new ReadOnlyCollection<SettingsGroup>(
                        new List<SettingsGroup>
                            {
                                headSetGroup,
                                softphoneGroup,
                                buttonConfigurationGroup,
                                bluetoothGroup, 
                                productInfoGroup
                            });
                }
                
                return new ReadOnlyCollection<SettingsGroup>(
                    new List<SettingsGroup>
                        {
                            headSetGroup,
                            softphoneGroup,
                            buttonConfigurationGroup,
                            productInfoGroup
                        });
                
            }
        }

        /// <summary>
        /// Drops pending edits, then reads values and protection for IntelliTone, the preferred
        /// softphone and the soft buttons, and decides whether the Bluetooth group is shown. Errors
        /// are logged and rethrown before UpdateSettingsGroups, so the groups keep their earlier
        /// Settings even if some dictionary entries were already replaced.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("BIZ2400_LINK280: UpdateSettingsFromDevice");
            // Runs before the lock and the null check, so pending edits are discarded even when
            // the device has gone away.
            unwrittenSettingIds.Clear();
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }
                
                try
                {
                    // Must run before any IsParameterProtected call below, since they all read the
                    // isPasswordProtected flag it sets.
                    CheckForPassword();

                    // The value is used as a position among four names, so 0 to 3 select a name;
                    // any other value throws, which the catch below logs and rethrows.
                    int currentIndexIntelliTone = device.GetIntegerParameter(5004);
                    bool isProtected = IsParameterProtected(5004);
                    intelliToneSettingEnabled = !isProtected;
                    deviceSettings[intelliToneGuid] = new Setting(intelliToneGuid,
                                                                  intelliToneSettingName,
                                                                  intelliToneSettingHelp,
                                                                  intelliToneSettingEnabled,
                                                                  isProtected,
                                                                  false,
                                                                  true,
                                                                  new ListSettingValue(new List<string>(intelliToneSettingsValueNames),
                                                                                       intelliToneSettingsValueNames[currentIndexIntelliTone]));

                    // When parameter 10005 is not supported, the preferred softphone setting keeps
                    // its earlier state, including preferredSoftphoneSettingEnabled.
                    if (device.IsParameterSupported(10005))
                    {
                        // A malformed stored value is logged and leaves spGuid as Guid.Empty,
                        // which falls back to entry 0 below.
                        string currentSoftphone = device.GetStringParameter(10005);
                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(currentSoftphone);
                        }
                        catch (Exception e)
                        {
                            Logger.Write("BIZ2400_LINK280: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                        }
                        preferredSoftphoneSettingEnabled = true;
                        var softphones = availableSoftphoneInfos.Select(softphoneName => softphoneName.Name).ToList();
                        // An unknown Guid, including Guid.Empty after a parse failure, selects
                        // entry 0 by name, yet SoftphoneInFocus below still receives the parsed
                        // Guid.
                        var currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                        var currentSoftphoneName = currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                                                                             preferredSoftphoneSettingName,
                                                                             preferredSoftphoneSettingHelp,
                                                                             preferredSoftphoneSettingEnabled,
                                                                             false,
                                                                             false,
                                                                             true,
                                                                             new ListSettingValue(softphones, currentSoftphoneName));

                        // Raises the property-change notice only when the focus actually changes,
                        // so repeated refreshes stay quiet.
                        if (pluginDevice.SoftphoneInFocus != spGuid)
                        {
                            pluginDevice.SoftphoneInFocus = spGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        }
                    }
                    
                    // The Version comparison includes all components, so 1.39.9 skips this block
                    // while 1.40.0 and later read parameters 3704 and 3705.
                    if (device.FirmwareVersion >= new Version("1.40.0"))
                    {
                        // Top soft button
                        int currentIndexTopSelection = device.GetIntegerParameter(3704);
                        isProtected = IsParameterProtected(3704);
                        topSoftButtonSettingEnable = !isProtected;
                        // Maps the stored code to its position in the filtered array, e.g. code 2
                        // in top [0, 2] gives 1. Convert.ToByte throws for values outside 0 to
                        // 255, and a code not in the array gives -1, which then throws when used
                        // as a name position.
                        var topSelectionIndex = Array.IndexOf(topSoftButtonSettingValues, Convert.ToByte(currentIndexTopSelection));
                        deviceSettings[topSoftButtonGuid] = deviceSettings[topSoftButtonGuid] = new Setting(topSoftButtonGuid,
                                                                 topSoftButtonSettingName,
                                                                 topSoftButtonSettingHelp,
                                                                 topSoftButtonSettingEnable,
                                                                 isProtected,
                                                                 false,
                                                                 true,
                                                                 new ListSettingValue(new List<string>(topSoftButtonSettingValueNames),
                                                                                      topSoftButtonSettingValueNames[topSelectionIndex]));
                        // Bottom soft button
                        int currentIndexBottomSelection = device.GetIntegerParameter(3705);
                        isProtected = IsParameterProtected(3705);
                        bottomSoftButtonSettingEnable = !isProtected;
                        var bottomSelectionIndex = Array.IndexOf(bottomSoftButtonSettingValues, Convert.ToByte(currentIndexBottomSelection));
                        deviceSettings[bottomSoftButtonGuid] = new Setting(bottomSoftButtonGuid,
                                                                           bottomSoftButtonSettingName,
                                                                           bottomSoftButtonSettingHelp,
                                                                           bottomSoftButtonSettingEnable,
                                                                           isProtected,
                                                                           false,
                                                                           true,
                                                                           new ListSettingValue(new List<string>(bottomSoftButtonSettingValueNames),
                                                                                                bottomSoftButtonSettingValueNames[bottomSelectionIndex]));
                    }
                    // Right soft button
                    int currentIndexRightSelection = device.GetIntegerParameter(3702);
                    isProtected = IsParameterProtected(3702);
                    rightSoftbuttonSettingEnable = !isProtected;
                    var rightSelectionIndex = Array.IndexOf(rightSoftButtonSettingValues, Convert.ToByte(currentIndexRightSelection));
                    deviceSettings[rightSoftButtonGuid] = new Setting(rightSoftButtonGuid,
                                                                      rightSoftButtonSettingName,
                                                                      rightSoftButtonSettingHelp,
                                                                      rightSoftbuttonSettingEnable,
                                                                      isProtected,
                                                                      false,
                                                                      true,
                                                                      new ListSettingValue(new List<string>(rightSoftButtonSettingValueNames),
                                                                                           rightSoftButtonSettingValueNames[rightSelectionIndex]));

                    // Left soft button
                    int currentIndexLeftSelection = device.GetIntegerParameter(3701);
                    isProtected = IsParameterProtected(3701);
                    leftSoftButtonSettingEnable = !isProtected;
                    var leftSelectionIndex = Array.IndexOf(leftSoftButtonSettingValues, Convert.ToByte(currentIndexLeftSelection));
                    deviceSettings[leftSoftButtonGuid] = new Setting(leftSoftButtonGuid,
                                                                     leftSoftButtonSettingName,
                                                                     leftSoftButtonSettingHelp,
                                                                     leftSoftButtonSettingEnable,
                                                                     isProtected,
                                                                     false,
                                                                     true,
                                                                     new ListSettingValue(new List<string>(leftSoftButtonSettingValueNames),
                                                                                          leftSoftButtonSettingValueNames[leftSelectionIndex]));

                    // Parameter 2504 is softbuttonsStartIndex plus SB_MOBILE, i.e. the name of the
                    // mobile function. The check compares names, not codes: left codes [0, 4, 7,
                    // 8] with stored code 4 give position 1, whose name was read from 2504, so the
                    // Bluetooth group is shown.
                    if( leftSoftButtonSettingValueNames[leftSelectionIndex] == device.GetStringParameter(2504) ||
                        rightSoftButtonSettingValueNames[rightSelectionIndex] == device.GetStringParameter(2504) )
                    {
                        bluetoothEnabled = true;

                        // The connected-mobile setting is only refreshed here; when Bluetooth is
                        // off it keeps its earlier text.
                        UpdateMobileName();
                    }
                    else
                    {
                        bluetoothEnabled = false;
                    }

                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("BIZ2400_LINK280: UpdateSettingsFromDevice exception: {0}", e));
                    throw;
                }

                // Reached only when every read succeeded; this rebuilds the groups so they carry
                // the new Settings.
                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// Reads byte array parameter 3509. A non-null array whose first byte is not zero is
        /// decoded as UTF-8 from position 1 to the end; the first byte only serves as the test.
        /// Otherwise the text is "None".
        /// </summary>
        private void UpdateMobileName()
        {
            string mobileName;
            var mobileNameArray = device.GetByteArrayParameter(3509);
            if (mobileNameArray != null && mobileNameArray[0] != 0)
            {
                mobileName = Encoding.UTF8.GetString(mobileNameArray, 1, mobileNameArray.Length - 1);
            }
            else
            {
                mobileName = "None";
            }

            deviceSettings[connectedMobileGuid] = new Setting(connectedMobileGuid,
                                                              connectedMobileSettingName,
                                                              connectedMobileSettingHelp,
                                                              true,
                                                              false,
                                                              false,
                                                              false,
                                                              new StaticTextSettingValue(mobileName));
        }

        /// <summary>
        /// Reads parameter 5016 and sets isPasswordProtected at the first nonzero byte. Any
        /// exception from the read or the loop is swallowed, leaving the flag false.
        /// </summary>
        private void CheckForPassword()
        {
            // Reset first, so a true value from an earlier refresh does not survive when this read
            // fails.
            isPasswordProtected = false;
            try
            {
                var passwordArray = device.GetByteArrayParameter(5016);
                foreach (var item in passwordArray)
                {
                    if (item != 0)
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
        /// A parameter counts as protected if it is in ProtectedParameterIds or if a password is
        /// set, so a password protects all of them at once.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return ProtectedParameterIds.Contains(parameterId) || isPasswordProtected;
        }

        /// <summary>
        /// Recreates all five groups from the current dictionary entries, which is why it runs
        /// after every change. Any missing key throws KeyNotFoundException. On firmware 1.40.0 or
        /// later the buttons are listed top, left, right, bottom; otherwise only left and right are
        /// listed.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Headset group:
            var headsetSettings = new List<Setting>
                                      {
                                          deviceSettings[intelliToneGuid]
                                      };
            headSetGroup = new SettingsGroup(headSetGroupGuid, headSetGroupName, null, true, headsetSettings);

            // Softphone group:
            var preferredSoftphonesSettings = new List<Setting>
                                    {
                                        deviceSettings[preferredSoftphoneGuid]
                                    };
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, preferredSoftphonesSettings);

            // Button Configuration group:
            List<Setting> bConfigurationSetting;
            if (device.FirmwareVersion >= new Version("1.40.0"))
            {
                bConfigurationSetting = new List<Setting>
                                        {
                                            deviceSettings[topSoftButtonGuid], 
                                            deviceSettings[leftSoftButtonGuid], 
                                            deviceSettings[rightSoftButtonGuid], 
                                            deviceSettings[bottomSoftButtonGuid]
                                        };
            }
            else
            {
                bConfigurationSetting = new List<Setting>
                                        {
                                            deviceSettings[leftSoftButtonGuid],
                                            deviceSettings[rightSoftButtonGuid]
                                        };
            }

            // The help text is ProductName followed by buttonConfigurationGroupHelp, which starts
            // with a space.
            buttonConfigurationGroup = new SettingsGroup(buttonConfigurationGroupGuid, buttonConfigurationGroupName, pluginDevice.ProductName + buttonConfigurationGroupHelp, false, bConfigurationSetting);
            
            // Bluetooth group:
            var bluetoothSettings = new List<Setting>
                                        {
                                            deviceSettings[connectedMobileGuid], 
                                            deviceSettings[enterPairingModeGuid], 
                                            deviceSettings[clearPairingListGuid]
                                        };
            bluetoothGroup = new SettingsGroup(bluetoothGroupGuid, bluetoothGroupName, null, false, bluetoothSettings);

            // Product Info group:
            var productInfoSettings = new List<Setting>
                                          {
                                              deviceSettings[audioNameGuid],
                                              deviceSettings[fwVersionGuid],
                                              deviceSettings[lyncCompliantGuid]
                                          };
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, productInfoSettings);
        }

        /// <summary>
        /// Handles the invokable pairing settings under the device lock; any other Guid does
        /// nothing. Returns quietly without a device, and logs and rethrows device errors.
        /// </summary>
        public override void Invoke(Guid id)
        {
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }
                
                try
                {
                    if (id == clearPairingListGuid)
                    {
                        device.SendCommand(2405); 
                    }
                    else if (id == enterPairingModeGuid)
                    {
                        device.SendCommand(2406); 
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("BIZ2400_LINK280: Invoke exception: {0}", e));
                    throw;
                }
            }
        }

        /// <summary>
        /// True while any id edited through SetSetting has not yet been written by ApplySettings or
        /// discarded by UpdateSettingsFromDevice.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Writes pending settings in a fixed order, IntelliTone, preferred softphone, top and
        /// bottom, then right and left, removing each id once handled. If the device is gone, or a
        /// write throws (logged and rethrown), the remaining ids stay pending. The groups are not
        /// rebuilt here.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("BIZ2400_LINK280: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges())
            {
                return;
            }
            
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }
                
                try
                {
                    if (unwrittenSettingIds.Contains(intelliToneGuid))
                    {
                        var setting = deviceSettings[intelliToneGuid].Value as ListSettingValue;
                        if (setting != null)
                        {
                            // The position of the selected name is the value written, e.g. "Level
                            // 2: 4 to 8 hours talk time a day" is at position 2, so 2 is written
                            // to parameter 5004.
                            int newIndex = setting.Values.IndexOf(setting.Value);
                            device.SetParameter(5004, newIndex);
                        }
                        unwrittenSettingIds.Remove(intelliToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                        // Maps the selected name back to a Guid by comparing names, taking the
                        // first match; if no entry has that name, the standard softphone Guid is
                        // used.
                        var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
                        var spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                        // Writes both parameters, 2404 with the flag from
                        // ConvertSoftphoneGuidToProprietaryTelephonyControl and 10005 with the
                        // Guid text, before the host is told about the new focus.
                        device.SetParameter(2404, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                        device.SetParameter(10005, spGuid.ToString());
                        pluginDevice.SoftphoneInFocus = spGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }

                    if (device.FirmwareVersion >= new Version("1.40.0"))
                    {
                        // Top soft button
                        if (unwrittenSettingIds.Contains(topSoftButtonGuid))
                        {
                            var setting = deviceSettings[topSoftButtonGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                // The name's position selects the code, so top names [none, mic
                                // mute] with position 1 write topSoftButtonSettingValues[1], which
                                // is SB_MIC_MUTE (2) when the device reported it.
                                int newIndex = setting.Values.IndexOf(setting.Value);

                                device.SetParameter(3704, topSoftButtonSettingValues[newIndex]);
                            }
                            unwrittenSettingIds.Remove(topSoftButtonGuid);
                        }

                        // Bottom soft button
                        if (unwrittenSettingIds.Contains(bottomSoftButtonGuid))
                        {
                            var setting = deviceSettings[bottomSoftButtonGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                int newIndex = setting.Values.IndexOf(setting.Value);

                                device.SetParameter(3705, bottomSoftButtonSettingValues[newIndex]);

                            }
                            unwrittenSettingIds.Remove(bottomSoftButtonGuid);
                        }
                    }
                        // Right soft button
                        if (unwrittenSettingIds.Contains(rightSoftButtonGuid))
                        {
                            var setting = deviceSettings[rightSoftButtonGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                int newIndex = setting.Values.IndexOf(setting.Value);

                                device.SetParameter(3702, rightSoftButtonSettingValues[newIndex]);
                                unwrittenSettingIds.Remove(rightSoftButtonGuid);

                                // Choosing the mobile function makes the Bluetooth group appear
                                // the next time SettingsGroups is read, since that getter checks
                                // bluetoothEnabled directly; choosing another function does not
                                // turn it off here.
                                if(rightSoftButtonSettingValues[newIndex] == SB_MOBILE)
                                {
                                    bluetoothEnabled = true;
                                }
                            }
                            
                        }

                        // Left soft button
                        if (unwrittenSettingIds.Contains(leftSoftButtonGuid))
                        {
                            var setting = deviceSettings[leftSoftButtonGuid].Value as ListSettingValue;
                            if (setting != null)
                            {
                                int newIndex = setting.Values.IndexOf(setting.Value);

                                device.SetParameter(3701, leftSoftButtonSettingValues[newIndex]);
                                unwrittenSettingIds.Remove(leftSoftButtonGuid);

                                if (leftSoftButtonSettingValues[newIndex] == SB_MOBILE)
                                {
                                    bluetoothEnabled = true;
                                }
                            }
                            
                        }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("BIZ2400_LINK280: ApplySettings exception: {0}", e));
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces the softphone choices with the standard entry followed by the given list. With
        /// a device present, it keeps the stored target from parameter 10005 if that target is
        /// still listed; otherwise it chooses a default and stores it. It then rebuilds the
        /// preferred setting and writes parameter 2404. Device errors are logged and not rethrown.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> softphoneInfos = value;
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo{Id = standardSoftphoneGuid, Name = standardSoftphoneName});
                foreach (SoftphoneInfo softphoneInfo in softphoneInfos)
                {
                    availableSoftphoneInfos.Add(softphoneInfo);
                }

                if (device == null)
                {
                    return;
                }
                try
                {
                    // Set initial value for target softphone according to what is available and stored in headset
                    string currentSoftphone = device.GetStringParameter(10005);
                    Guid spGuid = Guid.Empty;
                    try
                    {
                        spGuid = new Guid(currentSoftphone);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("BIZ2400_LINK280: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e );
                    }

                    // When the stored Guid is still in the list, it is kept and parameter 10005 is
                    // not rewritten.
                    bool currentSoftphoneIsAvailable = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();

                    if (!currentSoftphoneIsAvailable)
                    {
                        // Picks a default target. For BIZ2400_MONO_MS_PID and BIZ2400_DUO_MS_PID
                        // the first IsLyncSoftphone entry wins, otherwise the standard entry.
                        // Other products prefer the first IsSdkSoftphone entry, then an
                        // IsLyncSoftphone entry when exactly one softphone was supplied, then the
                        // first supplied one that is not IsLyncSoftphone.
                        SoftphoneInfo leadingLyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

                        if (device.ProductId == BIZ2400_MONO_MS_PID || device.ProductId == BIZ2400_DUO_MS_PID )
                        {
                            // The BIZ 2400 MS should always choose Lync softphone as default
                            if (leadingLyncSoftphone != null)
                            {
                                spGuid = (leadingLyncSoftphone.Id);
                            }
                            else
                            {
                                // Should never happen - but just in case
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // The search runs over availableSoftphoneInfos, which also holds the
                            // standard entry at position 0.
                            SoftphoneInfo leadingSdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();

                            if (leadingSdkSoftphone != null)
                            {
                                // If any SDK softphone is on the PC - it must be chosen as default
                                spGuid = (leadingSdkSoftphone.Id);
                            }
                            else if (leadingLyncSoftphone != null && softphoneInfos.Count == 1)
                            {
                                // A BIZ 2400 with no SDK softphone but one Lync version installed. A true Lync headset gets highest priority
                                spGuid = (leadingLyncSoftphone.Id);

                            }
                            else if (softphoneInfos.Count > 0)
                            {
                                // A UC softphone should be prioritized over Lync for other headsets than the -MS headsets
                                spGuid = Guid.Empty;
                                // Scans only the supplied list, so the standard entry at position
                                // 0 of availableSoftphoneInfos is never picked here. For example,
                                // supplied [IsLyncSoftphone A, B] with no SDK entry has Count 2,
                                // skips the single-entry branch and picks B.
                                foreach (SoftphoneInfo item in softphoneInfos)
                                {
                                    if (!(item.IsLyncSoftphone))
                                    {
                                        spGuid = item.Id;
                                        break;
                                    }
                                }
                                // Reached when every supplied entry is IsLyncSoftphone; the first
                                // such entry is taken instead.
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    // Should never happen - but just in case
                                    spGuid = leadingLyncSoftphone.Id;
                                }
                            }
                            else
                            {
                                // Should never happen - but just in case
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        // Written only when a replacement was chosen, so the device keeps the new
                        // target for the next refresh.
                        device.SetParameter(10005, spGuid.ToString());
                    }

                    var softphones = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    var currentSoftphoneName = currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name;
                    // Uses whatever preferredSoftphoneSettingEnabled last held, which stays false
                    // until UpdateSettingsFromDevice finds parameter 10005 supported.
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid,
                                                                         preferredSoftphoneSettingName,
                                                                         preferredSoftphoneSettingHelp,
                                                                         preferredSoftphoneSettingEnabled,
                                                                         false,
                                                                         false,
                                                                         true,
                                                                         new ListSettingValue(softphones, currentSoftphoneName));
                    UpdateSettingsGroups();

                    // Written on every successful pass, after the groups are rebuilt, whether or
                    // not the target changed.
                    device.SetParameter(2404, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                }
                catch (Exception e)
                {
                    // Unlike the refresh, invoke and apply paths, errors here are logged and
                    // swallowed, so the host's assignment always completes.
                    Logger.Write( "BIZ2400_LINK280: Exception during initialization of HID interface: " + e );
                }
            }
        }

        /// <summary>
        /// Returns false for the standard softphone Guid and for the first IsLyncSoftphone entry in
        /// availableSoftphoneInfos, and true for any other Guid, including Guid.Empty or a second
        /// IsLyncSoftphone entry. The result is what both callers write to parameter 2404.
        /// </summary>
        bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
            {
                SoftphoneInfo leadingLyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                // Standard Softphone and Lync softphone is controlled by Windows for BIZ 2400 devices and should not use HID proprietary telephony
                if (spGuid.Equals(standardSoftphoneGuid) || leadingLyncSoftphone != null && spGuid.Equals(leadingLyncSoftphone.Id))
                {
                    return false;
                }
                return true;
            }
    }
}
