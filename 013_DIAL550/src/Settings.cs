/*
 * Builds a table of Setting objects keyed by GUID from device parameters, groups them for display,
 * and writes user edits back to the device. The constructor fills read-only product information
 * and placeholder headset and softphone entries; UpdateSettingsFromDevice then reads the live
 * parameters and replaces those entries. SetSetting records an edit and marks its id as pending,
 * and ApplySettings writes only the pending ids. Each change replaces a Setting object, so every
 * path ends by rebuilding the three groups from deviceSettings. The AvailableSoftphones setter
 * rebuilds the softphone choices and repairs a stored target softphone that matches no entry.
 * Refresh, apply, reset and the softphone setter hold pluginDevice.deviceAccessLock while they
 * talk to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Threading;

namespace DIAL550
{
    /// <summary>
    /// SettingsBase implementation for one device. Setting objects are rebuilt whole rather than
    /// changed, and the groups returned by SettingsGroups are rebuilt afterwards so they hold the
    /// current objects.
    /// </summary>
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Handle used for every parameter read, write and command in this class.
        /// </summary>
        private readonly DeviceApi.IDevice device;
        /// <summary>
        /// Owner object that supplies the access lock, the null check on its device and the
        /// SoftphoneInFocus property kept in step with the stored target softphone.
        /// </summary>
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Single store of the current Setting for every id; groups are built from its entries, and
        /// SetSetting ignores ids that are not keys here.
        /// </summary>
        private Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// Ids edited through SetSetting but not yet written; ApplySettings drains it, Invoke
        /// removes the keypad id after writing it, and UpdateSettingsFromDevice clears it.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;

        //Softphone info section 
        private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
        /// <summary>
        /// Softphone choices shown in the preferred-softphone list. Entry 0 is the standard
        /// softphone in every path that fills it, which the fallbacks at the name lookups rely on.
        /// </summary>
        private List<DevicePluginInterface.SoftphoneInfo> availableSoftphoneInfos;
        /// <summary>
        /// Two product ids that share the target-softphone GUID: when one is connected, the value
        /// is also stored for the other through SetLocalParameter.
        /// </summary>
        const int DIAL550_UC_PID = 4177;
        const int DIAL550_MS_PID = 4178;
        const string standardSoftphoneName = "Standard softphone";

        //Product information group
        private readonly Guid productInfoGroupGuid = new Guid("C593CA50-7CEB-483C-A04F-B733ED6FA12B");
        const string productInfoGroupName = "Product Information";

        private readonly Guid audioNameGuid = new Guid("FB59CE16-EB47-4A37-B0CA-66A9EDACBBC1");
        const string audioNameName = "Windows audio device name";
        const string audioNameHelp = "The handset name used in Windows applications. Make sure your softphone is using this handset name.";
        
        private readonly Guid fwVersionGuid = new Guid("A5896BD6-10F7-4B3D-9B2B-07610968BD96");
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";
        private SettingsGroup productInfoGroup;

        private readonly Guid lyncCompliantGuid = new Guid("338758A3-62C6-4A2C-90F5-620EEF23F53A");
        const string lyncCompliantName = "Optimized for Microsoft Lync";
        const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        
        private readonly Guid skuNoGuid = new Guid("1477E59D-305F-49A8-BAFC-7114279B95D8");
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";

        //Headset group
        private readonly Guid handsetGroupGuid = new Guid("02DB67A3-11AB-44A0-948A-867F3B24DEF9");
        const string handsetGroupName = "Handset";

        private readonly Guid headsetKeypadClickToneLevelGuid = new Guid("CD43E2E7-6A4A-4869-8ED9-659E6C1ABC0F");
        /// <summary>
        /// Index in this array is the raw device value: "Off" is 0 and "High" is 3, so a device
        /// value outside 0..3 fails the lookup in UpdateSettingsFromDevice.
        /// </summary>
        private readonly string[] headsetKeypadClickToneLevelSettingValueNames = { "Off", "Low", "Medium", "High" };
        const string headsetKeypadClickToneLevelSettingName = "Keypad click tone level";
        const string headsetKeypadClickToneLevelSettingHelp = "Select the keypad volume (when tapping the keypad).";
        /// <summary>
        /// These enabled and invoke flags start false, so the headset entries built by the
        /// constructor are disabled and not invokable until UpdateSettingsFromDevice sets them.
        /// </summary>
        private bool headsetKeypadClickToneLevelSettingEnabled;
        private bool headsetKeypadClickToneLevelCanInvoke;

        private readonly Guid headsetRingtoneVolumeGuid = new Guid("2BA8BAF8-9869-4908-82F6-EB5A4756982F");
        private readonly string[] headsetRingtoneVolumeSettingValueNames = { "Off", "Low", "Medium", "High" };
        const string headsetRingtoneVolumeSettingName = "Ringtone volume";
        const string headsetRingtoneVolumeSettingHelp = "Select the ringtone volume for incoming calls.";
        private bool headsetRingtoneVolumeSettingEnabled;
        private bool headsetRingtoneVolumeCanInvoke;

        private readonly Guid headsetRingtoneTypeGuid = new Guid("449D41EF-5829-4808-9E6D-0C38DD7C326E");
        /// <summary>
        /// Parallel to headsetRingtoneTypeSettingValues: the name at index i labels the device
        /// ringtone number at index i. Both stay empty if the constructor cannot read the ringtone
        /// list.
        /// </summary>
        private readonly string[] headsetRingtoneTypeSettingValueNames = new string[0];
        /// <summary>
        /// Device ringtone numbers, in payload order, with 254 left out; the selected list index is
        /// turned back into a number through this array when writing or invoking.
        /// </summary>
        private readonly int[] headsetRingtoneTypeSettingValues = new int[0];
        const string headsetRingtoneTypeSettingName = "Ringtone type";
        const string headsetRingtoneTypeSettingHelp = "Select which ringtone will be played for incoming calls.";
        private bool headsetRingtoneTypeSettingEnabled;
        private bool headsetRingtoneTypeCanInvoke;

        private readonly Guid enableMuteReminderGuid = new Guid("4352E063-8ED4-4196-B8F3-A4184C8E2B86");
        const string enableMuteReminderSettingName = "Mute reminder tone";
        const string enableMuteReminderSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private bool enableMuteReminderSettingEnabled;
        
        //Softphone group
        private readonly Guid softphoneGroupGuid = new Guid("2F0919C4-4271-46BF-988B-66A9FE3B5A24");
        const string softphoneGroupName = "Softphone (PC)";

        private readonly Guid preferredSoftphoneGuid = new Guid("3BB16E68-8A75-4727-9079-67878C1897A2");
        const string preferredSoftphoneSettingName = "Preferred softphone";
        const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the handset. Other softphones and audio applications are still usable with the handset.";
        /// <summary>
        /// Comes from whether PREFERRED_SOFTPHONE is protected; it is reused by the
        /// AvailableSoftphones setter when that rebuilds the entry.
        /// </summary>
        private bool preferredSoftphoneSettingEnabled;

        private SettingsGroup handsetGroup;
        private SettingsGroup softphoneGroup;

        /// <summary>
        /// Reads the static device information once and builds initial entries. A failed read is
        /// logged and the remaining defaults are kept, so construction does not throw for device
        /// read errors inside the try.
        /// </summary>
        public Settings(DeviceApi.IDevice device, PluginDevice pluginDevice)
        {
            string skuText = "N/A";
            string fwServicePack = string.Empty;
            string audioDeviceName = string.Empty;

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            // Starts empty; UpdateSettingsFromDevice checks it for each parameter to decide
            // enabled and protected state.
            ProtectedParameterIds = new List<int>();

            // Until AvailableSoftphones is set, the standard softphone is the only choice, so the
            // constructor's preferred-softphone entry has a single value.
            availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };

            // Everything read here has a fallback if the read fails: empty audio name, "N/A" part
            // number, firmware version without a service pack, and empty ringtone lists.
            try
            {
                audioDeviceName = device.GetStringParameter(DeviceApi.Constants.PRODUCT_NAME_PARAMETER_ID);

                //product sku
                string skuNo = device.GetStringParameter(DeviceApi.Constants.SKU_NUMBER_PARAMETER_ID);
                if (!String.IsNullOrEmpty(skuNo))
                {
                    skuText = skuNo;
                }

                //Hardware and firmware version
                fwServicePack = DeviceApi.Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(DeviceApi.Constants.FW_VER_ARRAY_PARAMETER_ID));

                //Ringtone list for this device (depending on FW version)
                byte[] ringtonePayload = device.GetByteArrayParameter(DeviceApi.Constants.RINGTONE_INFO_ARRAY_PARAMETER_ID);
                // Payload layout as read here: byte 0 is a count and bytes 1..count are ringtone
                // numbers. For example, [3, 5, 254, 9] gives values {5, 9}, each named through
                // GetRingtoneName.
                if (ringtonePayload != null && ringtonePayload.Length > 0)
                {
                    int noOfRingtonesInPayload = ringtonePayload[0];
                    List<int> ringtonesList = new List<int>();
                    List<string> ringtoneNameList = new List<string>();
                    // The loop trusts the count byte; a count larger than the payload length
                    // throws, and the exception is caught and logged below, leaving the ringtone
                    // lists empty.
                    for (int index = 1; index <= noOfRingtonesInPayload; index++)
                    {
                        //Ringtone type 254 is not selectable for this device and is ignored
                        if (ringtonePayload[index] != 254)
                        {
                            ringtonesList.Add(ringtonePayload[index]);
                            ringtoneNameList.Add(DeviceApi.Utilities.GetRingtoneName(ringtonePayload[index]));
                        }
                    }
                    // Both arrays are assigned together so names and numbers stay aligned by
                    // index.
                    headsetRingtoneTypeSettingValues = ringtonesList.ToArray();
                    headsetRingtoneTypeSettingValueNames = ringtoneNameList.ToArray();
                }
            }
            catch (Exception e)
            {
                // Logged without rethrow, so the settings below are still built from whatever was
                // read before the failure.
                Logger.Write("DIAL 550: Settings constructor exception: " + e);
            }

            //General section
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioDeviceName));
            // ToString(3) keeps three version components, so the text reads like "1.2.3" or "1.2.3
            // (pack)" when a service pack string was read.
            if (fwServicePack.Length > 0)
            {
                deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(String.Format("{0} ({1})", device.FirmwareVersion.ToString(3), fwServicePack)));
            }
            else
            {
                deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(String.Format("{0}", device.FirmwareVersion.ToString(3))));
            }
            // Product information entries use enabled true, not protected, not invokable and
            // excluded from the configuration file, matching the parameter order SetSetting
            // copies.
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue((device.IsLyncCompliant ? "Yes" : "No")));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuText));

            //Headset section
            deviceSettings[headsetKeypadClickToneLevelGuid] =
                new Setting(headsetKeypadClickToneLevelGuid, headsetKeypadClickToneLevelSettingName,
                            headsetKeypadClickToneLevelSettingHelp,
                            headsetKeypadClickToneLevelSettingEnabled, false, headsetKeypadClickToneLevelCanInvoke, true,
                            new ListSettingValue(new List<String>(headsetKeypadClickToneLevelSettingValueNames),
                                                 headsetKeypadClickToneLevelSettingValueNames[0]));

            // Like the keypad entry above, this starts at "Off" with the default false enabled and
            // invoke flags; real values arrive in UpdateSettingsFromDevice.
            deviceSettings[headsetRingtoneVolumeGuid] =
                new Setting(headsetRingtoneVolumeGuid, headsetRingtoneVolumeSettingName,
                            headsetRingtoneVolumeSettingHelp,
                            headsetRingtoneVolumeSettingEnabled, false, headsetRingtoneVolumeCanInvoke, true,
                            new ListSettingValue(new List<String>(headsetRingtoneVolumeSettingValueNames),
                                                 headsetRingtoneVolumeSettingValueNames[0]));

            // FirstOrDefault instead of [0] because the ringtone name list can be empty, in which
            // case the initial selection is null.
            deviceSettings[headsetRingtoneTypeGuid] =
                new Setting(headsetRingtoneTypeGuid, headsetRingtoneTypeSettingName,
                            headsetRingtoneTypeSettingHelp,
                            headsetRingtoneTypeSettingEnabled, false, headsetRingtoneTypeCanInvoke, true,
                            new ListSettingValue(new List<String>(headsetRingtoneTypeSettingValueNames),
                                                 headsetRingtoneTypeSettingValueNames.FirstOrDefault()));

            // The mute reminder is a boolean on screen but an interval on the device;
            // ApplySettings and UpdateSettingsFromDevice convert between the two.
            deviceSettings[enableMuteReminderGuid] =
                new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp,
                            enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));

            //Application section
            deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid,enableMuteReminderSettingName, enableMuteReminderSettingHelp, enableMuteReminderSettingEnabled, false, false, true, new BoolSettingValue(false));

            // Names rather than GUIDs are the list values, so later code finds the chosen
            // softphone by matching Name.
            var softphoneSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // softphoneSettingValues[0] is the standard softphone name, since it is the only entry
            // at this point.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true,new ListSettingValue(new List<string>(softphoneSettingValues), softphoneSettingValues[0]));

            // Groups must be built last, after every entry they reference exists in
            // deviceSettings.
            UpdateSettingsGroups();
        }
        #region overridden properties

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// A new wrapper on each read, in the fixed order handset, softphone, product information;
        /// the groups inside are replaced whenever UpdateSettingsGroups runs.
        /// </summary>
        public override System.Collections.ObjectModel.ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new System.Collections.ObjectModel.ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { handsetGroup, softphoneGroup, productInfoGroup });
            }
        }
        #endregion


        #region public methods
        /// <summary>
        /// Plays a preview for the keypad click or the ringtone; ids other than the three headset
        /// ids handled here are ignored.
        /// </summary>
        public override void Invoke(Guid id)
        {
            if(id == headsetKeypadClickToneLevelGuid)
            {
                // A pending keypad level is written first so the click plays at the chosen level;
                // this counts as applying it, so the id leaves the pending list.
                if(unwrittenSettingIds.Contains(headsetKeypadClickToneLevelGuid))
                {
                    ListSettingValue listValue = deviceSettings[headsetKeypadClickToneLevelGuid].Value as ListSettingValue;
                    // List index doubles as the device value, e.g. "Medium" gives 2.
                    var toneLevelToInvoke = listValue.Values.IndexOf(listValue.Value); //Off=0,Low=1,Medium=2,High=3)
                    device.SetParameter(DeviceApi.Constants.KEYPAD_CLICK_TONE_LEVEL_PARAMETER_ID, toneLevelToInvoke);
                    unwrittenSettingIds.Remove(headsetKeypadClickToneLevelGuid);
                }
                // The click command is sent even when no level was pending, which plays the level
                // already on the device.
                device.SendCommand(DeviceApi.Constants.INVOKE_KEYPAD_CLICK_CMD_ID);
            }
            else if(id == headsetRingtoneVolumeGuid || id == headsetRingtoneTypeGuid)
            {
                // Both ringtone ids use the same preview, built from the current volume and type
                // selections whether or not they are pending; neither id is removed from the
                // pending list.
                ListSettingValue volumeLevelListValue = deviceSettings[headsetRingtoneVolumeGuid].Value as ListSettingValue;
                var volumeLevelToInvoke = volumeLevelListValue.Values.IndexOf(volumeLevelListValue.Value); //Off=0,Low=1,Medium=2,High=3
                ListSettingValue ringtoneToInvokeListValue = deviceSettings[headsetRingtoneTypeGuid].Value as ListSettingValue;
                // This index selects from headsetRingtoneTypeSettingValues, giving the device
                // ringtone number to play.
                var ringtoneToInvokeId = ringtoneToInvokeListValue.Values.IndexOf(ringtoneToInvokeListValue.Value);
                // Volume index 0 ("Off") matches no case, so nothing is sent. For example volume
                // "High" with type index 1 writes headsetRingtoneTypeSettingValues[1] to the
                // high-volume invoke parameter.
                switch (volumeLevelToInvoke)
                {
                    case 1:
                    {
                        device.SetParameter(DeviceApi.Constants.INVOKE_HS_GEN_RINGTONE_LOW_RINGTYPE_PARAMETER_ID, headsetRingtoneTypeSettingValues[ringtoneToInvokeId]);
                        break;
                    }
                    case 2:
                    {
                        device.SetParameter(DeviceApi.Constants.INVOKE_HS_GEN_RINGTONE_MED_RINGTYPE_PARAMETER_ID, headsetRingtoneTypeSettingValues[ringtoneToInvokeId]);
                        break;
                    }
                    case 3:
                    {
                        device.SetParameter(DeviceApi.Constants.INVOKE_HS_GEN_RINGTONE_HIGH_RINGTYPE_PARAMETER_ID, headsetRingtoneTypeSettingValues[ringtoneToInvokeId]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds all three groups from the current deviceSettings objects; it throws
        /// KeyNotFoundException if any listed id is missing, so every id here must be set first.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // The handset group gets true as its fourth argument while the other two get false.
            handsetGroup = new SettingsGroup(handsetGroupGuid, handsetGroupName, null, true, new List<Setting>
                                                                                                {
                                                                                                    deviceSettings[headsetKeypadClickToneLevelGuid],
                                                                                                    deviceSettings[headsetRingtoneVolumeGuid],
                                                                                                    deviceSettings[headsetRingtoneTypeGuid],
                                                                                                    deviceSettings[enableMuteReminderGuid]
                                                                                                });
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, new List<Setting>
                                                                                                {
                                                                                                    deviceSettings[preferredSoftphoneGuid]
                                                                                                });
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting>
                                                                                                {
                                                                                                    deviceSettings[audioNameGuid],
                                                                                                    deviceSettings[fwVersionGuid],
                                                                                                    deviceSettings[lyncCompliantGuid],
                                                                                                    deviceSettings[skuNoGuid]
                                                                                                });
        }

        /// <summary>
        /// Replaces the headset and softphone entries with live device values and syncs
        /// SoftphoneInFocus. Product information is not reread here.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("DIAL 550: UpdateSettingsFromDevice");

            // Cleared before reading, so unapplied edits are discarded even if the device turns
            // out to be absent below.
            unwrittenSettingIds.Clear();

            // pluginDevice.device being null is treated as disconnected: the method returns
            // without reading and without rebuilding groups.
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    bool setProtected;

                    //Headset section 
                    var keypadClickToneLevel = device.GetIntegerParameter(DeviceApi.Constants.KEYPAD_CLICK_TONE_LEVEL_PARAMETER_ID);
                    // A protected parameter yields an entry that is disabled and flagged
                    // protected; the same pattern repeats for each parameter below.
                    setProtected = ProtectedParameterIds.Contains(DeviceApi.Constants.KEYPAD_CLICK_TONE_LEVEL_PARAMETER_ID);
                    headsetKeypadClickToneLevelSettingEnabled = !setProtected;
                    // Level 0 ("Off") has nothing to preview, so invoke is turned off.
                    headsetKeypadClickToneLevelCanInvoke = !(keypadClickToneLevel == 0x00);
                    // The raw level indexes the name array directly, so the shown selection is the
                    // name at that position.
                    deviceSettings[headsetKeypadClickToneLevelGuid] =
                                new Setting(headsetKeypadClickToneLevelGuid, headsetKeypadClickToneLevelSettingName,
                                            headsetKeypadClickToneLevelSettingHelp,
                                            headsetKeypadClickToneLevelSettingEnabled, setProtected, headsetKeypadClickToneLevelCanInvoke, true,
                                            new ListSettingValue(new List<string>(headsetKeypadClickToneLevelSettingValueNames),
                                                                 headsetKeypadClickToneLevelSettingValueNames[
                                                                     keypadClickToneLevel]));

                    // Volume 0 disables invoke for both volume and ringtone type, since a ringtone
                    // preview needs a nonzero volume.
                    var ringtoneVolumeLevel = device.GetIntegerParameter(DeviceApi.Constants.HS_GEN_RINGTONE_VOLUME_LEVEL_PARAMETER_ID);
                    setProtected = ProtectedParameterIds.Contains(DeviceApi.Constants.HS_GEN_RINGTONE_VOLUME_LEVEL_PARAMETER_ID);
                    headsetRingtoneVolumeSettingEnabled = !setProtected;
                    headsetRingtoneVolumeCanInvoke = !(ringtoneVolumeLevel == 0x00);
                    deviceSettings[headsetRingtoneVolumeGuid] =
                                new Setting(headsetRingtoneVolumeGuid, headsetRingtoneVolumeSettingName,
                                            headsetRingtoneVolumeSettingHelp,
                                            headsetRingtoneVolumeSettingEnabled, setProtected, headsetRingtoneVolumeCanInvoke, true,
                                            new ListSettingValue(new List<string>(headsetRingtoneVolumeSettingValueNames),
                                                                 headsetRingtoneVolumeSettingValueNames[ringtoneVolumeLevel]));

                    var ringtoneType =
                        device.GetIntegerParameter(DeviceApi.Constants.HS_GEN_INCOMING_CALL_RINGTYPE_PARAMETER_ID);
                    // 254 is left out of the selectable list, so the test-speaker ring type is
                    // read instead and shown.
                    if(ringtoneType == 254)
                    {
                        ringtoneType = device.GetIntegerParameter(DeviceApi.Constants.HS_TEST_SPKR_PLAY_RINGTYPE_PARAMETER_ID);
                    }
                    setProtected = ProtectedParameterIds.Contains(DeviceApi.Constants.HS_GEN_INCOMING_CALL_RINGTYPE_PARAMETER_ID);
                    headsetRingtoneTypeSettingEnabled = !setProtected;
                    headsetRingtoneTypeCanInvoke = headsetRingtoneVolumeCanInvoke;
                    // Maps the device ringtone number back to a list index; -1 when not in the
                    // list, which selects the first name, or null if the list is empty.
                    var ringtoneTypeListIndex = Array.IndexOf(headsetRingtoneTypeSettingValues, ringtoneType);
                    deviceSettings[headsetRingtoneTypeGuid] =
                        new Setting(headsetRingtoneTypeGuid, headsetRingtoneTypeSettingName,
                                    headsetRingtoneTypeSettingHelp, headsetRingtoneTypeSettingEnabled, setProtected, headsetRingtoneTypeCanInvoke,
                                    true,
                                    new ListSettingValue(new List<string>(headsetRingtoneTypeSettingValueNames),
                                                         ringtoneTypeListIndex >= 0 ? headsetRingtoneTypeSettingValueNames[ringtoneTypeListIndex] : headsetRingtoneTypeSettingValueNames.FirstOrDefault()));

                    // Any interval above 0 shows as enabled; ApplySettings writes 20 for enabled
                    // and 0 for disabled.
                    var muteReminderInterval = device.GetIntegerParameter(DeviceApi.Constants.MUTE_REMINDER_INTERVAL_PARAMETER_ID);
                    setProtected = ProtectedParameterIds.Contains(DeviceApi.Constants.MUTE_REMINDER_INTERVAL_PARAMETER_ID);
                    enableMuteReminderSettingEnabled = !setProtected;
                    deviceSettings[enableMuteReminderGuid] = new Setting(enableMuteReminderGuid, enableMuteReminderSettingName, enableMuteReminderSettingHelp, enableMuteReminderSettingEnabled, setProtected, false, true, new BoolSettingValue(muteReminderInterval > 0));

                    //Application section
                    var softphoneGuidString =
                        device.GetStringParameter(DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID);
                    // A stored string that is not a GUID is logged and leaves Guid.Empty, which
                    // shows the standard softphone below.
                    var currentSoftphoneGuid = Guid.Empty;
                    // new Guid throws for a null or malformed string, and the empty value left
                    // behind matches no listed softphone.
                    try
                    {
                        currentSoftphoneGuid = new Guid(softphoneGuidString);
                    }
                    catch (Exception e)
                    {
                        Logger.Write("DIAL 550: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                    }

                    // Enabled state comes from PREFERRED_SOFTPHONE protection, although the value
                    // itself is read from the target GUID parameter.
                    setProtected = ProtectedParameterIds.Contains(DeviceApi.Constants.PREFERRED_SOFTPHONE_PARAMETER_ID);
                    preferredSoftphoneSettingEnabled = !setProtected;

                    var softphoneSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    // When no entry matches the stored GUID, the standard softphone at index 0 is
                    // shown instead.
                    var currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => (currentSoftphoneGuid == softphoneInfo.Id)).FirstOrDefault();
                    var currentSettingValue = (currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name);
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                                                                            preferredSoftphoneSettingEnabled, false, false, true,new ListSettingValue(softphoneSettingValues, currentSettingValue));

                    // Stores the raw stored GUID, even when it matched no entry, and notifies only
                    // on an actual change.
                    if(pluginDevice.SoftphoneInFocus != currentSoftphoneGuid)
                    {
                        pluginDevice.SoftphoneInFocus = currentSoftphoneGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }
                }
                catch (Exception e)
                {
                    // Logged and rethrown; the groups are then not rebuilt, so SettingsGroups
                    // keeps the previous objects while some deviceSettings entries may already be
                    // new.
                    Logger.Write(String.Format("DIAL 550: UpdateSettingsFromDevice exception: {0}", e));
                    throw;
                }

                // Runs inside the lock after all entries were replaced, so groups reflect the
                // fresh reads.
                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// Stays true after a failed ApplySettings, because ids are removed only after their own
        /// write succeeds.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
                return (unwrittenSettingIds.Count > 0);
        }

        /// <summary>
        /// Writes each pending setting in a fixed order and removes each id after its write, so a
        /// failure leaves that id and the later ones pending for another attempt. Any exception is
        /// rethrown after configuration mode has been left.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(String.Format("DIAL 550: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

            bool wasInConfigurationMode = false;
            Exception exceptionOccurred = null;

            // Nothing pending means no lock and no device access at all.
            if (!HasUnsavedChanges()) return;

            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    // List index is the device value, as in Invoke: "Low" writes 1.
                    if (unwrittenSettingIds.Contains(headsetKeypadClickToneLevelGuid))
                    {
                        ListSettingValue toneSetting = deviceSettings[headsetKeypadClickToneLevelGuid].Value as ListSettingValue;
                        var keypadClickToneLevel = toneSetting.Values.IndexOf(toneSetting.Value);
                        device.SetParameter(DeviceApi.Constants.KEYPAD_CLICK_TONE_LEVEL_PARAMETER_ID, keypadClickToneLevel);
                        unwrittenSettingIds.Remove(headsetKeypadClickToneLevelGuid);
                    }

                    if (unwrittenSettingIds.Contains(headsetRingtoneVolumeGuid))
                    {
                        ListSettingValue volumeSetting = deviceSettings[headsetRingtoneVolumeGuid].Value as ListSettingValue;
                        var ringtoneVolumeLevel = volumeSetting.Values.IndexOf(volumeSetting.Value);
                        device.SetParameter(DeviceApi.Constants.HS_GEN_RINGTONE_VOLUME_LEVEL_PARAMETER_ID, ringtoneVolumeLevel);
                        unwrittenSettingIds.Remove(headsetRingtoneVolumeGuid);
                    }

                    // The list index is mapped through headsetRingtoneTypeSettingValues, so the
                    // device receives the ringtone number, not the position.
                    if (unwrittenSettingIds.Contains(headsetRingtoneTypeGuid))
                    {
                        ListSettingValue toneTypeSetting = deviceSettings[headsetRingtoneTypeGuid].Value as ListSettingValue;
                        var ringtoneTypeListId = toneTypeSetting.Values.IndexOf(toneTypeSetting.Value);
                        device.SetParameter(DeviceApi.Constants.HS_GEN_INCOMING_CALL_RINGTYPE_PARAMETER_ID, headsetRingtoneTypeSettingValues[ringtoneTypeListId]);
                        unwrittenSettingIds.Remove(headsetRingtoneTypeGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMuteReminderGuid))
                    {
                        BoolSettingValue muteReminderSetting = deviceSettings[enableMuteReminderGuid].Value as BoolSettingValue;
                        // The boolean becomes an interval: true writes 20 and false writes 0.
                        device.SetParameter(DeviceApi.Constants.MUTE_REMINDER_INTERVAL_PARAMETER_ID, (muteReminderSetting.Value ? 20 : 0));
                        unwrittenSettingIds.Remove(enableMuteReminderGuid);
                    }

                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        Logger.Write("DIAL 550: Entering configuration update mode");
                        // Changing the preferred softphone is refused unless the device allows
                        // configuration update; the thrown exception is caught below and rethrown
                        // to the caller with its message.
                        var configurationModePossible =device.GetBooleanParameter(DeviceApi.Constants.CM_UPDATE_ALLOW_PARAMETER_ID);
                        if (!configurationModePossible)
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }

                        // Set only after the allow check passes, so the end command in the finally
                        // block is sent only when that check succeeded.
                        wasInConfigurationMode = true;

                        var targetSoftphone = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                        // The selection is a name, so the softphone is found by Name; an unknown
                        // name falls back to the standard softphone GUID.
                        var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => (softphoneInfo.Name == targetSoftphone.Value)).FirstOrDefault();
                        var targetSoftphoneGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                        // Two parameters are written: the numeric preferred id from
                        // ConvertSoftphoneGuidToPreferredSoftphoneId and the GUID string itself.
                        device.SetParameter(DeviceApi.Constants.PREFERRED_SOFTPHONE_PARAMETER_ID, ConvertSoftphoneGuidToPreferredSoftphoneId(targetSoftphoneGuid));
                        device.SetParameter(DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, targetSoftphoneGuid.ToString());

                        //Mark the device to share target softphone configuration
                        if(device.ProductId == DIAL550_UC_PID)
                        {
                            // The same target GUID is stored for the other product id so both
                            // share one target softphone.
                            device.SetLocalParameter(DIAL550_MS_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, targetSoftphoneGuid.ToString());
                        }
                        else if(device.ProductId == DIAL550_MS_PID)
                        {
                            device.SetLocalParameter(DIAL550_UC_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, targetSoftphoneGuid.ToString());
                        }

                        // Focus is updated only after both device writes succeeded.
                        pluginDevice.SoftphoneInFocus = targetSoftphoneGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }
                }
                catch (Exception e)
                {
                    // Kept instead of rethrown here so the finally block can leave configuration
                    // mode first.
                    exceptionOccurred = e;
                    Logger.Write(String.Format("DIAL 550: ApplySettings exception: {0}", e));
                }
                finally
                {
                    // Leaving configuration mode has its own try, so a failure there is recorded
                    // rather than escaping the finally block.
                    try
                    {
                        if (wasInConfigurationMode)
                        {
                            Logger.Write("DIAL 550: Leaving configuration update mode");
                            device.SendCommand(DeviceApi.Constants.CM_UPDATE_END_CMD_ID);
                        }
                    }
                    catch (Exception e)
                    {
                        // An error while leaving configuration mode replaces any earlier error, so
                        // only the last one reaches the caller.
                        exceptionOccurred = e;
                    }
                }
                // Rethrown inside the lock after cleanup; ids not yet written remain in
                // unwrittenSettingIds.
                if (exceptionOccurred != null)
                {
                    throw exceptionOccurred;
                }
            }
        }

        /// <summary>
        /// Records a user edit locally without touching the device; ApplySettings or Invoke
        /// performs the write later.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("DIAL 550: Change setting {0}", id));
            // Unknown ids are logged and dropped, so they never enter the pending list.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("DIAL 550: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Checked so an id edited twice appears once in the pending list.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            var setting = deviceSettings[id];
            // Rebuilt with the same metadata and the new value, since Setting objects are replaced
            // rather than changed.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            if(id == headsetKeypadClickToneLevelGuid)
            {
                var toneLevel = deviceSettings[headsetKeypadClickToneLevelGuid].Value as ListSettingValue;
                // Invoke is allowed for any level except "Off", mirroring the level-0 rule in
                // UpdateSettingsFromDevice.
                headsetKeypadClickToneLevelCanInvoke = !toneLevel.Value.Equals("Off");
                deviceSettings[headsetKeypadClickToneLevelGuid] =
                        new Setting(setting.Id, setting.Name,
                                    setting.HelpText, setting.Enabled, setting.IsProtected, headsetKeypadClickToneLevelCanInvoke, setting.IncludeInConfigurationFile, newValue);
                
            }
            if(id == headsetRingtoneVolumeGuid)
            {
                var volumeLevel = deviceSettings[headsetRingtoneVolumeGuid].Value as ListSettingValue;
                headsetRingtoneVolumeCanInvoke = !volumeLevel.Value.Equals("Off");
                deviceSettings[headsetRingtoneVolumeGuid] =
                        new Setting(setting.Id, setting.Name,
                                    setting.HelpText, setting.Enabled, setting.IsProtected, headsetRingtoneVolumeCanInvoke, setting.IncludeInConfigurationFile, newValue);
                
                // The ringtone type follows the volume: choosing volume "Off" also disables the
                // ringtone preview, and its entry is rebuilt with its unchanged value.
                headsetRingtoneTypeCanInvoke = headsetRingtoneVolumeCanInvoke;
                setting = deviceSettings[headsetRingtoneTypeGuid];
                deviceSettings[headsetRingtoneTypeGuid] =
                        new Setting(setting.Id, setting.Name,
                                    setting.HelpText, setting.Enabled, setting.IsProtected, headsetRingtoneTypeCanInvoke, setting.IncludeInConfigurationFile, setting.Value);
            }

            // Needed because the groups still point at the replaced Setting objects.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Read on each UpdateSettingsFromDevice; ids listed here make the matching entries
        /// disabled and protected.
        /// </summary>
        public override List<int> ProtectedParameterIds { get; set; }
        #endregion

        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Clears the stored target softphone GUID for both product ids and asks the device to
        /// reset its settings. Cached entries and pending ids are left untouched, so shown values
        /// stay as they were until UpdateSettingsFromDevice reads again.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("DIAL 550: Resetting settings to default values");

            // Same disconnected check as the other device paths: a null device returns without any
            // write.
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    //First make sure the device is allowed to enter configuration mode
                    if (device.GetBooleanParameter(DeviceApi.Constants.CM_UPDATE_ALLOW_PARAMETER_ID))
                    {

                        //Invalidate stored Last Selected Softphone GUID
                        device.SetParameter(DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, "00000000-0000-0000-0000-000000000000");

                        //Invalidate stored Last Selected Softphone GUID for specific device shared parameter
                        if(device.ProductId == DIAL550_UC_PID)
                        {
                            // The cleared GUID is also stored for the other product id, as
                            // ApplySettings does with a chosen GUID.
                            device.SetLocalParameter(DIAL550_MS_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, "00000000-0000-0000-0000-000000000000");
                        }
                        else if(device.ProductId == DIAL550_MS_PID)
                        {
                            device.SetLocalParameter(DIAL550_UC_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, "00000000-0000-0000-0000-000000000000");
                        }
                        
                        // Exceptions from the begin write and the polling are caught and dropped
                        // here, so the end command in the finally block still runs.
                        try
                        {
                            //First put device in configuration mode
                            device.SetParameter(DeviceApi.Constants.CM_UPDATE_BEGIN_PARAMETER_ID, 1);   //Reset to default values
                            
                            //Wait for all settings to be written to flash
                            try
                            {
                                // Polls every 500 ms until the begin parameter reads nonzero; a
                                // failed read also ends the wait.
                                do
                                {
                                    Thread.Sleep(500);
                                } while (device.GetIntegerParameter(DeviceApi.Constants.CM_UPDATE_BEGIN_PARAMETER_ID) == 0);
                            }
                            catch (Exception) { }
                        }
                        catch (Exception) { }
                        finally
                        {
                            // Sent whether or not the reset write and polling succeeded, but only
                            // on the branch where configuration update was allowed.
                            device.SendCommand(DeviceApi.Constants.CM_UPDATE_END_CMD_ID);  //Leave configuration mode
                        }
                    }
                    else
                    {
                        Logger.Write(String.Format("DIAL 550: ResetSettingsToDefaultValues: Configuration mode permission denied"));
                        // Caught by the outer handler, which logs only the message and rethrows to
                        // the caller.
                        throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                    }
                }
                catch (Exception e)
                {
                    // Both this throw and the one above reach the caller; nothing here changes
                    // cached settings.
                    Logger.Write("DIAL 550: ResetSettingsToDefaultValues exception: " + e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Maps a softphone GUID to the numeric preferred-softphone id. Checks run in order, so the
        /// first match wins: the standard GUID gives 255, then GnpPreferredSoftphoneId 2 gives 2,
        /// then 1 gives 1, then IsLyncSoftphone gives 0, and anything else, including a GUID with
        /// no entry, gives 7.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            // Null when the GUID is not in availableSoftphoneInfos; each later check tests for
            // that before reading the entry.
            var spInfo = availableSoftphoneInfos.Where(softphoneInfo => (softphoneInfo.Id.Equals(spGuid))).FirstOrDefault();

            int gnpPreferredSoftphone;
            // The standard GUID is tested before the lookup result, so it yields 255 even though
            // it also has an entry.
            if (spGuid.Equals(standardSoftphoneGuid))  //No specific SP selected
            {
                gnpPreferredSoftphone = 255;
            }
            else if ((spInfo != null) && (spInfo.GnpPreferredSoftphoneId == 2))  //GnP deprecated SP
            {
                gnpPreferredSoftphone = 2;
            }
            else if ((spInfo != null) && (spInfo.GnpPreferredSoftphoneId == 1))  //GnP softphone (If detected GnP use this setting)
            {
                gnpPreferredSoftphone = 1;
            }
            else if ((spInfo != null) && (spInfo.IsLyncSoftphone))  //LyncClient.exe
            {
                gnpPreferredSoftphone = 0;
            }
            else  //Normal
            {
                gnpPreferredSoftphone = 7;
            }
            // For example an entry with GnpPreferredSoftphoneId 1 that is also IsLyncSoftphone
            // returns 1, because the id check comes first.
            return gnpPreferredSoftphone;
        }

        /// <summary>
        /// Write-only: replaces the softphone choices, makes sure the stored target GUID names one
        /// of them, and aligns the stored numeric preferred id with that GUID.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                // With no device attached the new list is ignored entirely and
                // availableSoftphoneInfos keeps its old entries.
                lock (pluginDevice.deviceAccessLock)
                {
                    if (pluginDevice.device == null)
                    {
                        return;
                    }

                    List<DevicePluginInterface.SoftphoneInfo> spInfos = value;
                    // Rebuilt with the standard softphone first and the caller's entries after it
                    // in their given order, keeping index 0 as the standard fallback.
                    availableSoftphoneInfos.Clear();
                    availableSoftphoneInfos.Add(new DevicePluginInterface.SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                    foreach (var sp in spInfos)
                    {
                        availableSoftphoneInfos.Add(sp);
                    }

                    //Validate saved preferred Softphone
                    try
                    {
                        // Both stored values are read before anything is changed: the GUID to
                        // validate and the numeric id to compare against at the end.
                        var savedGuidString = device.GetStringParameter(DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID);
                        int gnpPreferedSoftphone = device.GetIntegerParameter(DeviceApi.Constants.PREFERRED_SOFTPHONE_PARAMETER_ID);
                        var spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(savedGuidString);
                        }
                        catch (Exception e)
                        {
                            //Will be reset to default, as the current value is invalid
                            Logger.Write("DIAL 550: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
                        }
                        // A stored GUID kept only if it matches a listed entry; an unparsable
                        // string stays empty and fails this test.
                        var hasValidSoftphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                        if (!hasValidSoftphone)
                        {
                            // First IsLyncSoftphone entry, looked up once and used by both
                            // branches below.
                            var lyncSoftphoneInfo = availableSoftphoneInfos.Where(softphone => (softphone.IsLyncSoftphone)).FirstOrDefault();
                            // For an IsLyncCompliant device the fallback is the first
                            // IsLyncSoftphone entry, or the standard softphone when there is none.
                            if (device.IsLyncCompliant)
                            {
                                if (lyncSoftphoneInfo != null)
                                {
                                    spGuid = lyncSoftphoneInfo.Id;
                                }
                                else
                                {
                                    spGuid = standardSoftphoneGuid;
                                }
                            }
                            else
                            {
                                //Select in the following order starting from top
                                //1.GnP (If detected GnP this setting is used)
                                //2.Unsupported (GnP)
                                //3.Normal (Default)
                                var gnpInfo = availableSoftphoneInfos.Where(softphone => (softphone.IsSdkSoftphone)).FirstOrDefault();
                                // An IsSdkSoftphone entry is preferred over every other choice for
                                // a device that is not IsLyncCompliant.
                                if (gnpInfo != null)
                                {
                                    spGuid = gnpInfo.Id;
                                }
                                else if ((lyncSoftphoneInfo != null) && (spInfos.Count == 1))
                                {
                                    // When an IsLyncSoftphone entry exists and the caller passed
                                    // exactly one softphone, that entry is chosen.
                                    spGuid = lyncSoftphoneInfo.Id;
                                }
                                else if (spInfos.Count > 0)
                                {
                                    //Find the first none "standard" softphone
                                    spGuid = Guid.Empty;
                                    // Takes the first caller entry that is not IsLyncSoftphone.
                                    // For example, with [lync A, other B] and no IsSdkSoftphone
                                    // entry, B is chosen.
                                    foreach (var spInfo in spInfos)
                                    {
                                        if (!spInfo.IsLyncSoftphone)
                                        {
                                            spGuid = spInfo.Id;
                                            break;
                                        }
                                    }
                                    // Still empty means every passed entry was IsLyncSoftphone, so
                                    // the IsLyncSoftphone entry or the standard softphone is used.
                                    if (spGuid.Equals(Guid.Empty))
                                    {
                                        if (lyncSoftphoneInfo != null)
                                        {
                                            spGuid = lyncSoftphoneInfo.Id;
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

                            // Only a replaced GUID is written, and it is mirrored to the other
                            // product id as ApplySettings does.
                            device.SetParameter(DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, spGuid.ToString());

                            //Mark the device to share target softphone configuration
                            if(device.ProductId == DIAL550_UC_PID)
                            {
                                device.SetLocalParameter(DIAL550_MS_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, spGuid.ToString());
                            }
                            else if(device.ProductId == DIAL550_MS_PID)
                            {
                                device.SetLocalParameter(DIAL550_UC_PID, DeviceApi.Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID, spGuid.ToString());
                            }
                        }

                        // The entry is rebuilt with the new names and the validated selection; an
                        // unmatched GUID shows the standard softphone at index 0.
                        var softphoneSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        // Equals is used on spGuid here, which compares by value just like the ==
                        // used above.
                        var currentSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => (spGuid.Equals(softphoneInfo.Id))).FirstOrDefault();
                        var currentSettingValue = (currentSoftphoneInfo != null ? currentSoftphoneInfo.Name : availableSoftphoneInfos[0].Name);
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp,
                                                                             preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(softphoneSettingValues, currentSettingValue));
                        // Rebuilt here so the softphone group shows the new choices before the
                        // stored id is checked.
                        UpdateSettingsGroups();

                        //Validate saved preferred softphone config
                        var validPreferedSoftphone = ConvertSoftphoneGuidToPreferredSoftphoneId(spGuid);
                        // The numeric id is written only when it differs from the stored one, and
                        // only if configuration update is allowed; otherwise the mismatch is just
                        // logged.
                        if (validPreferedSoftphone != gnpPreferedSoftphone)
                        {
                            Logger.Write(String.Format("DIAL 550: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}",
                                            gnpPreferedSoftphone, validPreferedSoftphone));
                            // Unlike ApplySettings, a denied configuration update does not throw
                            // here.
                            if(device.GetBooleanParameter(DeviceApi.Constants.CM_UPDATE_ALLOW_PARAMETER_ID))
                            {
                                try
                                {
                                    device.SetParameter(DeviceApi.Constants.PREFERRED_SOFTPHONE_PARAMETER_ID, validPreferedSoftphone);
                                }
                                catch(Exception e)
                                {
                                    Logger.Write("DIAL 550: Exception setting PREFERRED_SOFTPHONE: " + e);
                                }
                                // The end command follows the write even when the write failed and
                                // was logged.
                                device.SendCommand(DeviceApi.Constants.CM_UPDATE_END_CMD_ID);
                            }
                            else
                            {
                                Logger.Write("DIAL 550: AvailableSoftphones: Configuration mode permission denied");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while validating is logged and swallowed, so setting the
                        // list does not throw for these device errors; the list itself was already
                        // replaced above.
                        Logger.Write("DIAL 550: Exception during initialization of preferred softphone: " + e);
                    }
                }
            }
        }
    }
}
