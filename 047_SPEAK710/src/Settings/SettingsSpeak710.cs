/*
 * Builds and manages a speakerphone's configurable settings as a dictionary of plugin setting
 * objects keyed by Guid. Each setting is resolved from an Autofac container and talks to the
 * device over a GN protocol channel at one destination address. The constructor registers the
 * settings, leaving out the softphone, audio-name and LyncCompliant ones when the identifier is
 * not a USB HID identifier or the product id is one of two power-off mode ids.
 * UpdateSettingsFromDevice reads the values and protection state, SetSetting stages changes, and
 * ApplySettings writes them, wrapping the ones that need config mode in a permission request and
 * an end command. SettingsGroups rebuilds four display groups from the dictionary on every read,
 * and UpdateSettingsDependencies recomputes which dependent settings are enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceSettingType.DeleteListSettingValue;
using GnProtocol;
using SettingsPersister;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Helpers;
using SPEAK710.Settings.AggregateSettings.PreferredSoftphone;
using SPEAK710.Settings.GnpFeature;
using SPEAK710.Settings.GnpSettings.AudioName;
using SPEAK710.Settings.GnpSettings.BluetoothName;
using SPEAK710.Settings.GnpSettings.ButtonConfiguration;
using SPEAK710.Settings.GnpSettings.FirmwareVersion;
using SPEAK710.Settings.GnpSettings.PairingList;
using SPEAK710.Settings.GnpSettings.SharedUse;
using SPEAK710.Settings.GnpSettings.SkuId;
using SPEAK710.Settings.GnpSettings.SoftphoneIntegration;
using SPEAK710.Settings.GnpSettings.SpeedDialNumber;
using SPEAK710.Settings.GnpSettings.VoiceGuidance;
using SPEAK710.Settings.HidSettings.LyncCompliant;
using SPEAK710.Settings.HidSettings.ProprietaryTelephony;
using SPEAK710.Settings.PluginSettingFramework;
using SPEAK710.Settings.SettingsProtection;
using UsbHidDeviceInterface;
using ISettingsPersister = SettingsPersister.ISettingsPersister;
using UsbHidDeviceIdentifier = DevicePluginInterface.UsbHidDeviceIdentifier;

namespace SPEAK710.Settings
{
    /// <summary>
    /// All the settings of SPEAK710(RC).
    /// </summary>
    public class SettingsSpeak710 : ISettingsSpeak710
    {
        private readonly ILogger logger;
        private readonly ISettingsProtectionHelper settingsProtectionHelper;
        /// <summary>
        /// Holds every registered setting, keyed by its DevicePluginSetting.Id. Registering a
        /// second setting with the same Id replaces the earlier one rather than throwing.
        /// </summary>
        private readonly Dictionary<Guid, IPluginSetting> deviceSettings;
        private readonly List<int> protectedParameterIds;
        private readonly IGnProtocol gnProtocol;
        /// <summary>
        /// Passed to every GN protocol read and write, both here and in the resolved settings, so
        /// all traffic goes to the same device address.
        /// </summary>
        private readonly byte gnpDestinationAddress;

        /// <summary>
        /// Null when the identifier passed in is not a UsbHidDeviceIdentifier. Together with
        /// isPowerOffModeDevice it gates the HID-only settings, the reset support and the softphone
        /// group.
        /// </summary>
        private readonly UsbHidDeviceIdentifier usbHidDeviceId;
        /// <summary>
        /// True for exactly two product ids. Such devices are treated like non-HID ones: they get
        /// no audio name, softphone or LyncCompliant settings and no reset support.
        /// </summary>
        private readonly bool isPowerOffModeDevice;

        private const string speakerphoneGroupName = "Speakerphone";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string buttonConfigurationGroupName = "Button Configuration";
        private const string productInfoGroupName = "Product Information";

        /// <summary>
        /// These four lists are created once and refilled in place by UpdateSettingsGroups. The
        /// same instances are handed to the SettingsGroup objects built in SettingsGroups.
        /// </summary>
        private List<Setting> speakerphoneSettings;
        private List<Setting> softphoneSettings;
        private List<Setting> buttonConfigurationSettings;
        private List<Setting> productInfoSettings;

        /// <summary>
        /// FirmwareVersion must be read before the softphone block, because
        /// SupportsSoftphoneIntegration compares against it. A failure in that version read is not
        /// caught here and escapes the constructor.
        /// </summary>
        public SettingsSpeak710(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;

            usbHidDeviceId = id as UsbHidDeviceIdentifier;
            isPowerOffModeDevice = usbHidDevice.ProductId == 0x2477 || usbHidDevice.ProductId == 0x247D;

            logger = IocContainer.Container.Resolve<ILogger>();
            // The helper receives the same protocol and address as the settings, so protection
            // checks and password checks query the same device.
            settingsProtectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>(new TypedParameter(typeof(ILogger), logger), new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));

            FirmwareVersion = GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);

            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                try
                {
                    // If this read fails the error is only logged, and AudioName stays null for
                    // the life of the object.
                    AudioName = GnpIdentAudioName.Read(gnProtocol, gnpDestinationAddress);
                }
                catch (Exception ex)
                {
                    this.logger.Write("SPEAK 710: error reading audio name: " + ex.Message);
                }
            }

            // The resulting XML path sits under the roaming application data folder. It is passed
            // to the persister as its string parameter, not used for logging here.
            var logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\SPEAK710_DeviceSettings.xml");
            var settingsPersister = IocContainer.Container.Resolve<ISettingsPersister>(new TypedParameter(typeof(string), logFilePath));

            deviceSettings = new Dictionary<Guid, IPluginSetting>();
            protectedParameterIds = new List<int>();

            //Clear all the collections
            speakerphoneSettings = new List<Setting>();
            buttonConfigurationSettings = new List<Setting>();
            softphoneSettings = new List<Setting>();
            productInfoSettings= new List<Setting>();

            // Each setting follows the same pattern: resolve it with the protocol and address,
            // view it as IPluginSetting to reach its Id and events, then store it in the
            // dictionary.
            var voiceGuidance = IocContainer.Container.Resolve<IVoiceGuidanceSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting voiceGuidanceSetting = voiceGuidance;
            deviceSettings[voiceGuidanceSetting.DevicePluginSetting.Id] = voiceGuidanceSetting;

            var sharedUse = IocContainer.Container.Resolve<ISharedUseSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting sharedUseSetting = sharedUse;
            deviceSettings[sharedUseSetting.DevicePluginSetting.Id] = sharedUseSetting;

            var pairingList = IocContainer.Container.Resolve<IPairingListSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting pairingListSetting = pairingList;
            deviceSettings[pairingListSetting.DevicePluginSetting.Id] = pairingListSetting;

            var bluetoothName = IocContainer.Container.Resolve<IBluetoothNameSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting bluetoothNameSetting = bluetoothName;
            // Subscribing keeps the BluetoothName property in step with later changes to this
            // setting.
            bluetoothNameSetting.SettingValueChanged += OnBluetoothNameChanged;
            deviceSettings[bluetoothNameSetting.DevicePluginSetting.Id] = bluetoothNameSetting;

            var buttonConfiguration = IocContainer.Container.Resolve<IButtonConfigurationSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting buttonConfigurationSetting = buttonConfiguration;
            deviceSettings[buttonConfigurationSetting.DevicePluginSetting.Id] = buttonConfigurationSetting;

            var speedDialNumber = IocContainer.Container.Resolve<ISpeedDialNumberSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting speedDialNumberSetting = speedDialNumber;
            deviceSettings[speedDialNumberSetting.DevicePluginSetting.Id] = speedDialNumberSetting;

            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                // Softphone integration is only registered for firmware 1.28.0 or later. Every
                // later lookup of it therefore returns null on older firmware.
                if (SupportsSoftphoneIntegration())
                {
                    var softphoneIntegration = IocContainer.Container.Resolve<ISoftphoneIntegrationSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                    IPluginSetting softphoneIntegrationSetting = softphoneIntegration;
                    deviceSettings[softphoneIntegrationSetting.DevicePluginSetting.Id] = softphoneIntegrationSetting;
                }

                // The proprietary telephony setting is not registered itself. It only feeds the
                // preferred softphone setting along with the persister and the HID device.
                var ptSetting = IocContainer.Container.Resolve<IProprietaryTelephonySetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

                var preferredSoftphone = IocContainer.Container.Resolve<IPreferredSoftphoneSetting>(
                    new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                    new TypedParameter(typeof(IProprietaryTelephonySetting), ptSetting),
                    new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                IPluginSetting preferredSoftphoneSetting = preferredSoftphone;
                // Changes to the preferred softphone update SoftphoneInFocus through
                // OnPreferredSoftphoneChanged.
                preferredSoftphoneSetting.SettingValueChanged += OnPreferredSoftphoneChanged;
                deviceSettings[preferredSoftphoneSetting.DevicePluginSetting.Id] = preferredSoftphoneSetting;
            }

            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                var audioName = IocContainer.Container.Resolve<IAudioNameSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                IPluginSetting audioNameSetting = audioName;
                deviceSettings[audioNameSetting.DevicePluginSetting.Id] = audioNameSetting;
            }

            var firmwareVersion = IocContainer.Container.Resolve<IFirmwareVersionSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting firmwareVersionSetting = firmwareVersion;
            deviceSettings[firmwareVersionSetting.DevicePluginSetting.Id] = firmwareVersionSetting;

            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                var lyncCompliant = IocContainer.Container.Resolve<ILyncCompliantSetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                IPluginSetting lyncCompliantSetting = lyncCompliant;
                deviceSettings[lyncCompliantSetting.DevicePluginSetting.Id] = lyncCompliantSetting;
            }

            var skuId = IocContainer.Container.Resolve<ISkuIdSetting>(new TypedParameter(typeof(IGnProtocol), this.gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            IPluginSetting skuIdSetting = skuId;
            deviceSettings[skuIdSetting.DevicePluginSetting.Id] = skuIdSetting;
        }

        public Version FirmwareVersion { get; }


        public string AudioName { get; }

        /// <summary>
        /// Forwards the list to the preferred softphone setting when one is registered. On devices
        /// without it, the value is dropped.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set => deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault()?.SetAvailableSoftphones(value);
        }

        public bool HasSettings => true;

        /// <summary>
        /// Stored only in the protection helper's XpressProtectedParameters, where
        /// IsSettingProtected can take it into account.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set => settingsProtectionHelper.XpressProtectedParameters = value;
        }

        /// <summary>
        /// Rebuilds the group lists on every get, so callers see the current dictionary and
        /// shared-use state. A group is left out only when its list is empty. For a non-HID device
        /// the softphone list is never filled, so that group is omitted. The speakerphone list
        /// counts null entries too, so it always has at least three entries and is always included.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                UpdateSettingsGroups();

                var settingsGroups = new List<SettingsGroup>();

                var speakerphone = new SettingsGroup(SettingsGroup.SharedGroupId0, speakerphoneGroupName, null, true, speakerphoneSettings);
                var softphone = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);
                var buttonConfiguration = new SettingsGroup(SettingsGroup.SharedGroupId3, buttonConfigurationGroupName, null, true, buttonConfigurationSettings);
                var productInfo = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);

                if (speakerphone.Settings.Count > 0)
                {
                    settingsGroups.Add(speakerphone);
                }

                if (softphone.Settings.Count > 0)
                {
                    settingsGroups.Add(softphone);
                }

                if (buttonConfiguration.Settings.Count > 0)
                {
                    settingsGroups.Add(buttonConfiguration);
                }

                if (productInfo.Settings.Count > 0)
                {
                    settingsGroups.Add(productInfo);
                }

                return new ReadOnlyCollection<SettingsGroup>(settingsGroups);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reset is offered only for HID devices that are not password protected and not
                // power-off mode ones.
                return usbHidDeviceId != null && !settingsProtectionHelper.IsDevicePasswordProtected && !isPowerOffModeDevice;
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion => true;

        /// <summary>
        /// Settings are split by RequiresConfigMode, and only those with unwritten values are
        /// taken. The normal ones are written first, then the config-mode ones inside a permission
        /// and end-config pair.
        /// </summary>
        public void ApplySettings()
        {
            //Denote settings where the updated value needs writing
            var normalSettings = deviceSettings.Values.Where(s => s.HasUnwrittenValue && !s.RequiresConfigMode).ToList();

            //Denote settings where the updated value needs writing
            var configSettings = deviceSettings.Values.Where(s => s.HasUnwrittenValue && s.RequiresConfigMode).ToList();

            var settingsToWrite = normalSettings.Count + configSettings.Count;
            logger.Write(String.Format("SPEAK 710: ApplySettings - {0} changed settings", settingsToWrite));

            // When nothing has changed, the method returns before any config-mode permission is
            // requested.
            if (settingsToWrite == 0)
            {
                return;
            }

            Exception writeSettingException = null;

            try
            {
                //Apply settings which can be applied in normal device mode
                foreach (var setting in normalSettings)
                {
                    // If one write throws, the remaining normal writes and every config-mode write
                    // are skipped. The exception then goes to the catch below.
                    setting.Write();
                }

                //Apply settings which require the device to be in config mode
                if (configSettings.Count > 0)
                {
                    // Writing config-mode settings only proceeds when the device grants
                    // permission. A refusal becomes the exception below, which is logged and
                    // rethrown like a write failure.
                    if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                    {
                        try
                        {
                            foreach (var deviceSetting in configSettings)
                            {
                                deviceSetting.Write();
                            }
                        }
                        finally
                        {
                            // This is reached whether or not the config-mode writes threw.
                            GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                        }
                    }
                    else
                    {
                        throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the permission refusal, is logged here and then passed
                // on to the caller after the try block.
                logger.Write("SPEAK 710: ApplySettings exception:" + ex.Message);
                writeSettingException = ex;
            }

            //Rethrow the exception, which was catched above
            if (writeSettingException != null)
            {
                throw writeSettingException; 
            }

        }

        public bool HasUnsavedChanges()
        {
            // True as soon as any registered setting, including the hidden pairing list, still has
            // a value that ApplySettings has not written.
            var settingsWithChanges = deviceSettings.Values.Where(s => s.HasUnwrittenValue).ToList();

            return settingsWithChanges.Count > 0;
        }

        public void Invoke(Guid id)
        {
            // Matches on each setting's own Id rather than the dictionary key. An unknown id does
            // nothing.
            var setting = deviceSettings.Values.FirstOrDefault(s => s.Id == id);
            setting?.Invoke();
        }

        /// <summary>
        /// Resets the settings on the device to the default values
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            logger.Write("SPEAK 710: Resetting settings to default values");

            // Per-setting resets run first, for those that support it. The device-wide reset
            // feature is sent afterwards over the same protocol and address.
            var settingsParametersToReset = deviceSettings.Values.Where(s => s.SupportsResetSetting).ToList();

            foreach (var setting in settingsParametersToReset)
            {
                setting.ResetToDefaultValue();
            }

            ResetSettingsToDefaultValuesFeature.Reset(gnProtocol, gnpDestinationAddress, logger);
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            logger.Write(string.Format("SPEAK 710: Change setting {0}", id));

            // Unknown ids are logged and ignored, and dependencies are then not recomputed.
            if (!deviceSettings.ContainsKey(id))
            {
                logger.Write(string.Format("SPEAK 710: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            var updatedSetting = deviceSettings[id];
            updatedSetting?.SetValue(newValue);

            // Recomputing dependencies lets a new button configuration or softphone-integration
            // value immediately enable or disable the speed dial and preferred softphone settings.
            UpdateSettingsDependencies();
        }

        public void UpdateSettingsFromDevice()
        {
            logger.Write("SPEAK 710: UpdateSettingsFromDevice");

            try
            {
                // The password state is refreshed before the loop so that the per-setting
                // IsSettingProtected calls below see the device's current protection.
                settingsProtectionHelper.CheckForPassword();

                foreach (var deviceSetting in deviceSettings.Values)
                {
                    try
                    {
                        // Pairling list is not shown in RC
                        // It is required only as dependency on Shared Use 
                        if (deviceSetting is IPairingListSetting)
                        {
                            // The pairing list is never read on its own in this loop. It is only
                            // read or cleared through the shared-use branch below.
                            continue;
                        }

                        // A failing read is caught per setting below. That setting is disabled,
                        // the error is logged and the loop continues with the next one.
                        var value = deviceSetting.Read();

                        if (deviceSetting is IBluetoothNameSetting)
                        {
                            // The value just read goes through the same handlers as the change
                            // events, so BluetoothName and SoftphoneInFocus reflect the device
                            // after a read.
                            OnBluetoothNameChanged(deviceSetting, value);
                        }
                        else if (deviceSetting is IPreferredSoftphoneSetting)
                        {
                            OnPreferredSoftphoneChanged(deviceSetting, value);
                        }
                        else if (deviceSetting is ISharedUseSetting)
                        {
                            IPluginSetting firstParingListSetting = deviceSettings.Values.OfType<IPairingListSetting>().FirstOrDefault();
                            // Uses the setting's stored value as a BoolSettingValue rather than
                            // the returned value. When true, the pairing list is set to an empty
                            // list; when false, it is re-read from the device.
                            if (((BoolSettingValue)(deviceSetting.DevicePluginSetting.Value)).Value)
                            {
                                firstParingListSetting?.SetValue(new DeleteListSettingValue(new List<string>(), null));
                            }
                            else
                            {
                                firstParingListSetting?.Read();
                            }
                        }

                        // Read-only settings keep their enabled state. Writable ones are marked
                        // protected and disabled exactly when the helper reports them protected.
                        if (!deviceSetting.IsReadOnly)
                        {
                            var isProtected = settingsProtectionHelper.IsSettingProtected(deviceSetting);
                            deviceSetting.SetProtected(isProtected);
                            deviceSetting.SetEnabled(!(isProtected));
                        }
                    }                    
                    catch (Exception ex)
                    {
                        deviceSetting.SetEnabled(false);
                        logger.Write(String.Format("SPEAK 710: UpdateSettingsFromDevice exception. Could not read {0}: ", deviceSetting.DevicePluginSetting.Name) + ex.Message);
                    }
                }

                // Runs once after all reads. Failures here or in CheckForPassword are logged and
                // rethrown by the outer catch, unlike per-setting read failures.
                UpdateSettingsDependencies();
            }
            catch (Exception ex)
            {
                logger.Write("SPEAK 710: UpdateSettingsFromDevice exception:" + ex.Message);
                throw;
            }
        }

        public string BluetoothName { get; set; }

        public Guid SoftphoneInFocus { get; set; }

        /// <summary>
        /// Entries come from FirstOrDefault with null propagation, so a setting that is not
        /// registered adds a null entry rather than being skipped.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            //Speakerphone Settings
            speakerphoneSettings.Clear();

            speakerphoneSettings.Add(deviceSettings.Values.OfType<IVoiceGuidanceSetting>().FirstOrDefault()?.DevicePluginSetting);

            var sharedUseSetting = deviceSettings.Values.OfType<ISharedUseSetting>().FirstOrDefault();
            var isShared = sharedUseSetting?.DevicePluginSetting.Value;
            speakerphoneSettings.Add(sharedUseSetting?.DevicePluginSetting);

            var pairingList = deviceSettings.Values.OfType<IPairingListSetting>().FirstOrDefault()?.DevicePluginSetting;
            bool? shared = (isShared as BoolSettingValue)?.Value;
            // Shows the pairing list when shared use is true with an unwritten change, or false
            // with none. For example, a value read as false and left unchanged shows it. A value
            // read as true and left unchanged hides it. A missing shared-use setting leaves shared
            // null and hides it without dereferencing sharedUseSetting.
            if (shared != null && ((bool)shared && sharedUseSetting.HasUnwrittenValue ||
                (!((bool)shared) && !sharedUseSetting.HasUnwrittenValue)))
            {
                speakerphoneSettings.Add(pairingList);
            }

            speakerphoneSettings.Add(deviceSettings.Values.OfType<IBluetoothNameSetting>().FirstOrDefault()?.DevicePluginSetting);

            //Softphone Settings
            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                // The softphone list is cleared and filled only for HID non-power-off devices. For
                // other devices it stays empty, and SettingsGroups omits the group.
                softphoneSettings.Clear();

                if (SupportsSoftphoneIntegration())
                {
                    softphoneSettings.Add(deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>().FirstOrDefault()?.DevicePluginSetting);
                }
                softphoneSettings.Add(deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault()?.DevicePluginSetting);

            }

            //Button Configuration settings
            buttonConfigurationSettings.Clear();

            buttonConfigurationSettings.Add(deviceSettings.Values.OfType<IButtonConfigurationSetting>().FirstOrDefault()?.DevicePluginSetting);
            buttonConfigurationSettings.Add(deviceSettings.Values.OfType<ISpeedDialNumberSetting>().FirstOrDefault()?.DevicePluginSetting);

            //Produt Info settings
            productInfoSettings.Clear();

            productInfoSettings.Add(deviceSettings.Values.OfType<IFirmwareVersionSetting>().FirstOrDefault()?.DevicePluginSetting);
            productInfoSettings.Add(deviceSettings.Values.OfType<ISkuIdSetting>().FirstOrDefault()?.DevicePluginSetting);

            if (usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                // The inserts depend on the two adds above. Starting from [firmware, sku],
                // inserting audio name at 0 gives [audio name, firmware, sku]. Inserting
                // LyncCompliant at 2 then gives [audio name, firmware, LyncCompliant, sku].
                productInfoSettings.Insert(0, deviceSettings.Values.OfType<IAudioNameSetting>().FirstOrDefault()?.DevicePluginSetting);
                productInfoSettings.Insert(2, deviceSettings.Values.OfType<ILyncCompliantSetting>().FirstOrDefault()?.DevicePluginSetting);
            }
        }

        /// <summary>
        /// Enables the speed dial only when it is unprotected and the button configuration's value
        /// equals the second entry of its Values list. Values must therefore have at least two
        /// entries. When no button configuration is registered, both sides are null and compare
        /// equal, so only protection decides.
        /// </summary>
        private void UpdateSettingsDependencies()
        {
            var buttonConfigValue = deviceSettings.Values.OfType<IButtonConfigurationSetting>().FirstOrDefault()?.DevicePluginSetting.Value as ListSettingValue;
            var speedDialSetting = deviceSettings.Values.OfType<ISpeedDialNumberSetting>().FirstOrDefault();
            speedDialSetting?.SetEnabled(!settingsProtectionHelper.IsSettingProtected(speedDialSetting) && buttonConfigValue?.Value == buttonConfigValue?.Values[1]);


            var softphoneIntegrationSetting = deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>().FirstOrDefault();
            // Softphone integration exists only for HID, non-power-off devices on firmware 1.28.0
            // or later. In that case the preferred softphone was registered in the same
            // constructor branch.
            if (softphoneIntegrationSetting != null)
            {
                var isEnabled = (bool?)(softphoneIntegrationSetting?.DevicePluginSetting.Value as BoolSettingValue)?.Value;
                var preferredSoftphoneSetting = deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault();
                var settings = new List<IPluginSetting>
                {
                    preferredSoftphoneSetting
                };

                foreach (var setting in settings)
                {
                    var isProtected = settingsProtectionHelper.IsSettingProtected(setting);
                    // A missing or non-bool integration value counts as false. The preferred
                    // softphone is then disabled whatever its protection state.
                    setting.SetEnabled((isEnabled ?? false) && !isProtected);
                }
            }
        }

        private void OnBluetoothNameChanged(object sender, IBaseSettingValue value)
        {
            // The value must be a TextSettingValue; any other type makes the cast throw.
            var name = (TextSettingValue)value;
            BluetoothName = name.Value;
        }

        private void OnPreferredSoftphoneChanged(object sender, IBaseSettingValue value)
        {
            // The sender must be the preferred softphone setting itself, because it converts the
            // selected list entry's name into the Guid stored in SoftphoneInFocus.
            var service = (IPreferredSoftphoneSetting)sender;
            var softphone = (ListSettingValue)value;
            SoftphoneInFocus = service.ConvertNameToGuid(softphone.Value);
        }

        private bool SupportsSoftphoneIntegration()
        {
            return ((FirmwareVersion >= new Version("1.28.0")));
        }

    }
}
