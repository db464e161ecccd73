/*
 * Exposes a headset's configurable options and read-only product details as settings groups for a
 * host settings UI, and moves values between those settings and the device's numbered parameters.
 * The constructor fills deviceSettings with placeholder values for every setting ID, and
 * UpdateSettingsGroups then builds the groups from that dictionary. UpdateSettingsFromDevice reads
 * the current device values. SetSetting records edits in memory and queues their IDs in
 * unwrittenSettingIds, and ApplySettings writes only those queued IDs back. The
 * AvailableSoftphones setter and UpdateMobileName refresh the preferred-softphone list and the
 * connected-phone names, and each rebuilds the groups. Device access runs under
 * pluginDevice.deviceAccessLock, and the lock is taken again in nested calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;
using DevicePluginInterface;
using System.Linq;
using DeviceApi;
using System.Threading;
using IDevice = DeviceApi.IDevice;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace EVOLVE65
{
    /// <summary>
    /// Keeps one Setting per GUID in deviceSettings and replaces entries whole instead of changing
    /// them in place, so each group rebuild picks up the newest Setting objects.
    /// </summary>
    internal class Settings : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Builds a new snapshot on each read and leaves out any group that is still null or has no
        /// settings. For example, mobilePhoneGroup stays null until UpdateSettingsGroups runs with
        /// a USB device that is not in power-off mode, and until then it is not listed.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                List<SettingsGroup> list = new List<SettingsGroup>();
                if (headsetGroup != null && headsetGroup.Settings.Count > 0)
                {
                    list.Add(headsetGroup);
                }
                if (softphoneGroup != null && softphoneGroup.Settings.Count > 0)
                {
                    list.Add(softphoneGroup);
                }
                if (mobilePhoneGroup != null && mobilePhoneGroup.Settings.Count > 0)
                {
                    list.Add(mobilePhoneGroup);
                }
                if (productInfoGroup != null && productInfoGroup.Settings.Count > 0)
                {
                    list.Add(productInfoGroup);
                }
                return new ReadOnlyCollection<SettingsGroup>(list);
            }
        }

        /// <summary>
        /// IDs listed here are shown as protected and disabled by IsParameterProtected, in addition
        /// to the whole-device password lock.
        /// </summary>
        public override List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// Names shown for the two connected-phone slots. Only UpdateMobileName changes them, and
        /// UpdateSettingsGroups includes the second slot only while its name is non-empty.
        /// </summary>
        private string firstMobilePhoneName = string.Empty;
        private string secondMobilePhoneName = string.Empty;
        /// <summary>
        /// Device-side phone index held by each name slot, with 255 meaning the slot is free. Slot
        /// 0 feeds the first phone setting and slot 1 feeds the second.
        /// </summary>
        private readonly int[] mobileIndex = { 255, 255 };

        /// <summary>
        /// isPasswordProtected is refreshed only by CheckForPassword during
        /// UpdateSettingsFromDevice, so before the first read this reports the lock as off.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get { return usbDevice != null && !isPasswordProtected && !IsPowerOffMode(); }
        }

        /// <summary>
        /// Rebuilds availableSoftphoneInfos with the standard softphone always at index 0, followed
        /// by the host's entries in the order given. Then it checks that the softphone stored on
        /// the headset is one of them and, if not, picks one and writes it back. The value must not
        /// be null, because it is iterated before the try block.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> softphones = value;
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo softphoneInfo in softphones)
                {
                    availableSoftphoneInfos.Add(softphoneInfo);
                }

                // Get softphone GUID from headset and apply same Enum in header
                if (usbDevice != null)
                {
                    try
                    {
                        // A value that cannot be parsed is logged and leaves spGuid as Guid.Empty,
                        // which then fails the lookup below unless some entry uses an empty Id.
                        var guidAsString = device.GetStringParameter(Parameter.TargetSoftphoneGuid);
                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(guidAsString);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("EVOLVE 65: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }

                        bool doesSwitchToSoftphoneExist = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();

                        // Sanity check. If softphone specified by firmware does not exist in host base a new softphone must be selected
                        if (!doesSwitchToSoftphoneExist)
                        {
                            // The IsLyncSoftphone entry is found here because it is used as a
                            // fallback on both product branches below.
                            SoftphoneInfo lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone == true).FirstOrDefault();

                            // For these two product IDs the choice is only the IsLyncSoftphone
                            // entry or, when there is none, the standard softphone.
                            if (usbDevice.ProductId == MONO_MS_PID || usbDevice.ProductId == DUO_MS_PID)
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
                                // For other products the order of preference is: an SDK softphone,
                                // then the IsLyncSoftphone entry when it is the host's only
                                // softphone, then the first host softphone not flagged
                                // IsLyncSoftphone. For example, a host list of [L
                                // (IsLyncSoftphone), B] with no SDK entry selects B.
                                SoftphoneInfo sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone == true).FirstOrDefault();

                                if (sdkSoftphone != null)
                                {
                                    spGuid = sdkSoftphone.Id;
                                }
                                else if (lyncSoftphone != null && softphones.Count == 1)
                                {
                                    spGuid = lyncSoftphone.Id;
                                }
                                else if (softphones.Count > 0)
                                {
                                    spGuid = Guid.Empty;
                                    foreach (SoftphoneInfo softphoneInfo in softphones)
                                    {
                                        if (softphoneInfo.IsLyncSoftphone == false)
                                        {
                                            spGuid = softphoneInfo.Id;
                                            break;
                                        }
                                    }

                                    // Only true when no non-Lync entry was found, because spGuid
                                    // is cleared before the loop.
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
                                    spGuid = standardSoftphoneGuid;
                                }
                            }

                            // Store new softphone guid on headset
                            device.SetParameter(Parameter.TargetSoftphoneGuid, spGuid.ToString());
                        }

                        // Expose available softphones to settings
                        List<string> preferredSoftphoneSettingGuidValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

                        var sp = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id));
                        // If spGuid matches no entry, the shown value falls back to index 0, which
                        // is always the standard softphone. The Setting's enabled flag is the one
                        // last set by UpdateSettingsFromDevice, and it stays false until that
                        // method reads TargetSoftphoneGuid.
                        string currentValueName = sp.FirstOrDefault() != null ? sp.FirstOrDefault().Name : availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, currentValueName));

                        // Force Update of UI
                        UpdateSettingsGroups();

                        // Convert from: Guid to: Legacy MMI Consumer Control Usages
                        if (device.IsParameterSupported(Parameter.SetProprietaryTelephonyControl))
                        {
                            // Set preferred softphone
                            device.SetParameter(Parameter.SetProprietaryTelephonyControl, ConvertSoftphoneGuidToProprietaryTelephonyControl(spGuid));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("EVOLVE 65: Exception during initialization of HID interface: " + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Fixed ID for the built-in standard softphone entry. It is the fallback wherever no
        /// matching softphone is found.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("CB909121-74E3-43EB-A364-C7307E6002F6");
        /// <summary>
        /// Product IDs compared against usbDevice.ProductId. The first two choose the softphone
        /// fallback rule and the "Yes" value of the compliance setting, and the last two mark
        /// power-off mode.
        /// </summary>
        private const int MONO_MS_PID = 0x030E;
        private const int DUO_MS_PID = 0x030C;
        private const int EVOLVE65_POWEROFF_MODE_DUO = 0x0311;
        private const int EVOLVE65_POWEROFF_MODE_MONO = 0x0310;
        private const string standardSoftphoneName = "Standard softphone";
        
        private const string productInfoGroupName = "Product Information";
        
        private const string audioDeviceName = "Windows audio device name (USB)";
        private const string audioDeviceNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
        private readonly Guid audioDeviceNameGuid = new Guid("EE9993AA-CC8F-4685-B7CA-E7B9ED854F26");

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("CF595847-7C42-4A80-9479-68F17521050E");

        private const string lyncCompliantName = "Optimized for Microsoft Lync (USB)";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private readonly Guid lyncCompliantGuid = new Guid("C03A5429-E9E4-4EF9-8CC3-70D2B0F18170");

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("483362B0-2116-43A2-B839-942A340DD3C1");

        private const string headsetGroupName = "Headset";

        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        private readonly Guid toneSettingGuid = new Guid("7F0AA969-3EE9-41E9-BD4E-D6ED7E23E75B");
        /// <summary>
        /// Order matters: the index into this array is the byte written to and read from the Tone
        /// parameter.
        /// </summary>
        private readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };

        private const string buttonSoundSettingName = "Button sounds";
        private const string buttonSoundSettingHelp = "When enabled, sounds will be played for headset actions and status.";
        private readonly Guid buttonSoundGuid = new Guid("35AB47CE-1D9E-4006-B404-BB0925FC2225");

        private const string enableMrtSettingName = "Mute reminder tone";
        private const string enableMrtSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private readonly Guid enableMrtGuid = new Guid("75C2E4B7-64E6-465B-93DE-6BA05FA860F7");

        private const string busyLightSettingName = "Busylight";
        private const string busyLightSettingHelp = "When enabled, the busylight on the headset will light up whenever there is an incoming call, or you are on a call.";
        private readonly Guid busyLightGuid = new Guid("F7D10103-3A38-45D7-8AF0-091F7927F507");

        private const string voiceControlSettingName = "Voice guidance";
        private const string voiceControlSettingHelp = "Voice guidance provides speech based information about headset state and can guide you through e.g. Bluetooth pairing.";
        private readonly Guid voiceControlGuid = new Guid("3F970AB4-558A-48A4-9B77-A7B78E85FF23");

        private const string autoRejectMobileSettingName = "Auto reject call";
        private const string autoRejectMobileSettingHelp = "When enabled, the headset will automatically reject the incoming call if you are busy on another call.";
        private readonly Guid autoRejectMobileGuid = new Guid("DB27D2E9-B970-451B-B160-A54D29307C22");

        private const string softphoneGroupName = "Softphone (PC)";


        private const string localRingtoneSettingName = "Ringtone in headset";
        private const string localRingtoneSettingHelp = "When enabled, a ringtone will be played by the headset for incoming calls. Enable this if your softphone does not play a ringtone.";
        private readonly Guid localRingtoneGuid = new Guid("263CE130-6DF6-4A66-9111-297D1E301661");

        private const string preferredSoftphoneSettingName = "Preferred softphone (USB)";
        private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";
        private readonly Guid preferredSoftphoneGuid = new Guid("CFD11B81-E0FC-4542-A3A1-4689D9729356");


        private const string mobilePhoneGroupName = "Mobile Phone";

        private const string pairedMobilePhoneSettingName = "Connected mobile phone";
        private const string pairedMobilePhoneSettingHelp = "Shows the name of the connected mobile phone, if available.";
        private readonly Guid pairedMobilePhoneGuid = new Guid("B0CBF537-F1F5-4772-AC0D-D6730B3433B5");
        private readonly Guid secondpairedMobilePhoneGuid = new Guid("52D663AD-F82B-4C3A-BF3D-69C4A4E2F613");

        /// <summary>
        /// The same device object is kept twice: as the base interface for parameter access, and as
        /// the USB interface, which is null when the device is not one. Many UI and reset decisions
        /// check usbDevice for null.
        /// </summary>
        private readonly IDeviceBase device;
        private readonly IDevice usbDevice;
        private readonly PluginDevice pluginDevice;

        /// <summary>
        /// Every GUID used by UpdateSettingsGroups must have an entry here, or the dictionary
        /// lookups there throw. The constructor therefore seeds all of them before its first
        /// rebuild.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// IDs edited through SetSetting but not yet written to the device. SetSetting adds each ID
        /// only once, and ApplySettings removes each ID after writing it.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        private readonly List<SoftphoneInfo> availableSoftphoneInfos;

        private bool isPasswordProtected;

        private SettingsGroup productInfoGroup;
        private SettingsGroup headsetGroup;
        /// <summary>
        /// Enabled flags for editable settings. They are false after construction and become the
        /// inverse of IsParameterProtected once UpdateSettingsFromDevice has read the matching
        /// parameter.
        /// </summary>
        private bool toneSettingEnabled;
        private bool buttonSoundSettingEnabled;
        private bool enableMrtSettingEnabled;
        private bool busyLightSettingEnabled;
        private bool voiceControlSettingEnabled;
        private bool autoRejectMobileSettingEnabled;

        private SettingsGroup softphoneGroup;
        private bool localRingtoneSettingEnabled;
        private bool preferredSoftphoneSettingEnabled;

        private SettingsGroup mobilePhoneGroup;

        /// <summary>
        /// Reads only the static product details from the device. Editable settings get placeholder
        /// values (first tone, switches off, standard softphone) until UpdateSettingsFromDevice is
        /// called.
        /// </summary>
        public Settings(IDeviceBase device, PluginDevice pluginDevice)
        {
            string skuNoValue = "N/A";
            string audioNameValue = "N/A";
            string partNumberValue = string.Empty;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();
            ProtectedParameterIds = new List<int>();
            this.device = device;
            this.pluginDevice = pluginDevice;

            // Null when the device does not implement the USB interface. In that case the
            // softphone choice, power-off checks, USB-only product details and reset are all
            // skipped.
            usbDevice = device as IDevice;

            // Add standard softphone as default
            availableSoftphoneInfos = new List<SoftphoneInfo> { new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };

            // A failure reading any product detail is logged, and the "N/A" or empty defaults
            // above are used for whatever was not read yet.
            try
            {
                if (!string.IsNullOrEmpty(pluginDevice.AudioName))
                {
                    audioNameValue = pluginDevice.AudioName;
                }

                var sku = device.GetStringParameter(Parameter.SkuNumberExtended);
                if(!string.IsNullOrEmpty(sku))
                {
                    skuNoValue = sku;
                }

                if (device.IsParameterSupported(Parameter.ApplicationVersion))
                {
                    byte[] applicationVersion = device.GetByteArrayParameter(Parameter.ApplicationVersion);
                    // The part number is derived from the application version only when none of
                    // its first three bytes equals 9. Otherwise it stays empty and the firmware
                    // line shows the version alone.
                    partNumberValue = applicationVersion[0] != 9 && applicationVersion[1] != 9 && applicationVersion[2] != 9 ? Utilities.GetValueAndServicePackString(applicationVersion) : string.Empty;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("EVOLVE 65: Constructor exception: " + ex);
            }

            deviceSettings[audioDeviceNameGuid] = new Setting(audioDeviceNameGuid, audioDeviceName, audioDeviceNameHelp, true, false, false, false, new StaticTextSettingValue(audioNameValue));
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(!string.IsNullOrEmpty(partNumberValue) ? string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), partNumberValue) : string.Format(device.FirmwareVersion.ToString(3))));
            // Shows "Yes" only for a USB device whose product ID is one of the two listed IDs.
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(usbDevice != null && (usbDevice.ProductId == MONO_MS_PID || usbDevice.ProductId == DUO_MS_PID) ? "Yes" : "No"));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNoValue));
            // The editable settings are created with the default false enabled flags, so they
            // appear disabled until the device is read.
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            deviceSettings[buttonSoundGuid] = new Setting(buttonSoundGuid, buttonSoundSettingName, buttonSoundSettingHelp, buttonSoundSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[enableMrtGuid] = new Setting(enableMrtGuid, enableMrtSettingName, enableMrtSettingHelp, enableMrtSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[busyLightGuid] = new Setting(busyLightGuid, busyLightSettingName, busyLightSettingHelp, busyLightSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp, voiceControlSettingEnabled, false, false, true, new BoolSettingValue(false));
            deviceSettings[autoRejectMobileGuid] = new Setting(autoRejectMobileGuid, autoRejectMobileSettingName, autoRejectMobileSettingHelp, autoRejectMobileSettingEnabled, false, false, true, new BoolSettingValue(false));
            
            List<string> preferredSoftphoneSettingGuidValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            deviceSettings[localRingtoneGuid] = new Setting(localRingtoneGuid, localRingtoneSettingName, localRingtoneSettingHelp, localRingtoneSettingEnabled, false, false, true, new BoolSettingValue(false));
            // At this point availableSoftphoneInfos holds only the standard softphone, so the list
            // has one name and it is selected.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(preferredSoftphoneSettingGuidValues), preferredSoftphoneSettingGuidValues[0]));
            deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, true, false, false, false, new StaticTextSettingValue("None"));
            // The second phone slot has no label or help text, and UpdateSettingsGroups adds it
            // only while a second name is known.
            deviceSettings[secondpairedMobilePhoneGuid] = new Setting(secondpairedMobilePhoneGuid, null, null, true, false, false, false, new StaticTextSettingValue(String.Empty));

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Writes each queued setting to its device parameter under the device lock and removes its
        /// ID as soon as that write is done. If a write throws, the exception is logged and
        /// rethrown, and the failed ID and every later ID stay queued, so the next call tries them
        /// again.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(String.Format("EVOLVE 65: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges())
            {
                return;
            }

            // With no device attached, nothing is written and the queued IDs are kept.
            if (pluginDevice.device == null)
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                try
                {
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        var tone = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        if (tone != null)
                        {
                            // Sends [0x01, index], where index is the position of the selected
                            // name in toneSettingValueNames. For example, "Treble" gives [0x01,
                            // 2].
                            int toneIndex = Array.FindIndex(tone.Values.ToArray(), i => i == tone.Value);
                            byte[] newtone = new byte[2];
                            newtone[0] = 0x01;
                            newtone[1] = (byte)toneIndex;
                            device.SetParameter(Parameter.Tone, newtone);
                        }

                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(buttonSoundGuid))
                    {
                        var tone = deviceSettings[buttonSoundGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            // UpdateSettingsFromDevice reads any value above 0 back as on, so on
                            // is written as 0xFF and off as 0.
                            device.SetParameter(Parameter.ButtonTones, tone.Value ? 0xFF : 0x00);
                        }

                        unwrittenSettingIds.Remove(buttonSoundGuid);
                    }

                    if (unwrittenSettingIds.Contains(enableMrtGuid))
                    {
                        var tone = deviceSettings[enableMrtGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            // On writes 0x14 and off writes 0. Reading back treats any value above
                            // 0 as enabled.
                            device.SetParameter(Parameter.MuteReminderTimeSeconds, tone.Value ? 0x14 : 0x00);
                        }

                        unwrittenSettingIds.Remove(enableMrtGuid);
                    }

                    if (unwrittenSettingIds.Contains(busyLightGuid))
                    {
                        var tone = deviceSettings[busyLightGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            device.SetParameter(Parameter.EnableBusylight, tone.Value);
                        }

                        unwrittenSettingIds.Remove(busyLightGuid);
                    }

                    if (unwrittenSettingIds.Contains(voiceControlGuid))
                    {
                        var tone = deviceSettings[voiceControlGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            device.SetParameter(Parameter.BluetoothVoicePrompts, tone.Value);
                        }

                        unwrittenSettingIds.Remove(voiceControlGuid);
                    }

                    if (unwrittenSettingIds.Contains(autoRejectMobileGuid))
                    {
                        var tone = deviceSettings[autoRejectMobileGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            device.SetParameter(Parameter.EnableRejectMobileCall, tone.Value);
                        }
                        unwrittenSettingIds.Remove(autoRejectMobileGuid);
                    }

                    if (unwrittenSettingIds.Contains(localRingtoneGuid))
                    {
                        var tone = deviceSettings[localRingtoneGuid].Value as BoolSettingValue;
                        if (tone != null)
                        {
                            device.SetParameter(Parameter.LocalRingtone, tone.Value);
                        }

                        unwrittenSettingIds.Remove(localRingtoneGuid);
                    }

                    // The list holds names, so the first softphone whose name equals the selection
                    // is used, and the standard softphone is used when no name matches.
                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;

						var newSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault();
						var newSoftphoneGuid = newSoftphoneInfo != null ? newSoftphoneInfo.Id : standardSoftphoneGuid;
                    
                        device.SetParameter(Parameter.TargetSoftphoneGuid, newSoftphoneGuid.ToString());
                        
                        // Convert from: Guid to: Standard MMI Consumer Control Usages
                        if (device.IsParameterSupported(Parameter.SetProprietaryTelephonyControl))
                        {
                            device.SetParameter(Parameter.SetProprietaryTelephonyControl, ConvertSoftphoneGuidToProprietaryTelephonyControl(newSoftphoneGuid));
                        }

                        // The focus is updated on the plugin device and the change is announced,
                        // so listeners see the new target softphone right after it is written.
                        pluginDevice.SoftphoneInFocus = newSoftphoneGuid;
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                        unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                    }
                    
                    Logger.Write(String.Format("EVOLVE 65: ApplySettings done -> NotifyPropertyChanged"));
                }
                catch (Exception ex)
                {
                    Logger.Write(String.Format("EVOLVE 65: ApplySettings exception: {0}", ex));
                    throw;
                }
            }
        }

        /// <summary>
        /// Only replaces the stored value and queues the ID. Nothing reaches the device until
        /// ApplySettings is called. Unknown IDs are logged and ignored. The enabled and protected
        /// flags are not checked here.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("EVOLVE 65: Change settings {0}", id));
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("EVOLVE 65: Setting {0} doesn't exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting device = deviceSettings[id];
            // Copies every field of the existing Setting except its value, so label, help and
            // protection state are kept across edits.
            deviceSettings[id] = new Setting(device.Id, device.Name, device.HelpText, device.Enabled, device.IsProtected, device.CanInvoke, device.IncludeInConfigurationFile, newValue);
            UpdateSettingsGroups();
        }

        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        /// <summary>
        /// Throws away all queued edits first, even when no device is attached, and then rebuilds
        /// every editable setting from the device's current values under the device lock.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("EVOLVE 65: UpdateSettingsFromDevice");
            unwrittenSettingIds.Clear();
            if (pluginDevice.device == null)
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                try
                {
                    // This must run before the IsParameterProtected calls below so that they see
                    // the current lock state.
                    CheckForPassword();

                    //Product
                    byte[] tone = device.GetByteArrayParameter(Parameter.Tone);
                    bool isProtected = IsParameterProtected(Parameter.Tone);
                    toneSettingEnabled = !isProtected;
                    // Byte 4 of the Tone parameter is used as the index into
                    // toneSettingValueNames. The same index is sent as byte 1 by ApplySettings.
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[tone[4]]));

                    int buttonTone = device.GetIntegerParameter(Parameter.ButtonTones);
                    isProtected = IsParameterProtected(Parameter.ButtonTones);
                    buttonSoundSettingEnabled = !isProtected;
                    deviceSettings[buttonSoundGuid] = new Setting(buttonSoundGuid, buttonSoundSettingName, buttonSoundSettingHelp, buttonSoundSettingEnabled, isProtected, false, true, new BoolSettingValue(buttonTone > 0));

                    int mrts = device.GetIntegerParameter(Parameter.MuteReminderTimeSeconds);
                    isProtected = IsParameterProtected(Parameter.MuteReminderTimeSeconds);
                    enableMrtSettingEnabled = !isProtected;
                    deviceSettings[enableMrtGuid] = new Setting(enableMrtGuid, enableMrtSettingName, enableMrtSettingHelp, enableMrtSettingEnabled, isProtected, false, true, new BoolSettingValue(mrts > 0));

                    bool bl = device.GetBooleanParameter(Parameter.EnableBusylight);
                    isProtected = IsParameterProtected(Parameter.EnableBusylight);
                    busyLightSettingEnabled = !isProtected;
                    deviceSettings[busyLightGuid] = new Setting(busyLightGuid, busyLightSettingName, busyLightSettingHelp, busyLightSettingEnabled, isProtected, false, true, new BoolSettingValue(bl));

                    bool vc = device.GetBooleanParameter(Parameter.BluetoothVoicePrompts);
                    isProtected = IsParameterProtected(Parameter.BluetoothVoicePrompts);
                    voiceControlSettingEnabled = !isProtected;
                    deviceSettings[voiceControlGuid] = new Setting(voiceControlGuid, voiceControlSettingName, voiceControlSettingHelp, voiceControlSettingEnabled, isProtected, false, true, new BoolSettingValue(vc));

                    bool rm = device.GetBooleanParameter(Parameter.EnableRejectMobileCall);
                    isProtected = IsParameterProtected(Parameter.EnableRejectMobileCall);
                    autoRejectMobileSettingEnabled = !isProtected;
                    deviceSettings[autoRejectMobileGuid] = new Setting(autoRejectMobileGuid, autoRejectMobileSettingName, autoRejectMobileSettingHelp, autoRejectMobileSettingEnabled, isProtected, false, true, new BoolSettingValue(rm));

                    // LocalRingtone and TargetSoftphoneGuid are optional parameters. When they are
                    // unsupported, their settings keep their previous values and enabled flags.
                    if (device.IsParameterSupported(Parameter.LocalRingtone))
                    {
                        bool localR = device.GetBooleanParameter(Parameter.LocalRingtone);
                        isProtected = IsParameterProtected(Parameter.LocalRingtone);
                        localRingtoneSettingEnabled = !isProtected;
                        deviceSettings[localRingtoneGuid] = new Setting(localRingtoneGuid, localRingtoneSettingName, localRingtoneSettingHelp, localRingtoneSettingEnabled, isProtected, false, true, new BoolSettingValue(localR));
                    }

                    if (device.IsParameterSupported(Parameter.TargetSoftphoneGuid))
                    {
                        // As in the AvailableSoftphones setter, an unparsable value is logged
                        // and spGuid stays Guid.Empty.
                        var guidAsString = device.GetStringParameter(Parameter.TargetSoftphoneGuid);
                        Guid spGuid = Guid.Empty;
                        try
                        {
                            spGuid = new Guid(guidAsString);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("EVOLVE 65: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                        }
                        List<string> preferredSoftphoneSettingGuidValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                        // Unlike the other editable settings, the preferred softphone is always
                        // enabled and never marked protected here.
                        preferredSoftphoneSettingEnabled = true;
                        var sp = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id));
                        string currentValueName = sp.FirstOrDefault() != null ? sp.FirstOrDefault().Name : availableSoftphoneInfos[0].Name;
                        deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, preferredSoftphoneSettingEnabled, false, false, true, new ListSettingValue(preferredSoftphoneSettingGuidValues, currentValueName));

                        // The focus change is announced only when the stored GUID differs, so
                        // repeated reads with no change raise no events.
                        if (pluginDevice.SoftphoneInFocus != spGuid)
                        {
                            pluginDevice.SoftphoneInFocus = spGuid;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                        }
                    }

                    if (device.IsParameterSupported(Parameter.PairedTelephoneDeviceName))
                    {
                        byte[] name = device.GetByteArrayParameter(Parameter.PairedTelephoneDeviceName);
                        // UpdateMobileName takes the device lock again. C# locks are reentrant for
                        // the same thread, so this nested call does not block.
                        UpdateMobileName(name);
                    }

                    Logger.Write(String.Format("EVOLVE 65: UpdateSettingsFromDevice done -> NotifyPropertyChanged"));
                }
                catch (Exception ex)
                {
                    // The rethrow skips the group rebuild below. The groups then keep showing the
                    // Setting objects from before this call, even though some entries in
                    // deviceSettings may already have been replaced.
                    Logger.Write(String.Format("EVOLVE 65: UpdateSettingsFromDevice exception: {0}", ex));
                    throw;
                }

                UpdateSettingsGroups();
            }
        }

        /// <summary>
        /// Only available with a USB device. The method triggers the device's reset, polls until
        /// the device reports it done, announces the change, and then reloads every setting from
        /// the device.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("EVOLVE 65: Resetting settings to default values");
            if (pluginDevice.device == null)
            {
                return;
            }

            if (usbDevice == null)
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                try
                {
                    // Set the Defaults
                    device.SetParameter(Parameter.ResetToDefaults, 1);

                    // Clear the preferred softphone
                    device.SetParameter(Parameter.TargetSoftphoneGuid, "00000000-0000-0000-0000-000000000000");

                    // Wait for reset done
                    try
                    {
                        // Polls every 500 ms and stops once ResetToDefaults reads as non-zero. Any
                        // exception while polling ends the wait without being logged.
                        do
                        {
                            Thread.Sleep(500);
                        } while (device.GetIntegerParameter(Parameter.ResetToDefaults) == 0);
                    }
                    catch (Exception)
                    {
                    }

                    pluginDevice.NotifyPropertyChanged("Settings");
                }
                catch (Exception ex)
                {
                    Logger.Write("EVOLVE 65: ResetSettingsToDefaultValues exception: " + ex.Message);
                    throw;
                }

                // This is called while still holding the device lock, and it takes the same lock
                // again on the same thread, which C# allows.
                UpdateSettingsFromDevice();
            }
        }

        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Input layout is [phone index, name length, UTF-8 name bytes...]. An empty name means
        /// that phone has gone. For example, with both slots free, [3, 5, "Phone"] fills slot 0
        /// with index 3, and a later [7, ...] fills slot 1. Then [3, 0] empties slot 0 and moves
        /// the index 7 phone into it. name must not be null.
        /// </summary>
        internal void UpdateMobileName(byte[] name)
        {
            if (name.Length <= 1)
            {
                return;
            }

            // The index is matched against the slots. A new index takes the first free slot, and
            // when both slots hold other indexes, indexInNameArray stays 255 and no case below
            // runs.
            int index = name[0];

            int nameSize = name[1];
            int indexInNameArray = 255;
            try
            {
                // If the length byte points past the end of the array, GetString throws. The
                // exception is caught below and logged, and the names stay unchanged.
                string s = System.Text.Encoding.UTF8.GetString(name, 2, nameSize);
                lock (pluginDevice.deviceAccessLock)
                {
                    if (mobileIndex[0] == index || mobileIndex[1] == index)
                    {
                        indexInNameArray = mobileIndex[0] == index ? 0 : 1;
                    }
                    else if (mobileIndex[0] == 255 || mobileIndex[1] == 255)
                    {
                        indexInNameArray = mobileIndex[0] == 255 ? 0 : 1;
                    }

                    switch (indexInNameArray)
                    {
                        case 0:
                            if (s.Length == 0)
                            {
                                // When slot 0 empties while slot 1 is in use, the second phone
                                // moves up, so the first setting always shows a phone whenever any
                                // is known.
                                if (mobileIndex[1] != 255)
                                {
                                    firstMobilePhoneName = secondMobilePhoneName;
                                    secondMobilePhoneName = string.Empty;
                                    mobileIndex[0] = mobileIndex[1];
                                    mobileIndex[1] = 255;
                                }
                                else
                                {
                                    // "None" is set as text, not an empty string, so the check
                                    // below still rewrites the first setting and the UI shows that
                                    // no phone is connected.
                                    firstMobilePhoneName = "None";
                                    mobileIndex[0] = 255;
                                }
                            }
                            else
                            {
                                firstMobilePhoneName = s;
                                mobileIndex[0] = index;
                            }
                            break;

                        case 1:
                            if (s.Length == 0)
                            {
                                secondMobilePhoneName = string.Empty;
                                mobileIndex[1] = 255;
                            }
                            else
                            {
                                secondMobilePhoneName = s;
                                mobileIndex[1] = index;
                            }
                            break;
                    }
                }

                // Settings are rewritten only for non-empty names. When the second name is
                // cleared, its setting keeps the old text, but UpdateSettingsGroups drops it
                // because it checks secondMobilePhoneName.
                if (!string.IsNullOrEmpty(firstMobilePhoneName))
                {
                    deviceSettings[pairedMobilePhoneGuid] = new Setting(pairedMobilePhoneGuid, pairedMobilePhoneSettingName, pairedMobilePhoneSettingHelp, true, false, false, false, new StaticTextSettingValue(firstMobilePhoneName));
                }

                if (!string.IsNullOrEmpty(secondMobilePhoneName))
                {
                    deviceSettings[secondpairedMobilePhoneGuid] = new Setting(secondpairedMobilePhoneGuid, null, null, true, false, false, false, new StaticTextSettingValue(secondMobilePhoneName));
                }
            }
            catch (Exception)
            {
                Logger.Write(" EVOLVE 65: Unable to set mobile phone name"); // No support or other error
            }

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Rebuilds the groups from the current deviceSettings entries. Every setting object is
        /// re-read, because the other methods replace Setting objects instead of changing them. The
        /// USB-only entries (preferred softphone, audio device name, compliance) and the mobile
        /// phone group are left out when there is no USB device or it is in power-off mode.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            List<Setting> headsetSettings = new List<Setting> { deviceSettings[toneSettingGuid], deviceSettings[voiceControlGuid], deviceSettings[enableMrtGuid], deviceSettings[busyLightGuid], deviceSettings[autoRejectMobileGuid], deviceSettings[buttonSoundGuid] };
            headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);

            List<Setting> softphoneSettings = new List<Setting>();

            if (usbDevice != null && !IsPowerOffMode())
            {
                softphoneSettings.Add(deviceSettings[preferredSoftphoneGuid]);
            }

            softphoneSettings.Add(deviceSettings[localRingtoneGuid]);
            
            softphoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);

            List<Setting> mobilePhoneSettings = new List<Setting>();
            mobilePhoneSettings.Add(deviceSettings[pairedMobilePhoneGuid]);

            if (!string.IsNullOrEmpty(secondMobilePhoneName))
            {
                mobilePhoneSettings.Add(deviceSettings[secondpairedMobilePhoneGuid]);
            }

            // In the skipped case mobilePhoneGroup is not rebuilt and keeps whatever value it had
            // before, which is null if it was never built.
            if (usbDevice != null && !IsPowerOffMode())
            {
                mobilePhoneGroup = new SettingsGroup(SettingsGroup.SharedGroupId5, mobilePhoneGroupName, null, false, mobilePhoneSettings);
            }

            List<Setting> productInfoSettings = new List<Setting>();

            if (usbDevice != null && !IsPowerOffMode())
            {
                productInfoSettings.Add(deviceSettings[audioDeviceNameGuid]);                
            }

            productInfoSettings.Add(deviceSettings[fwVersionGuid]);

            if (usbDevice != null && !IsPowerOffMode())
            {
                productInfoSettings.Add(deviceSettings[lyncCompliantGuid]);
            }
            
            productInfoSettings.Add(deviceSettings[skuNoGuid]);

            productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);
        }

        /// <summary>
        /// Returns false for the standard softphone and for the first IsLyncSoftphone entry, and
        /// true for every other GUID, including ones not in the list.
        /// </summary>
        private bool ConvertSoftphoneGuidToProprietaryTelephonyControl(Guid spGuid)
        {
            SoftphoneInfo lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone == true).FirstOrDefault();

            if (spGuid.Equals(standardSoftphoneGuid) || (lyncSoftphone != null && spGuid.Equals(lyncSoftphone.Id)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the flag first, then sets it if any byte of LockDevice is non-zero. If the read
        /// fails, the device is treated as unlocked.
        /// </summary>
        private void CheckForPassword()
        {
            isPasswordProtected = false;
            try
            {
                byte[] lockedFlag = device.GetByteArrayParameter(Parameter.LockDevice); 
                for (int i = 0; i < lockedFlag.Length; i++)
                {
                    if (lockedFlag[i] != 0)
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
        /// When the password lock is on, every parameter reports as protected, whatever
        /// ProtectedParameterIds holds.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return ProtectedParameterIds.Contains(parameterId) || isPasswordProtected;
        }

        /// <summary>
        /// Dereferences usbDevice, so callers must check it for null first, as every caller here
        /// does.
        /// </summary>
        private bool IsPowerOffMode()
        {
            return usbDevice.ProductId == EVOLVE65_POWEROFF_MODE_DUO || usbDevice.ProductId == EVOLVE65_POWEROFF_MODE_MONO;
        }

        /// <summary>
        /// Parameter IDs passed to the device's get and set calls.
        /// </summary>
        private static class Parameter
        {
            public const int SetProprietaryTelephonyControl = 2404;
            public const int ApplicationVersion = 3500;
            public const int PairedTelephoneDeviceName = 3509;
            public const int EnableBusylight = 4008;
            public const int BluetoothVoicePrompts = 4009;
            public const int EnableRejectMobileCall = 4013;
            public const int LockDevice = 5016;
            public const int ResetToDefaults = 5048;
            public const int SkuNumberExtended = 5050;
            public const int MuteReminderTimeSeconds = 5051;
            public const int LocalRingtone = 5061;
            public const int Tone = 5069;
            public const int ButtonTones = 5086;
            public const int TargetSoftphoneGuid = 10005;
        }
    }
}
