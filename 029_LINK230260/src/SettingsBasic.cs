/*
 * Presents a headset's tone, SafeTone, exposure-limit and name-tag parameters as editable
 * settings, plus read-only product information, and writes changes back to the device. The
 * constructor fills deviceSettings with first-entry values and builds the groups.
 * UpdateSettingsFromDevice then reads the device under pluginDevice.deviceAccessLock and replaces
 * each editable Setting. SetSetting only swaps the cached Setting and queues its id in
 * unwrittenSettingIds, and ApplySettings writes each queued id and then dequeues it. Each Setting
 * is replaced rather than mutated, so UpdateSettingsGroups must run after every change for the
 * groups to show it.
 */
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace LINK230_260
{
    internal class SettingsBasic : SettingsBase
    {
        #region Members
        /// <summary>
        /// All parameter reads and writes go through this reference, while the null check before
        /// each locked operation looks at pluginDevice.device instead.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Supplies deviceAccessLock, which serializes device access across the update, reset and
        /// apply paths, and receives the "Settings" change notification after a reset.
        /// </summary>
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Holds the current Setting for each id. Entries are replaced wholesale, and the groups
        /// must be rebuilt after any replacement to show it.
        /// </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// Holds the ids changed by SetSetting but not yet written, each at most once.
        /// UpdateSettingsFromDevice clears it and ApplySettings drains it.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        /// <summary>
        /// Set by CheckForPassword on each device read. When true, every parameter counts as
        /// protected and reset support is turned off.
        /// </summary>
        private bool isPasswordProtected;

        //Device parameters
        private const int audioNameParameterId = 4;
        private const int partNumberParameterId = 5050;
        private const int audioToneParameterId = 5009;
        private const int safeToneParameterId = 5004;
        private const int intelliToneLevel3LimitsParameterId = 5080;
        private const int australianAcousticGuidelineLimitsParameterId = 4016;
        private const int assetTagParameterId = 4021;
        private const int factoryResetParameterId = 5048;
        private const int bootloaderSharedSecretHashParameterId = 5016;

        /// <summary>
        /// These are the raw SafeTone values for the second and third list entries; ApplySettings
        /// writes raw 0 for the first entry. UpdateSettingsFromDevice turns 3 into index 1 and 5
        /// into index 2.
        /// </summary>
        private const int safeToneAutoAdjust = 3;
        private const int safeToneAustralian = 5;

        //Product Info
        private const string productInfoGroupName = "Product Information";
        /// <summary>
        /// Rebuilt by UpdateSettingsGroups and listed second in SettingsGroups.
        /// </summary>
        private SettingsGroup productInfoGroup;

        private const string audioNameName = "Windows audio device name";
        private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        private const string fwVersionName = "Firmware version";
        private const string fwVersionHelp = "The current firmware version in this device.";

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

        private const string skuNoName = "Part number";
        private const string skuNoHelp = "Stock keeping unit number.";

        /// <summary>
        /// These fixed ids are the keys in deviceSettings and the values callers pass to
        /// SetSetting.
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("B65D076F-D622-44B6-A36C-849A6254CEE3");

        private readonly Guid audioNameGuid = new Guid("EFDCEB2F-FB1A-42A6-A740-12EF845BF3E8");
        private readonly Guid fwVersionGuid = new Guid("170A34E1-83D0-45BA-9D22-7A1CB12EA214");
        private readonly Guid lyncCompliantGuid = new Guid("4591BAFC-DD00-44D3-9110-A5B7712FBEF6");
        private readonly Guid skuNoGuid = new Guid("1140AEF0-F29F-4134-89F5-EDE44A5BC716");

        //Asset tag
        private const int assetTagMinLengthInBytes = 0;
        /// <summary>
        /// The byte-length limits, pattern and message are handed to each TextSettingValue built
        /// for the name tag, both at construction and after a device read.
        /// </summary>
        private const int assetTagMaxLengthInBytes = 55;
        private const string assetTagRegex = "";
        private const string assetTagRegexErrorMessage = "";

        private const string assetTagSettingName = "Name tag";
        private const string assetTagSettingHelp = "Assign a name to your product so it can be recognized.";
        /// <summary>
        /// Starts false, so the name tag is disabled until UpdateSettingsFromDevice finds it
        /// unprotected.
        /// </summary>
        private bool assetTagEnabled;

        private Guid assetTagGuid = new Guid("04947168-F55F-42C5-8660-D90F9205F97C");
        /// <summary>
        /// This is the minimum firmware for the name tag. The same comparison in the constructor,
        /// UpdateSettingsGroups and UpdateSettingsFromDevice decides whether the tag exists in
        /// deviceSettings and in the product group.
        /// </summary>
        private readonly Version assetTagFirmwareVersion = new Version("1.5.0");

        //General group
        private const string generalGroupName = "General";

        private SettingsGroup generalGroup;
        private readonly Guid generalGroupGuid = new Guid("4F77F360-F430-4258-8922-6275F7D46941");

        private const string toneSettingName = "Tone setting";
        private const string toneSettingHelp = "Select an audio preference for all sounds.";
        /// <summary>
        /// Like the other Enabled flags, this is false until the first device read, so the General
        /// settings created in the constructor start disabled.
        /// </summary>
        private bool toneSettingEnabled;
        private readonly Guid toneSettingGuid = new Guid("23736B89-B7F6-4C0E-AB3C-C60E849186DA");
        /// <summary>
        /// The list position is the device value: indexes 0, 1 and 2 are written as the raw
        /// parameter and read back as the index.
        /// </summary>
        private readonly string[] toneSettingValueNames = { "Normal", "Bass", "Treble" };

        private const string safeToneName = "Audio protection (SafeTone)";
        private const string safeToneHelp = "The headset will always protect you against sound spikes. You can select to also let the headset auto adjust the volume level, to limit your daily exposure to audio.";
        private bool safeToneEnabled;
        private readonly Guid safeToneGuid = new Guid("7E32F34E-D1E5-474D-87C5-67EA2096BFD6");
        /// <summary>
        /// Indexes 1 and 2 match the raw values safeToneAutoAdjust and safeToneAustralian, and each
        /// enables its own limit setting.
        /// </summary>
        private readonly string[] safeToneValueNames = { "Basic PeakStop protection against sound spikes", "IntelliTone average daily audio exposure", "Australian acoustic safety guideline (G.616)" };

        private const string intelliToneLevel3LimitsName = "IntelliTone average daily audio exposure limit";
        private const string intelliToneLevel3LimitsHelp = "Select an IntelliTone average daily audio exposure dB limit.";
        private bool intelliToneLevel3LimitsEnabled;
        private readonly Guid intelliToneLevel3LimitsGuid = new Guid("5435DE66-4549-43EA-96CA-29E63309C0B1");
        /// <summary>
        /// Entries are 3 dB apart starting at 79 dB, so index i maps to raw 79 + 3 * i; for example
        /// "88 dB" is index 3 and raw 88.
        /// </summary>
        private readonly string[] intelliToneLevel3LimitsValueNames = { "79 dB", "82 dB", "85 dB", "88 dB", "91 dB" };

        private const string intelliToneLevel5LimitsName = "Australian acoustic safety guideline (G.616) limit";
        private const string intelliToneLevel5LimitsHelp = "Select an Australian acoustic guideline (G.616) dB limit.";
        private bool intelliToneLevel5LimitsEnabled;
        private readonly Guid intelliToneLevel5LimitsGuid = new Guid("548A57B7-0B71-4612-A764-7CCBE63D1C2E");
        /// <summary>
        /// Uses the same 79 + 3 * i mapping as the IntelliTone limits, but with only three entries.
        /// </summary>
        private readonly string[] intelliToneLevel5LimitsValueNames = { "79 dB", "82 dB", "85 dB" };
        #endregion

        #region Constructor
        public SettingsBasic(IDevice device, PluginDevice pluginDevice)
        {
            // These are shown if the reads below throw; an empty part number also falls back to
            // "N/A".
            string skuNo = "N/A";
            string audioName = "N/A";

            this.device = device;
            this.pluginDevice = pluginDevice;

            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            this.ProtectedParameterIds = new List<int>();

            // A failed read is logged and swallowed so construction still succeeds. If only the
            // part-number read throws, the audio name already read is kept.
            try
            {
                audioName = device.GetStringParameter(audioNameParameterId);
                string skuNoTemp = device.GetStringParameter(partNumberParameterId);
                if (!string.IsNullOrEmpty(skuNoTemp))
                {
                    skuNo = skuNoTemp;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("LINK 230: SettingsBasic constructor exception: " + ex);
            }

            //Device info
            deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(audioName));
            // Product information is static text built once here, and UpdateSettingsFromDevice
            // never rebuilds these entries. ToString(3) shows major.minor.build, for example
            // 1.5.0.
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue((device.IsLyncCompliant ? "Yes" : "No")));
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(skuNo));

            //General
            deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, false, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[0]));
            // These General entries start on the first list entry with Enabled false, since the
            // flags are unset until UpdateSettingsFromDevice replaces them with device values.
            deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneName, safeToneHelp, safeToneEnabled, false, false, true, new ListSettingValue(new List<string>(safeToneValueNames), safeToneValueNames[0]));
            deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), intelliToneLevel3LimitsValueNames[0]));
            deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, false, false, true, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), intelliToneLevel5LimitsValueNames[0]));

            //Show the asset tag only if the firmware ia at least V1.5.0
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                // Because SetSetting ignores ids missing from deviceSettings, older firmware never
                // queues a name-tag write.
                deviceSettings[assetTagGuid] = new Setting(assetTagGuid, assetTagSettingName, assetTagSettingHelp, assetTagEnabled, false, false, true, new TextSettingValue("", assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
            }

            // The groups must exist before SettingsGroups is read, so they are built from these
            // initial entries.
            UpdateSettingsGroups();
        }
        #endregion

        #region Public
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return true; } }

        public override bool HasSettings { get { return true; } }

        /// <summary>
        /// Reflects the last CheckForPassword result, so it is true before the first device read.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues { get { return !isPasswordProtected; } }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Returns a new collection on each read, with the general group first. It holds
                // whichever Setting objects the last UpdateSettingsGroups captured.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { generalGroup, productInfoGroup });
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// Recreates both groups from the current deviceSettings entries. A group built earlier
        /// keeps showing old values until this runs. When the name tag is present, it comes first
        /// in the product group.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            generalGroup = new SettingsGroup(generalGroupGuid, generalGroupName, null, true, new List<Setting>() { deviceSettings[toneSettingGuid], deviceSettings[safeToneGuid], deviceSettings[intelliToneLevel3LimitsGuid], deviceSettings[intelliToneLevel5LimitsGuid] });

            List<Setting> productInfoSettings = new List<Setting>();
            if (device.FirmwareVersion >= assetTagFirmwareVersion)
            {
                productInfoSettings.Add(deviceSettings[assetTagGuid]);
            }
            productInfoSettings.AddRange(new List<Setting>() { deviceSettings[audioNameGuid], deviceSettings[fwVersionGuid], deviceSettings[lyncCompliantGuid], deviceSettings[skuNoGuid] });
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, productInfoSettings);
        }

        /// <summary>
        /// Re-reads all editable parameters and rebuilds their settings. Pending SetSetting changes
        /// are discarded, because unwrittenSettingIds is cleared first, even if the device turns
        /// out to be absent.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("LINK 230: UpdateSettingsFromDevice");

            unwrittenSettingIds.Clear();

            // Serializes device access with ResetSettingsToDefaultValues and ApplySettings.
            // Returning early when there is no device leaves the settings and groups as they were.
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                // Must run before the IsParameterProtected calls below, which read
                // isPasswordProtected.
                CheckForPassword();

                try
                {
                    bool isProtected;

                    //General
                    int toneSetting = device.GetIntegerParameter(audioToneParameterId);
                    // The raw tone value is used directly as the list index, so 0, 1 and 2 select
                    // Normal, Bass and Treble; any other value throws and is logged and rethrown
                    // below.
                    isProtected = IsParameterProtected(audioToneParameterId);
                    toneSettingEnabled = !isProtected;
                    deviceSettings[toneSettingGuid] = new Setting(toneSettingGuid, toneSettingName, toneSettingHelp, toneSettingEnabled, isProtected, false, true, new ListSettingValue(new List<string>(toneSettingValueNames), toneSettingValueNames[toneSetting]));

                    int safeToneSetting = device.GetIntegerParameter(safeToneParameterId);
                    // Converts the raw SafeTone value to a list index: 3 gives 1, 5 gives 2, and
                    // any other value is used unchanged, so raw 0 gives 0.
                    if (safeToneSetting == safeToneAutoAdjust)
                    {
                        safeToneSetting = 1;
                    }
                    else if (safeToneSetting == safeToneAustralian)
                    {
                        safeToneSetting = 2;
                    }
                    isProtected = IsParameterProtected(safeToneParameterId);
                    safeToneEnabled = !isProtected;
                    deviceSettings[safeToneGuid] = new Setting(safeToneGuid, safeToneName, safeToneHelp, safeToneEnabled, isProtected, false, true, new ListSettingValue(new List<string>(safeToneValueNames), safeToneValueNames[safeToneSetting]));

                    int intelliToneLevel3LimitsSetting = device.GetIntegerParameter(intelliToneLevel3LimitsParameterId);
                    isProtected = IsParameterProtected(intelliToneLevel3LimitsParameterId);
                    // The IntelliTone limit is editable only when SafeTone is at index 1 and the
                    // parameter is unprotected. SetSetting applies the same rule when SafeTone
                    // changes.
                    intelliToneLevel3LimitsEnabled = safeToneSetting == 1 && !isProtected;
                    // (raw - 79) / 3 gives the index; for example raw 85 gives (85 - 79) / 3 = 2,
                    // which is "85 dB". Integer division truncates, so raw 80 also gives 0.
                    deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, isProtected, false, true, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), intelliToneLevel3LimitsValueNames[(intelliToneLevel3LimitsSetting - 79) / 3]));

                    int intelliToneLevel5LimitsSetting = device.GetIntegerParameter(australianAcousticGuidelineLimitsParameterId);
                    isProtected = IsParameterProtected(australianAcousticGuidelineLimitsParameterId);
                    // Editable only when SafeTone is at index 2. The raw value maps to an index
                    // the same way, so raw 82 gives 1.
                    intelliToneLevel5LimitsEnabled = safeToneSetting == 2 && !isProtected;
                    deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, isProtected, false, true, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), intelliToneLevel5LimitsValueNames[(intelliToneLevel5LimitsSetting - 79) / 3]));

                    //Asset tag
                    if (device.FirmwareVersion >= assetTagFirmwareVersion)
                    {
                        // Read only for firmware 1.5.0 or later, matching the constructor's
                        // condition, so the entry being replaced exists.
                        var assetTag = device.GetStringParameter(assetTagParameterId);
                        isProtected = IsParameterProtected(assetTagParameterId);
                        assetTagEnabled = !isProtected;
                        deviceSettings[assetTagGuid] = new Setting(assetTagGuid, assetTagSettingName, assetTagSettingHelp, assetTagEnabled, isProtected, false, true, new TextSettingValue((string)assetTag, assetTagMinLengthInBytes, assetTagMaxLengthInBytes, assetTagRegex, assetTagRegexErrorMessage));
                    }
                }
                catch (Exception ex)
                {
                    // A failed read or an out-of-range index aborts the update after logging.
                    // Settings already replaced keep their new values, but UpdateSettingsGroups is
                    // skipped.
                    Logger.Write($"LINK 230: UpdateSettingsFromDevice exception: {ex}");
                    throw;
                }
            }

            // Runs only after a successful read, so the groups pick up the replaced Setting
            // objects.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Writes the factory reset parameter, waits for the device to finish, then re-reads
        /// everything. UpdateSettingsFromDevice re-enters deviceAccessLock, which a C# lock allows
        /// on the same thread.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("LINK 230: Resetting settings to default values");
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                try
                {
                    // Starts the reset by setting the parameter to 1.
                    device.SetParameter(factoryResetParameterId, 1);

                    // Note: The headset is NOT restarted, so we must wait until the reset is done, before we continue.
                    try
                    {
                        // Polls every 500 ms until the same parameter reads non-zero. If a read
                        // throws, the wait ends silently and the method goes on to notify.
                        do
                        {
                            System.Threading.Thread.Sleep(500);
                        } while (device.GetIntegerParameter(factoryResetParameterId) == 0);
                    }
                    catch (Exception)
                    {
                    }

                    // Raised before the settings are re-read, while the lock is still held.
                    pluginDevice.NotifyPropertyChanged("Settings");
                }
                catch (Exception ex)
                {
                    Logger.Write("LINK 230: ResetSettingsToDefaultValues exception: " + ex.Message);
                    throw;
                }

                // Refreshes the settings and clears pending changes after the reset. It is skipped
                // when the reset write throws, because that exception is rethrown above.
                this.UpdateSettingsFromDevice();
            }
        }

        public override bool HasUnsavedChanges()
        {
            // True from the first SetSetting on a known id until ApplySettings writes it or
            // UpdateSettingsFromDevice clears the list.
            return (unwrittenSettingIds.Count > 0);
        }

        public override void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Writes each pending setting in a fixed order and removes its id only after its write
        /// returns. If a write throws, that id and any later ones stay pending, and the exception
        /// is rethrown.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(string.Format("LINK 230: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            // Returns before taking the lock when nothing is pending. A missing device also
            // returns, leaving the ids pending.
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
                    //General
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue toneSetting = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        // The position of the chosen name in the list is the raw tone value, so
                        // "Bass" writes 1.
                        int index = Array.FindIndex(toneSetting.Values.ToArray(), i => i == toneSetting.Value);
                        device.SetParameter(audioToneParameterId, index);
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }

                    if (unwrittenSettingIds.Contains(safeToneGuid))
                    {
                        ListSettingValue safeToneSetting = deviceSettings[safeToneGuid].Value as ListSettingValue;
                        int index = 0;
                        // The second list name writes 3 and the third writes 5; anything else,
                        // including the first name, writes raw 0.
                        if (safeToneSetting.Value == safeToneSetting.Values[1])
                        {
                            index = safeToneAutoAdjust;
                        }
                        else if (safeToneSetting.Value == safeToneSetting.Values[2])
                        {
                            index = safeToneAustralian;
                        }
                        device.SetParameter(safeToneParameterId, index);
                        unwrittenSettingIds.Remove(safeToneGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel3LimitsGuid))
                    {
                        ListSettingValue intelliTone = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                        int index = Array.FindIndex(intelliTone.Values.ToArray(), x => x == intelliTone.Value);

                        // Converts the index back to raw dB, so index 2 writes 79 + 2 * 3 = 85.
                        device.SetParameter(intelliToneLevel3LimitsParameterId, 79 + (index * 3));
                        unwrittenSettingIds.Remove(intelliToneLevel3LimitsGuid);
                    }

                    if (unwrittenSettingIds.Contains(intelliToneLevel5LimitsGuid))
                    {
                        ListSettingValue australianAcoustic = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                        int index = Array.FindIndex(australianAcoustic.Values.ToArray(), x => x == australianAcoustic.Value);

                        // Uses the same mapping, so "82 dB" is index 1 and writes 82.
                        device.SetParameter(australianAcousticGuidelineLimitsParameterId, 79 + (index * 3));
                        unwrittenSettingIds.Remove(intelliToneLevel5LimitsGuid);
                    }

                    //Asset tag
                    if (unwrittenSettingIds.Contains(assetTagGuid))
                    {
                        TextSettingValue assetTagSetting = deviceSettings[assetTagGuid].Value as TextSettingValue;
                        // The string value is written directly as the parameter.
                        device.SetParameter(assetTagParameterId, assetTagSetting.Value);
                        unwrittenSettingIds.Remove(assetTagGuid);
                    }
                }
                catch (Exception verificationException)
                {
                    Logger.Write(string.Format("LINK 230: ApplySettings exception: {0}", verificationException));
                    throw;
                }
            }
        }

        /// <summary>
        /// Records a change locally without touching the device. The cached Setting is replaced
        /// with one carrying newValue, the id is queued once for ApplySettings, and the groups are
        /// rebuilt. Unknown ids are logged and ignored.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("LINK 230: Change setting {0}", id));

            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(string.Format("LINK 230: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }

            Setting setting = deviceSettings[id];
            // Keeps every attribute of the old Setting, including Enabled and IsProtected, and
            // swaps only the value.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);

            // A SafeTone change also re-evaluates which limit setting is editable, so the UI
            // reflects it before ApplySettings runs. The limits keep their chosen values and are
            // not queued for writing.
            if (id == safeToneGuid)
            {
                var safeToneSetting = newValue as ListSettingValue;

                // Protection comes from the last CheckForPassword result and
                // ProtectedParameterIds, with no new device read.
                bool isProtected = IsParameterProtected(intelliToneLevel3LimitsParameterId);
                intelliToneLevel3LimitsEnabled = safeToneSetting.Value == safeToneSetting.Values[1] && !isProtected;
                ListSettingValue intelliToneLevel3Value = deviceSettings[intelliToneLevel3LimitsGuid].Value as ListSettingValue;
                // IncludeInConfigurationFile is copied from the SafeTone setting, not from the
                // limit setting being rebuilt.
                deviceSettings[intelliToneLevel3LimitsGuid] = new Setting(intelliToneLevel3LimitsGuid, intelliToneLevel3LimitsName, intelliToneLevel3LimitsHelp, intelliToneLevel3LimitsEnabled, isProtected, false, setting.IncludeInConfigurationFile, new ListSettingValue(new List<string>(intelliToneLevel3LimitsValueNames), intelliToneLevel3Value.Value));

                isProtected = IsParameterProtected(australianAcousticGuidelineLimitsParameterId);
                intelliToneLevel5LimitsEnabled = safeToneSetting.Value == safeToneSetting.Values[2] && !isProtected;
                ListSettingValue intelliToneLevel5Value = deviceSettings[intelliToneLevel5LimitsGuid].Value as ListSettingValue;
                deviceSettings[intelliToneLevel5LimitsGuid] = new Setting(intelliToneLevel5LimitsGuid, intelliToneLevel5LimitsName, intelliToneLevel5LimitsHelp, intelliToneLevel5LimitsEnabled, isProtected, false, setting.IncludeInConfigurationFile, new ListSettingValue(new List<string>(intelliToneLevel5LimitsValueNames), intelliToneLevel5Value.Value));
            }

            UpdateSettingsGroups();
        }

        /// <summary>
        /// Check if the device is password protected - if so, disable the "Restore Default Settings" button
        /// </summary>
        private void CheckForPassword()
        {
            // Reset to false before reading, so a failed read leaves the device treated as not
            // password protected.
            isPasswordProtected = false;
            try
            {
                var hashValues = device.GetByteArrayParameter(bootloaderSharedSecretHashParameterId);
                // Any non-zero byte in the returned array sets the flag, and the loop stops at the
                // first one.
                foreach (var hashValue in hashValues)
                {
                    if (hashValue != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                //Ignore
            }
        }

        private bool IsParameterProtected(int parameterId)
        {
            // True for every parameter once the device is password protected; otherwise true only
            // for ids listed in ProtectedParameterIds.
            return isPasswordProtected || ProtectedParameterIds.Contains(parameterId);
        }
        #endregion
    }
}
