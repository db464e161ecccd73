/*
 * Builds and holds the settings for one connected headset, keyed by each setting's Id, and hands
 * them to the host as ordered display groups. The constructor reads the firmware version first and
 * then registers settings under conditions: some only from firmware 1.24.0 on, others only when
 * the identifier is a UsbHidDeviceIdentifier and the product id is not 0x2467.
 * UpdateSettingsFromDevice reads every setting and applies password protection, SetSetting stages
 * a new value, and ApplySettings writes staged values, wrapping those that need config mode in a
 * permission check and an end-config-mode write. After every read or change,
 * UpdateSettingsDependencies enables or disables the softphone settings that depend on softphone
 * integration.
 */
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Helpers;
using EVOLVE75_Part.Settings.AggregateSettings.PreferredSoftphone;
using EVOLVE75_Part.Settings.GnpFeature;
using EVOLVE75_Part.Settings.GnpSettings.AudioName;
using EVOLVE75_Part.Settings.GnpSettings.AudioProtection;
using EVOLVE75_Part.Settings.GnpSettings.AutoRejectMobileCall;
using EVOLVE75_Part.Settings.GnpSettings.BusyLight;
using EVOLVE75_Part.Settings.GnpSettings.ButtonSounds;
using EVOLVE75_Part.Settings.GnpSettings.FirmwareVersion;
using EVOLVE75_Part.Settings.GnpSettings.MuteReminderTone;
using EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone;
using EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone2;
using EVOLVE75_Part.Settings.GnpSettings.SideTone;
using EVOLVE75_Part.Settings.GnpSettings.BluetoothName;
using EVOLVE75_Part.Settings.GnpSettings.SkuId;
using EVOLVE75_Part.Settings.GnpSettings.SoftphoneIntegration;
using EVOLVE75_Part.Settings.GnpSettings.EnableRingtoneInSoftphone;
using EVOLVE75_Part.Settings.GnpSettings.ToneSetting;
using EVOLVE75_Part.Settings.GnpSettings.UsbAudio;
using EVOLVE75_Part.Settings.GnpSettings.VoiceGuidance;
using EVOLVE75_Part.Settings.HidSettings.LyncCompliant;
using EVOLVE75_Part.Settings.HidSettings.ProprietaryTelephony;
using EVOLVE75_Part.Settings.PluginSettingFramework;
using EVOLVE75_Part.Settings.SettingsProtection;
using GnProtocol;
using SettingsPersister;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.Settings
{
    public class SettingsEvolve75 : ISettingsEvolve75
    {
        private readonly ILogger logger;
        private readonly ISettingsProtectionHelper settingsProtectionHelper;
        /// <summary>
        /// Registry of every setting this instance manages, keyed by DevicePluginSetting.Id; a
        /// second setting with the same Id would replace the first. All reads, writes, resets,
        /// group building and lookups by type go through this dictionary.
        /// </summary>
        private readonly Dictionary<Guid, IPluginSetting> deviceSettings;
        private readonly IGnProtocol gnProtocol;
        private readonly byte gnpDestinationAddress;
        private readonly UsbHidDeviceIdentifier usbHidDeviceId;
        /// <summary>
        /// True for product id 0x2467; such devices, like connections whose identifier is not a
        /// UsbHidDeviceIdentifier, get none of the settings registered inside the matching if
        /// blocks below.
        /// </summary>
        private readonly bool isPowerOffModeDevice;
        private const string speakerphoneGroupName = "Headset";
        private const string softphoneGroupName = "Softphone (PC)";
        private const string mobilePhoneGroupName = "Mobile Phone";
        private const string productInfoGroupName = "Product Information";
        /// <summary>
        /// Reused lists that UpdateSettingsGroups clears and refills on each read of SettingsGroups
        /// before they are passed to the groups.
        /// </summary>
        private List<Setting> headsetSettings;
        private List<Setting> softphoneSettings;
        private List<Setting> mobilePhoneSettings;
        private List<Setting> productInfoSettings;

        /// <summary>
        /// Display order is not set here but in UpdateSettingsGroups, which finds each setting by
        /// interface type; the conditions in the two methods must stay in step.
        /// </summary>
        public SettingsEvolve75(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol,
            byte gnpDestinationAddress)
        {
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;
            // The as cast yields null for any other identifier type, which turns off the
            // USB-HID-only settings below and reset support instead of throwing.
            this.usbHidDeviceId = id as UsbHidDeviceIdentifier;
            this.isPowerOffModeDevice = usbHidDevice.ProductId == 0x2467;
            this.logger = IocContainer.Container.Resolve<ILogger>();
            // The protection helper gets the same protocol and destination address as the
            // settings, so it addresses the same device they read and write.
            this.settingsProtectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>(
                new TypedParameter(typeof(ILogger), this.logger),
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            // Read before any setting is registered, because IsServiceRelease1 compares against it
            // to decide which extra headset settings exist.
            FirmwareVersion = GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);
            var userFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Fenlario\\Direct\\EVOLVE75_DeviceSettings.xml");
            // Only the preferred-softphone setting is given this persister, which is built on a
            // per-user file under the application-data folder.
            var settingsPersister = IocContainer.Container.Resolve<ISettingsPersister>(
                new TypedParameter(typeof(string), userFolderPath)
            );
            this.deviceSettings = new Dictionary<Guid, IPluginSetting>();
            this.headsetSettings = new List<Setting>();
            this.softphoneSettings = new List<Setting>();
            this.mobilePhoneSettings = new List<Setting>();
            this.productInfoSettings = new List<Setting>();

            // Speakerphone
            var toneSetting = IocContainer.Container.Resolve<IToneSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            // Each protocol-based setting is resolved with the same protocol and address and
            // stored under its own Id; the settings below follow the same pattern.
            this.deviceSettings[toneSetting.DevicePluginSetting.Id] = toneSetting;

            var buttonSoundsSetting = IocContainer.Container.Resolve<IButtonSoundsSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[buttonSoundsSetting.DevicePluginSetting.Id] = buttonSoundsSetting;

            var muteReminderToneSetting = IocContainer.Container.Resolve<IMuteReminderToneSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[muteReminderToneSetting.DevicePluginSetting.Id] = muteReminderToneSetting;

            var busyLightSetting = IocContainer.Container.Resolve<IBusyLightSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[busyLightSetting.DevicePluginSetting.Id] = busyLightSetting;

            var voiceGuidanceSetting = IocContainer.Container.Resolve<IVoiceGuidanceSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[voiceGuidanceSetting.DevicePluginSetting.Id] = voiceGuidanceSetting;

            var autoRejectMobileCallSetting = IocContainer.Container.Resolve<IAutoRejectMobileCallSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[autoRejectMobileCallSetting.DevicePluginSetting.Id] = autoRejectMobileCallSetting;

            // Firmware 1.24.0 or later adds three headset settings; the same check in
            // UpdateSettingsGroups places them in the display list.
            if (IsServiceRelease1())
            {
                var audioProtectionSetting = IocContainer.Container.Resolve<IAudioProtectionSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this.deviceSettings[audioProtectionSetting.DevicePluginSetting.Id] = audioProtectionSetting;

                var sideToneSetting = IocContainer.Container.Resolve<ISideToneSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this.deviceSettings[sideToneSetting.DevicePluginSetting.Id] = sideToneSetting;

                var bluetoothNameSetting = IocContainer.Container.Resolve<IBluetoothNameSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                // The handler copies the name into BluetoothName whenever this setting raises
                // SettingValueChanged.
                bluetoothNameSetting.SettingValueChanged += OnBluetoothNameChanged;
                this.deviceSettings[bluetoothNameSetting.DevicePluginSetting.Id] = bluetoothNameSetting;
            }

            // Softphone
            var usbAudioSetting = IocContainer.Container.Resolve<IUsbAudioSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[usbAudioSetting.DevicePluginSetting.Id] = usbAudioSetting;

            // Softphone integration, ringtone-in-softphone and preferred softphone need a USB HID
            // identifier and a product id other than 0x2467.
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                var softphoneIntegrationSetting = IocContainer.Container.Resolve<ISoftphoneIntegrationSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this.deviceSettings[softphoneIntegrationSetting.DevicePluginSetting.Id] =
                    softphoneIntegrationSetting;

                var enableRingtoneInSoftphone =
                    IocContainer.Container.Resolve<IEnableRingtoneInSoftphoneSetting>(
                        new TypedParameter(typeof(IGnProtocol), gnProtocol),
                        new TypedParameter(typeof(byte), gnpDestinationAddress));
                this.deviceSettings[enableRingtoneInSoftphone.DevicePluginSetting.Id] = enableRingtoneInSoftphone;

                // This setting is not stored in the dictionary; it is only handed to the
                // preferred-softphone setting together with the persister and the HID device.
                var proprietaryTelephonySetting =
                    IocContainer.Container.Resolve<IProprietaryTelephonySetting>(
                        new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                var preferredSoftphoneSetting = IocContainer.Container.Resolve<IPreferredSoftphoneSetting>(
                    new TypedParameter(typeof(ISettingsPersister), settingsPersister),
                    new TypedParameter(typeof(IProprietaryTelephonySetting), proprietaryTelephonySetting),
                    new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                // Keeps SoftphoneInFocus in step with the softphone chosen in this setting.
                preferredSoftphoneSetting.SettingValueChanged += OnPreferredSoftphoneChanged;
                this.deviceSettings[preferredSoftphoneSetting.DevicePluginSetting.Id] = preferredSoftphoneSetting;
            }

            // Mobile phone
            var pairedMobilePhoneSetting = IocContainer.Container.Resolve<IPairedMobilePhoneSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[pairedMobilePhoneSetting.DevicePluginSetting.Id] = pairedMobilePhoneSetting;
            // Both paired-phone slots are always registered; UpdateSettingsGroups hides the second
            // slot while its name is empty or "None".
            var pairedMobilePhone2Setting = IocContainer.Container.Resolve<IPairedMobilePhone2Setting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[pairedMobilePhone2Setting.DevicePluginSetting.Id] = pairedMobilePhone2Setting;

            // Product info
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                var audioNameSetting = IocContainer.Container.Resolve<IAudioNameSetting>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpDestinationAddress));
                this.deviceSettings[audioNameSetting.DevicePluginSetting.Id] = audioNameSetting;
            }

            var firmwareVersionSetting = IocContainer.Container.Resolve<IFirmwareVersionSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[firmwareVersionSetting.DevicePluginSetting.Id] = firmwareVersionSetting;
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                // Unlike most settings here, this one is resolved with the HID device alone rather
                // than the protocol and address.
                var lyncCompliantSetting =
                    IocContainer.Container.Resolve<ILyncCompliantSetting>(
                        new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                this.deviceSettings[lyncCompliantSetting.DevicePluginSetting.Id] = lyncCompliantSetting;
            }

            var skuIdSetting = IocContainer.Container.Resolve<ISkuIdSetting>(
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpDestinationAddress));
            this.deviceSettings[skuIdSetting.DevicePluginSetting.Id] = skuIdSetting;
        }

        /// <summary>
        /// Assigned only by UpdateSettingsFromDevice, so it is null until the first read; empty
        /// when USB audio is off or the product id is 0x2467.
        /// </summary>
        public string AudioName { get; private set; }

        /// <summary>
        /// Write-only: the list is forwarded to the preferred-softphone setting and ignored when
        /// that setting was not registered.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var setting =
                    this.deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault();
                setting?.SetAvailableSoftphones(value);
            }
        }

        public bool HasSettings => true;

        /// <summary>
        /// Read once in the constructor and never refreshed, so the set of firmware-dependent
        /// settings is fixed for the life of this object.
        /// </summary>
        public System.Version FirmwareVersion { get; }

        /// <summary>
        /// Write-only: hands the ids to the protection helper that IsSettingProtected is called on.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set { this.settingsProtectionHelper.XpressProtectedParameters = value; }
        }

        /// <summary>
        /// Rebuilt on every read: UpdateSettingsGroups refreshes the four lists, then the groups
        /// are added in the fixed order headset, softphone, mobile phone, product info, and any
        /// group with no entries is left out.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                UpdateSettingsGroups();

                List<SettingsGroup> list = new List<SettingsGroup>();
                SettingsGroup speakerphoneSettingsGroup =
                    new SettingsGroup(SettingsGroup.SharedGroupId0, speakerphoneGroupName, null, true,
                        headsetSettings);
                SettingsGroup softphoneSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId1,
                    softphoneGroupName, null, false, softphoneSettings);
                SettingsGroup mobilePhoneSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId5,
                    mobilePhoneGroupName, null, false, mobilePhoneSettings);
                SettingsGroup productInfoSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId2,
                    productInfoGroupName, null, false, productInfoSettings);
                if (speakerphoneSettingsGroup.Settings.Count > 0)
                {
                    list.Add(speakerphoneSettingsGroup);
                }

                if (softphoneSettingsGroup.Settings.Count > 0)
                {
                    list.Add(softphoneSettingsGroup);
                }

                if (mobilePhoneSettingsGroup.Settings.Count > 0)
                {
                    list.Add(mobilePhoneSettingsGroup);
                }

                if (productInfoSettingsGroup.Settings.Count > 0)
                {
                    list.Add(productInfoSettingsGroup);
                }

                return new ReadOnlyCollection<SettingsGroup>(list);
            }
        }

        /// <summary>
        /// Reset is offered only for a USB HID identifier and only while the protection helper
        /// reports no device password.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues => this.usbHidDeviceId != null && !settingsProtectionHelper.IsDevicePasswordProtected;

        public bool SupportsSettingsForCurrentFirmwareVersion => true;

        /// <summary>
        /// Writes every staged value in two passes. Settings that do not need config mode go first;
        /// the rest are written only if the device grants config-mode permission, and config mode
        /// is ended afterwards even if a write throws. With two plain changes, one config-mode
        /// change and no permission, both plain values are written and then the exception is
        /// raised.
        /// </summary>
        public void ApplySettings()
        {
            var settingsNotRequiringConfigMode = deviceSettings.Values
                .Where(s => s.HasUnwrittenValue && !s.RequiresConfigMode)
                .ToList();
            var settingsRequiringConfigMode = deviceSettings.Values
                .Where(s => s.HasUnwrittenValue && s.RequiresConfigMode)
                .ToList();
            var numOfChangedSettings = settingsNotRequiringConfigMode.Count + settingsRequiringConfigMode.Count;
            logger.Write($"EVOLVE 75: ApplySettings - {numOfChangedSettings} changed settings");
            // Nothing staged means no device traffic at all, not even the permission query.
            if (numOfChangedSettings == 0)
            {
                return;
            }

            Exception writeError = null;
            try
            {
                foreach (var setting in settingsNotRequiringConfigMode)
                {
                    setting.Write();
                }

                if (settingsRequiringConfigMode.Count > 0)
                {
                    // When permission is refused no config-mode setting is written, and the
                    // exception below is raised.
                    if (GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress))
                    {
                        try
                        {
                            foreach (var setting in settingsRequiringConfigMode)
                            {
                                setting.Write();
                            }
                        }
                        finally
                        {
                            // In finally so the device is told to leave config mode even when a
                            // write in the loop throws.
                            GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                        }
                    }
                    else
                    {
                        // Raised inside the outer try, so it is logged like a write failure and
                        // then rethrown below.
                        throw new Exception(
                            "The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("EVOLVE 75: ApplySettings exception:" + ex.Message);
                writeError = ex;
            }

            // The exception is kept through logging and then rethrown so the caller still sees the
            // failure.
            if (writeError != null)
            {
                throw writeError;
            }
        }

        /// <summary>
        /// True as soon as any registered setting holds a value not yet written to the device.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            var changedSettings = this.deviceSettings.Values
                .Where(s => s.HasUnwrittenValue)
                .ToList();
            return changedSettings.Count > 0;
        }

        public void Invoke(Guid id)
        {
            // Matches on the setting's own Id property rather than the dictionary key, and does
            // nothing when no setting matches.
            var pluginSetting = this.deviceSettings.Values.FirstOrDefault(s => s.Id == id);
            pluginSetting?.Invoke();
        }

        /// <summary>
        /// Resets every setting that supports it, then sends the device-wide reset through the
        /// feature helper; the per-setting resets run first, so a failure in the device reset does
        /// not undo them.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            this.logger.Write($"EVOLVE 75: Resetting settings to default values");
            foreach (var setting in this.deviceSettings.Values.Where(s => s.SupportsResetSetting).ToList())
            {
                setting.ResetToDefaultValue();
            }

            ResetSettingsToDefaultValuesFeature.Reset(gnProtocol, gnpDestinationAddress, logger);
        }

        /// <summary>
        /// Unknown ids are logged and ignored. After a known setting takes the value, dependencies
        /// are recomputed, so switching softphone integration off disables its two dependent
        /// settings at once.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            logger.Write($"EVOLVE 75: Change setting {id}");
            if (!deviceSettings.ContainsKey(id))
            {
                logger.Write($"EVOLVE 75: Setting '{id}' does not exist in the plugin");
                return;
            }

            this.deviceSettings[id]?.SetValue(newValue);
            UpdateSettingsDependencies();
        }

        /// <summary>
        /// The password check runs before any protection decision below. Each setting is read in
        /// its own try block: a failed read disables only that setting and the loop goes on, while
        /// a failure outside those blocks, such as in the password check, is logged and rethrown.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            logger.Write("EVOLVE 75: UpdateSettingsFromDevice");
            try
            {
                this.settingsProtectionHelper.CheckForPassword();

                foreach (var setting in this.deviceSettings.Values)
                {
                    try
                    {
                        IBaseSettingValue value = setting.Read();

                        // The handlers are also called directly with the value just read, keeping
                        // BluetoothName and SoftphoneInFocus in step with the device; a value of
                        // an unexpected type makes the handler's cast throw, and the catch below
                        // then disables that setting.
                        if (setting is IBluetoothNameSetting)
                        {
                            OnBluetoothNameChanged(setting, value);
                        }

                        if (setting is IPreferredSoftphoneSetting)
                        {
                            OnPreferredSoftphoneChanged(setting, value);
                        }

                        // Read-only settings are never marked or toggled here; for the rest, a
                        // protected setting is marked protected and disabled, an unprotected one
                        // is enabled.
                        if (!setting.IsReadOnly)
                        {
                            var protect = settingsProtectionHelper.IsSettingProtected(setting);
                            setting.SetProtected(protect);
                            setting.SetEnabled(!protect);
                        }
                    }
                    catch (Exception e)
                    {
                        setting.SetEnabled(false);
                        logger.Write(
                            $"EVOLVE 75: UpdateSettingsFromDevice exception. Could not read {setting.DevicePluginSetting.Name}: {e.Message}");
                    }
                }

                // Update product info
                var usb = deviceSettings.Values.FirstOrDefault(s => s is IUsbAudioSetting);
                // The audio name is reported only while the USB audio setting is on and the
                // product id is not 0x2467; if the audio-name setting is missing the result is
                // null rather than empty.
                if (usb != null)
                {
                    if (((BoolSettingValue)usb.DevicePluginSetting.Value).Value &&
                        !this.isPowerOffModeDevice)
                    {
                        var audioNameSetting =
                            this.deviceSettings.Values.FirstOrDefault(s => s is IAudioNameSetting);
                        AudioName = ((StaticTextSettingValue)audioNameSetting?.DevicePluginSetting.Value)?.Text;
                    }
                    else
                    {
                        AudioName = string.Empty;
                    }
                }

                // Runs last so the integration rule overrides the enabled state just set for the
                // preferred-softphone and ringtone settings.
                UpdateSettingsDependencies();
            }
            catch (Exception e)
            {
                logger.Write("EVOLVE 75: UpdateSettingsFromDevice exception:" + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Set by OnBluetoothNameChanged, which is only wired up on firmware 1.24.0 or later; the
        /// host may also assign it.
        /// </summary>
        public string BluetoothName { get; set; }

        /// <summary>
        /// Keeps the paired-phone slots filled from the first: an index matching a slot updates
        /// that slot, an unknown index fills slot 1 if it shows "None" and otherwise overwrites
        /// slot 2, and an empty name frees a slot. Nothing happens unless both slot settings are
        /// registered.
        /// </summary>
        public void UpdatePairedMobilePhoneNames(string remoteName, int deviceIndex)
        {
            var pairedMobilePhoneSetting1 =
                this.deviceSettings.Values.OfType<IPairedMobilePhoneSetting>().FirstOrDefault();
            var pairedMobilePhoneSetting2 =
                this.deviceSettings.Values.OfType<IPairedMobilePhone2Setting>().FirstOrDefault();
            if (pairedMobilePhoneSetting1 == null || pairedMobilePhoneSetting2 == null)
            {
                return;
            }

            var name1 = pairedMobilePhoneSetting1.DevicePluginSetting.Value;
            var name2 = pairedMobilePhoneSetting2.DevicePluginSetting.Value;
            var index = -1;
            // Slot 1 wins when the index matches both slots; -1 marks an index held by neither
            // slot.
            if (deviceIndex == pairedMobilePhoneSetting1.DeviceIndex)
                index = 0;
            else if (deviceIndex == pairedMobilePhoneSetting2.DeviceIndex)
                index = 1;
            if (index == 0)
            {
                // Slot 1's phone is gone: if slot 2 has a name it moves up and the indexes swap,
                // e.g. slot 1 = (3, "A"), slot 2 = (5, "B") and a call with ("", 3) leave slot 1 =
                // (5, "B") and slot 2 = (3, "None").
                if (string.IsNullOrEmpty(remoteName))
                {
                    if (((StaticTextSettingValue)name2).Text != "None")
                    {
                        pairedMobilePhoneSetting1.DeviceIndex = pairedMobilePhoneSetting2.DeviceIndex;
                        pairedMobilePhoneSetting1.SetValue(
                            new StaticTextSettingValue(((StaticTextSettingValue)name2).Text));

                        pairedMobilePhoneSetting2.DeviceIndex = deviceIndex;
                        pairedMobilePhoneSetting2.SetValue(new StaticTextSettingValue("None"));
                    }
                    else
                    {
                        // No second phone to promote, so slot 1 is cleared and keeps the index.
                        pairedMobilePhoneSetting1.DeviceIndex = deviceIndex;
                        pairedMobilePhoneSetting1.SetValue(new StaticTextSettingValue("None"));
                    }
                }
                else
                {
                    pairedMobilePhoneSetting1.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting1.SetValue(new StaticTextSettingValue(remoteName));
                }
            }
            else if (index == 1)
            {
                if (string.IsNullOrEmpty(remoteName))
                {
                    pairedMobilePhoneSetting2.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting2.SetValue(new StaticTextSettingValue("None"));
                    return;
                }

                // A named phone for slot 2 while slot 1 is free moves up; slot 1 takes slot 2's
                // index, which equals deviceIndex in this branch, so both slots end with the same
                // index.
                if (((StaticTextSettingValue)name1).Text == "None")
                {
                    pairedMobilePhoneSetting1.DeviceIndex = pairedMobilePhoneSetting2.DeviceIndex;
                    pairedMobilePhoneSetting1.SetValue(
                        new StaticTextSettingValue(remoteName));

                    pairedMobilePhoneSetting2.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting2.SetValue(new StaticTextSettingValue("None"));
                }
                else
                {
                    pairedMobilePhoneSetting2.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting2.SetValue(new StaticTextSettingValue(remoteName));
                }
            }
            else
            {
                // Unknown index: a free slot 1 is filled, otherwise slot 2 is overwritten whatever
                // it held; an empty remoteName here is stored as empty text, not "None".
                if (((StaticTextSettingValue)name1).Text == "None")
                {
                    pairedMobilePhoneSetting1.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting1.SetValue(new StaticTextSettingValue(remoteName));
                }
                else
                {
                    pairedMobilePhoneSetting2.DeviceIndex = deviceIndex;
                    pairedMobilePhoneSetting2.SetValue(new StaticTextSettingValue(remoteName));
                }
            }
        }

        /// <summary>
        /// Set from the preferred-softphone value by OnPreferredSoftphoneChanged; the host may also
        /// assign it.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }

        /// <summary>
        /// Refills the four display lists in display order, looking each setting up by interface
        /// type under conditions that mirror the constructor's registrations.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            this.headsetSettings.Clear();
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IToneSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IVoiceGuidanceSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IMuteReminderToneSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IBusyLightSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IAutoRejectMobileCallSetting>()
                .FirstOrDefault()?.DevicePluginSetting);
            this.headsetSettings.Add(this.deviceSettings.Values.OfType<IButtonSoundsSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            // Inserts are positional: from Tone, VoiceGuidance, MuteReminderTone, BusyLight,
            // AutoRejectMobileCall, ButtonSounds, audio protection goes to index 2 and side tone
            // then to index 4, giving Tone, VoiceGuidance, AudioProtection, MuteReminderTone,
            // SideTone, BusyLight, AutoRejectMobileCall, ButtonSounds, with BluetoothName appended
            // last.
            if (IsServiceRelease1())
            {
                this.headsetSettings.Insert(2, this.deviceSettings.Values.OfType<IAudioProtectionSetting>()
                    .FirstOrDefault()?.DevicePluginSetting);
                this.headsetSettings.Insert(4,
                    this.deviceSettings.Values.OfType<ISideToneSetting>().FirstOrDefault()
                        ?.DevicePluginSetting);
                this.headsetSettings.Add(this.deviceSettings.Values.OfType<IBluetoothNameSetting>()
                    .FirstOrDefault()?.DevicePluginSetting);
            }

            this.softphoneSettings.Clear();
            this.softphoneSettings.Add(this.deviceSettings.Values.OfType<IUsbAudioSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                this.softphoneSettings.Add(this.deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>()
                    .FirstOrDefault()?.DevicePluginSetting);
                this.softphoneSettings.Add(this.deviceSettings.Values.OfType<IPreferredSoftphoneSetting>()
                    .FirstOrDefault()?.DevicePluginSetting);
                this.softphoneSettings.Add(this.deviceSettings.Values.OfType<IEnableRingtoneInSoftphoneSetting>()
                    .FirstOrDefault()?.DevicePluginSetting);
            }

            this.mobilePhoneSettings.Clear();
            this.mobilePhoneSettings.Add(this.deviceSettings.Values.OfType<IPairedMobilePhoneSetting>()
                .FirstOrDefault()?.DevicePluginSetting);
            var pairedMobilePhoneSetting2 = this.deviceSettings.Values.OfType<IPairedMobilePhone2Setting>()
                .FirstOrDefault();
            // The first slot is always shown; the second only when it holds a real name, so empty
            // or "None" hides it.
            if (pairedMobilePhoneSetting2 != null)
            {
                var name = (StaticTextSettingValue)pairedMobilePhoneSetting2.DevicePluginSetting.Value;
                if (!string.IsNullOrEmpty(name.Text) && name.Text != "None")
                {
                    this.mobilePhoneSettings.Add(this.deviceSettings.Values.OfType<IPairedMobilePhone2Setting>()
                        .FirstOrDefault()?.DevicePluginSetting);
                }
            }

            this.productInfoSettings.Clear();
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                // Insert at index 0 into the freshly cleared list acts as an append.
                this.productInfoSettings.Insert(0,
                    this.deviceSettings.Values.OfType<IAudioNameSetting>().FirstOrDefault()
                        ?.DevicePluginSetting);
            }

            this.productInfoSettings.Add(this.deviceSettings.Values.OfType<IFirmwareVersionSetting>()
                .FirstOrDefault()?.DevicePluginSetting);
            // Insert(2) relies on the audio name added under the same condition above: with audio
            // name and firmware version present the index equals the count, so it appends; if the
            // two conditions ever differed the list would hold one entry and Insert(2) would throw
            // ArgumentOutOfRangeException. Result: audio name, firmware version, this setting, SKU
            // id; or firmware version and SKU id alone.
            if (this.usbHidDeviceId != null && !isPowerOffModeDevice)
            {
                this.productInfoSettings.Insert(2,
                    this.deviceSettings.Values.OfType<ILyncCompliantSetting>().FirstOrDefault()
                        ?.DevicePluginSetting);
            }

            this.productInfoSettings.Add(this.deviceSettings.Values.OfType<ISkuIdSetting>().FirstOrDefault()
                ?.DevicePluginSetting);
        }

        /// <summary>
        /// Preferred softphone and ringtone-in-softphone are enabled only while softphone
        /// integration is on and the setting is not protected; a null integration value counts as
        /// off. Nothing happens when integration is not registered, and the two dependents are
        /// registered under the same condition, so they are present whenever it is.
        /// </summary>
        private void UpdateSettingsDependencies()
        {
            var softphoneIntegration =
                (IPluginSetting)this.deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>()
                    .FirstOrDefault();
            if (softphoneIntegration != null)
            {
                bool? isEnabled = ((BoolSettingValue)softphoneIntegration.DevicePluginSetting.Value)?.Value;

                var dependentSettings = new List<IPluginSetting>();
                dependentSettings.Add(this.deviceSettings.Values.OfType<IPreferredSoftphoneSetting>()
                    .FirstOrDefault());
                dependentSettings.Add(this.deviceSettings.Values.OfType<IEnableRingtoneInSoftphoneSetting>()
                    .FirstOrDefault());
                foreach (var setting in dependentSettings)
                {
                    bool protect = this.settingsProtectionHelper.IsSettingProtected(setting);
                    // Protection still wins: a protected dependent stays disabled even with
                    // integration on.
                    setting.SetEnabled(isEnabled == true && !protect);
                }
            }
        }

        private void OnBluetoothNameChanged(object sender, IBaseSettingValue value)
        {
            // The value must be a TextSettingValue; any other type throws InvalidCastException.
            var bluetoothNameSetting = (TextSettingValue)value;
            BluetoothName = bluetoothNameSetting.Value;
        }

        private void OnPreferredSoftphoneChanged(object sender, IBaseSettingValue value)
        {
            // sender must be the preferred-softphone setting itself, since it converts the
            // selected name into the Guid kept as SoftphoneInFocus.
            var setting = (IPreferredSoftphoneSetting)sender;
            var SettingValue = (ListSettingValue)value;
            SoftphoneInFocus = setting.ConvertNameToGuid(SettingValue.Value);
        }

        private bool IsServiceRelease1()
        {
            // Compares by System.Version rules: 1.23.9 gives false, 1.24.0 and 1.25.1 give true,
            // and a two-part "1.24" counts as lower than 1.24.0 because its missing build number
            // sorts first.
            return FirmwareVersion >= new Version("1.24.0");
        }
    }
}
