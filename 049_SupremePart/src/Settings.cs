/*
 * Exposes a headset's settings as two groups: a product information group with the firmware
 * version and part number as static text, and a headset group with the sound profile, the noise
 * cancellation level and, from firmware 4.19.0, the mute reminder tone. The constructor fills a
 * dictionary keyed by setting GUID with defaults and builds the groups. UpdateSettingsFromDevice
 * then replaces the editable entries with values read from device parameters. SetSetting stores a
 * new value and records its GUID as pending, and ApplySettings writes each pending value to its
 * parameter. Every dictionary change is followed by UpdateSettingsGroups, because a Setting is
 * replaced rather than modified and the groups hold the Setting objects themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DeviceApi;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Supreme_Part
{
    /// <summary>
    /// For device <b>08</b>
    /// </summary>
    class Settings : SettingsBase
    {
        /// <summary>
        /// Display names and help texts shown for each group and setting.
        /// </summary>
        const string productInfoGroupName = "Product Information";
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";

        const string headsetGroupName = "Headset";
        const string soundSettingName = "Sound profile";
        const string soundSettingHelp = "This setting enables you to adjust the headset sound to suit your personal preferences or needs.";
        const string enableMrtSettingName = "Mute reminder tone";
        const string enableMrtSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        const string ancSettingName = "Active noise cancellation level";
        const string ancSettingHelp = "Controls the active noise cancellation level.";
        private readonly IDeviceBase device;
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Fixed GUIDs key each setting in the dictionary and the pending list; SetSetting ignores
        /// any GUID not among them.
        /// </summary>
        private readonly Guid fwVersionGuid = new Guid("CD6F0D76-7263-4863-BCCC-FFA301E44BC3");
        private readonly Guid skuNoGuid = new Guid("C616CF83-5D8B-4A36-955A-F985CAB65E1E");
        private readonly Guid soundSettingGuid = new Guid("6DAE3BE2-3BC5-4E78-A001-1CB34A7E333F");
        /// <summary>
        /// Order matters: a name's position is the value read from and written to the device, so
        /// Office is 0, Car 1 and Outdoor 2.
        /// </summary>
        private readonly string[] soundSettingValueNames = { "Office", "Car", "Outdoor" };
        private readonly Guid enableMrtGuid = new Guid("49F2976A-8462-462C-A455-A818AC22974A");
        private readonly Guid ancSettingGuid = new Guid("68D48C99-6E69-4813-A4E7-1F1434DB4E7A");
        /// <summary>
        /// Position 0 to 9 is the device value; only the end entries carry a label beside the
        /// number.
        /// </summary>
        private readonly string[] ancSettingValueNames = { "0(Off)", "1", "2", "3", "4", "5", "6", "7", "8", "9(Maximum)" };
        private readonly Dictionary<Guid, Setting> deviceSettings;
        /// <summary>
        /// GUIDs changed through SetSetting and not yet written; each appears at most once, and
        /// HasUnsavedChanges and ApplySettings are driven by it.
        /// </summary>
        private readonly List<Guid> unwrittenSettingIds;
        SettingsGroup productInfoGroup;
        SettingsGroup headsetGroup;
        /// <summary>
        /// These stay false until UpdateSettingsFromDevice reads the parameter, so the defaults
        /// built in the constructor are disabled.
        /// </summary>
        private bool soundSettingEnabled;
        private bool enableMrtSettingEnabled;
        private bool ancSettingEnabled;



        /// <summary>
        /// Constructor. Create an instance of this class.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="pluginDevice">The plugin device instance.</param>
        public Settings(IDeviceBase device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;

            this.deviceSettings = new Dictionary<Guid, Setting>();
            this.unwrittenSettingIds = new List<Guid>();

            // Starts empty, so no parameter counts as protected until a caller assigns a list
            // before reading from the device.
            this.ProtectedParameterIds = new List<int>();

            // Get ID defining the hardware variant.
            var skuNo = "N/A";  // Default value

            // A failed or empty read of parameter 5050 leaves the part number as N/A instead of
            // failing construction.
            try
            {
                string skuIn = device.GetStringParameter(5050);
                if (!String.IsNullOrEmpty(skuIn))
                {
                    skuNo = skuIn;
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Supreme: Exception reading static texts in constructor: " + ex);
                // If exception in default value no problem.
            }

            // Product information group
            this.deviceSettings[this.fwVersionGuid] = new Setting(
                id: this.fwVersionGuid,
                name: fwVersionName,
                helpText: fwVersionHelp,
                enabled: true,
                isProtected: false,
                canInvoke: false,
                includeInConfigurationFile: false,  // The firmwareversion is not part of the configfile, so do not serialize it.
                baseSettingValue: new StaticTextSettingValue(device.FirmwareVersion.ToString(3)));

            this.deviceSettings[this.skuNoGuid] = new Setting(
                id: skuNoGuid,
                name: skuNoName,
                helpText: skuNoHelp,
                enabled: true,
                isProtected: false,
                canInvoke: false,
                includeInConfigurationFile: false,  // The partnumber does not need to be serialized.
                baseSettingValue: new StaticTextSettingValue(skuNo));

            // Defaults before the first device read are Office, level 0 and tone off, each
            // disabled.
            this.deviceSettings[this.soundSettingGuid] = new Setting(
                id: this.soundSettingGuid,
                name: soundSettingName,
                helpText: soundSettingHelp,
                enabled: this.soundSettingEnabled,
                isProtected: false,
                canInvoke: false,
                includeInConfigurationFile: true,
                baseSettingValue: new ListSettingValue(new List<string>(this.soundSettingValueNames), this.soundSettingValueNames[0]));

            this.deviceSettings[this.ancSettingGuid] = new Setting(
                id: this.ancSettingGuid,
                name: ancSettingName,
                helpText: ancSettingHelp,
                enabled: this.ancSettingEnabled,
                isProtected: false,
                canInvoke: false,
                includeInConfigurationFile: true,
                baseSettingValue: new ListSettingValue(new List<string>(this.ancSettingValueNames), this.ancSettingValueNames[0]));

            // The tone entry exists on every firmware, although UpdateSettingsGroups lists it only
            // from 4.19.0.
            this.deviceSettings[this.enableMrtGuid] = new Setting(
                id: this.enableMrtGuid,
                name: enableMrtSettingName,
                helpText: enableMrtSettingHelp,
                enabled: this.enableMrtSettingEnabled,
                isProtected: false,
                canInvoke: false,
                includeInConfigurationFile: true,
                baseSettingValue: new BoolSettingValue(false));


            // Builds the groups now, so SettingsGroups has content before any device read.
            this.UpdateSettingsGroups();
        }



        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Builds a new collection on each call, with the headset group first, from the
                // groups last rebuilt by UpdateSettingsGroups.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() 
                            { 
                                this.headsetGroup,
                                this.productInfoGroup,
                            });
            }
        }


        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("Supreme: UpdateSettingsFromDevice");
            // Any value set but not yet applied is discarded, and the settings below are
            // overwritten with what the device holds.
            this.unwrittenSettingIds.Clear();  // New round of settings. Don't remember those already set.
            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    // With no device, the existing settings are kept and the groups are still
                    // rebuilt.
                    if (pluginDevice.device != null)
                    {
                        // The byte at offset 4 is the position in soundSettingValueNames, so 2
                        // selects Outdoor; a byte past the list raises an exception that is logged
                        // and rethrown below.
                        byte[] rawData = this.device.GetByteArrayParameter(5069);
                        // A protected parameter is shown read only: its setting is disabled and
                        // flagged protected.
                        bool isProtected = this.ProtectedParameterIds.Contains(5069);
                        this.soundSettingEnabled = !isProtected;
                        this.deviceSettings[this.soundSettingGuid] = new Setting(
                            id: this.soundSettingGuid,
                            name: soundSettingName,
                            helpText: soundSettingHelp,
                            enabled: this.soundSettingEnabled,
                            isProtected: isProtected,
                            canInvoke: false,
                            includeInConfigurationFile: true,
                            baseSettingValue: new ListSettingValue(new List<string>(this.soundSettingValueNames), this.soundSettingValueNames[rawData[4]]));

                        // Here offset 3 holds the level, so a byte of 9 selects 9(Maximum).
                        rawData = this.device.GetByteArrayParameter(5068);
                        isProtected = this.ProtectedParameterIds.Contains(5068);
                        this.ancSettingEnabled = !isProtected;
                        this.deviceSettings[this.ancSettingGuid] = new Setting(
                            id: this.ancSettingGuid,
                            name: ancSettingName,
                            helpText: ancSettingHelp,
                            enabled: this.ancSettingEnabled,
                            isProtected: isProtected,
                            canInvoke: false,
                            includeInConfigurationFile: true,
                            baseSettingValue: new ListSettingValue(new List<string>(this.ancSettingValueNames), this.ancSettingValueNames[rawData[3]]));
                        
                        // The tone is read only for firmware 4.19.0 or later, as in
                        // UpdateSettingsGroups; on 4.18.9 the constructor default stays.
                        if (device.FirmwareVersion.CompareTo(new Version(4, 19, 0)) >= 0)
                        {
                            int mrtValue = this.device.GetIntegerParameter(5051);
                            isProtected = this.ProtectedParameterIds.Contains(5051);
                            this.enableMrtSettingEnabled = !isProtected;
                            // Any positive value counts as on, so the 0x14 that ApplySettings
                            // writes reads back as true.
                            this.deviceSettings[this.enableMrtGuid] = new Setting(
                                id: this.enableMrtGuid,
                                name: enableMrtSettingName,
                                helpText: enableMrtSettingHelp,
                                enabled: this.enableMrtSettingEnabled,
                                isProtected: isProtected,
                                canInvoke: false,
                                includeInConfigurationFile: true,
                                baseSettingValue: new BoolSettingValue(mrtValue > 0));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write($"Supreme: UpdateSettingsFromDevice exception: {ex}");
                // Rethrowing skips the rebuild below, so entries already replaced in the
                // dictionary stay out of the groups until the next rebuild.
                throw;
            }

            this.UpdateSettingsGroups();
        }


        public override bool HasUnsavedChanges()
        {
            // True while any GUID recorded by SetSetting is still pending.
            var ret = this.unwrittenSettingIds.Count > 0;
            return ret;
        }


        /// <summary>
        /// Does nothing; all five settings are created with canInvoke false.
        /// </summary>
        public override void Invoke(Guid id)
        {
        }


        public override void ApplySettings()
        {
            Logger.Write($"Supreme: ApplySettings - {this.unwrittenSettingIds.Count} changed settings");
            // With nothing to write, the device lock is not taken.
            if (!this.HasUnsavedChanges())
            {
                return;
            }
            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    // Without a device nothing is written and the pending GUIDs remain, so
                    // HasUnsavedChanges stays true.
                    if (pluginDevice.device != null)
                    {
                        if (this.unwrittenSettingIds.Contains(this.soundSettingGuid))
                        {
                            if (this.deviceSettings[this.soundSettingGuid].Value is ListSettingValue lsv)
                            {
                                // The selected text's position is sent after a 0x01 byte; choosing
                                // Car gives index 1 and writes {0x01, 0x01}.
                                int index = lsv.Values.IndexOf(lsv.Value);
                                byte[] data = { 0x01, (byte)index };
                                this.device.SetParameter(5069, data);
                            }
                            // Each GUID is removed once its own step ends, so if a later write
                            // throws, earlier ones are not sent again on the next call.
                            this.unwrittenSettingIds.Remove(this.soundSettingGuid);
                        }
                        if (this.unwrittenSettingIds.Contains(this.ancSettingGuid))
                        {
                            if (this.deviceSettings[this.ancSettingGuid].Value is ListSettingValue lsv)
                            {
                                int index = lsv.Values.IndexOf(lsv.Value);
                                // Unlike the sound profile, only the index byte is sent, so level
                                // 5 writes {0x05}.
                                byte[] data = { (byte)index };
                                this.device.SetParameter(5068, data);
                            }
                            this.unwrittenSettingIds.Remove(this.ancSettingGuid);
                        }
                        if (this.unwrittenSettingIds.Contains(this.enableMrtGuid))
                        {
                            var bsv = this.deviceSettings[this.enableMrtGuid].Value as BoolSettingValue;
                            // On is written as 0x14; off, or a value of another type, is written
                            // as 0.
                            this.device.SetParameter(5051, bsv != null && bsv.Value ? 0x14 : 0);
                            this.unwrittenSettingIds.Remove(this.enableMrtGuid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write($"Supreme: ApplySettings exception: {ex}");
                throw;
            }
        }


        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // An unknown GUID is logged and ignored, and nothing is marked pending.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write($"Supreme: Setting '{id}' does not exist in the plugin");
                return;
            }

            // Each GUID is kept once however often it is set; the latest value wins.
            if (!this.unwrittenSettingIds.Contains(id))
            {
                this.unwrittenSettingIds.Add(id);
            }
            var setting = deviceSettings[id];
            // The metadata, including the enabled and protected flags, is copied from the current
            // entry and only the value changes; the rebuild puts the new object into the groups.
            deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);
            this.UpdateSettingsGroups();
        }


        public override List<int> ProtectedParameterIds
        {
            get;
            set;
        }


        /// <summary>
        /// No reset support is reported, and ResetSettingsToDefaultValues keeps the empty base
        /// implementation.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return false;
            }
        }


        /// <summary>
        /// Update the condition settings of settings (enabled/complete).
        /// </summary>
        private void UpdateSettingsGroups()
        {
            // Rebuilt from the dictionary on each call, so the groups hold the current Setting
            // objects.
            var values = new List<Setting>() {
                this.deviceSettings[this.soundSettingGuid],
                this.deviceSettings[this.ancSettingGuid]
            };
            // Same check as in UpdateSettingsFromDevice: firmware 4.19.2 lists the tone and 4.18.9
            // does not.
            if (device.FirmwareVersion.CompareTo(new Version(4, 19, 0)) >= 0)
            {
                values.Add(this.deviceSettings[this.enableMrtGuid]);
            }
            this.headsetGroup = new SettingsGroup(
                SettingsGroup.SharedGroupId0, 
                headsetGroupName, 
                null,
                true,
                values);

            this.productInfoGroup = new SettingsGroup(
                SettingsGroup.SharedGroupId2, 
                productInfoGroupName, 
                null, 
                false,
                new List<Setting>()
                {
                    this.deviceSettings[this.fwVersionGuid],
                    this.deviceSettings[this.skuNoGuid]
                });
        }
    }
}
