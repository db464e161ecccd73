/*
 * Builds this device's setting objects once, in the constructor, and keeps them in a dictionary
 * keyed by setting id. Each object is resolved from the Autofac container with one of three
 * inputs: the GN protocol channel and destination address, the USB HID device, or a persister for
 * a settings XML file. UpdateSettingsFromDevice reads every setting and marks its protection and
 * enablement. SetSetting stores an unwritten value, and ApplySettings writes pending values,
 * putting config-mode settings inside a permission and end pair on the device. After reads and
 * edits, the enablement of two softphone settings is recomputed from the softphone integration
 * value. Two change handlers copy values into SoftphoneInFocus and EnableCommunicationLinkControl.
 */
namespace LINK370.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using Autofac;
    using DevicePluginInterface;
    using UsbHidDeviceInterface;
    using DevicePluginInterface.Settings;
    using GnProtocol;
    using Helpers;
    using Settings.SettingsProtection;
    using Settings.PluginSettingFramework;
    using GnpSettings.WirelessRange;
    using GnpSettings.SoftphoneIntegration;
    using Settings.GnpSettings.RingtoneInHeadset;
    using GnpSettings.PcAudio;
    using GnpSettings.FirmwareVersion;
    using GnpSettings.AudioName;
    using HidSettings.ProprietaryTelephony;
    using HidSettings.LyncCompliant;
    using AggregateSettings.PreferredSoftphone;
    using PcSettings;
    using GnpFeature;

    public class SettingsLink370 : ISettingsLink370
    {
        private readonly ILogger logger;

        private readonly ISettingsProtectionHelper settingsProtectionHelper;

        private readonly IGnProtocol gnProtocol;

        /// <summary>
        /// The address byte passed to every GN protocol setting and to the config-mode commands in
        /// ApplySettings.
        /// </summary>
        private readonly byte gnpDestinationAddress;

        private readonly UsbHidDeviceIdentifier usbHidDeviceId;

        #region Setting group names

        private const string headsetGroupName = "Headset";

        private const string softphoneGroupName = "Softphone (PC)";

        private const string productInfoGroupName = "Product Information";

        #endregion

        #region Setting lists

        /// <summary>
        /// Keyed by each setting's DevicePluginSetting.Id. Assigning through the indexer means a
        /// second setting with the same id replaces the first rather than throwing.
        /// </summary>
        private readonly Dictionary<Guid, IPluginSetting> deviceSettings;

        /// <summary>
        /// These three lists are reused. UpdateSettingsGroups clears and refills them on every
        /// SettingsGroups get.
        /// </summary>
        private List<Setting> headsetSettings;

        private List<Setting> softphoneSettings;

        private List<Setting> productInfoSettings;

        #endregion


        #region ISettings

        public SettingsLink370(DeviceIdentifier id, IUsbHidDevice usbHidDevice, IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.gnProtocol = gnProtocol;
            this.gnpDestinationAddress = gnpDestinationAddress;

            // The cast throws InvalidCastException unless the identifier is a
            // UsbHidDeviceIdentifier. Its ProductId is passed to the preferred softphone setting
            // below.
            usbHidDeviceId = (UsbHidDeviceIdentifier)id;

            logger = IocContainer.Container.Resolve<ILogger>();
            // A fixed relative file under the user's roaming application data folder. The
            // persister built from it is shared by the preferred softphone and communication link
            // control settings.
            string deviceSettingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\LINK370_DeviceSettings.xml");
            var settingsPersister = IocContainer.Container.Resolve<SettingsPersister.ISettingsPersister>(new TypedParameter(typeof(string), deviceSettingsFilePath));

            //---------------------------------------------------
            // Instantiate all setting classes

            deviceSettings = new Dictionary<Guid, IPluginSetting>();

            headsetSettings = new List<Setting>();
            softphoneSettings = new List<Setting>();
            productInfoSettings = new List<Setting>();

            // Built with the same logger, protocol and address. It answers password protection and
            // per-setting protection questions for reads, resets and dependency updates.
            settingsProtectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>(
                new TypedParameter(typeof(ILogger), logger),
                new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));


            // Wireless Range
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<IWirelessRangeSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // Softphone Integration
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<ISoftphoneIntegrationSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // Proprietary telephony support (Preferred softphone)
            {
                // This telephony setting is only handed to the preferred softphone setting and is
                // not stored in the dictionary, so this class never reads or writes it directly.
                IProprietaryTelephonySetting ptSetting = IocContainer.Container.Resolve<IProprietaryTelephonySetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

                var s = (IPluginSetting)IocContainer.Container.Resolve<IPreferredSoftphoneSetting>(
                    new TypedParameter(typeof(SettingsPersister.ISettingsPersister), settingsPersister),
                    new TypedParameter(typeof(IProprietaryTelephonySetting), ptSetting),
                    new TypedParameter(typeof(int), usbHidDeviceId.ProductId)
                );

                // Keeps SoftphoneInFocus in step whenever the preferred softphone value changes.
                s.SettingValueChanged += OnPreferredSoftphoneChanged;
                deviceSettings[s.DevicePluginSetting.Id] = s;
            }

            // Ringtone in headset
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<IRingtoneInHeadsetSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // PC Audio (Target softphone)
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<IPcAudioSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // Enable Communication link control
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<IEnableCommunicationLinkControlSetting>(new TypedParameter(typeof(SettingsPersister.ISettingsPersister), settingsPersister));
                // Keeps EnableCommunicationLinkControl in step whenever this setting's value
                // changes.
                setting.SettingValueChanged += OnCommunicationLinkControlEnabledChanged;
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // Audio name (Bluetooth name)
            {
                var audioNameSetting = (IPluginSetting)IocContainer.Container.Resolve<IAudioNameSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[audioNameSetting.DevicePluginSetting.Id] = audioNameSetting;
            }

            // Firmware Version
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<IFirmwareVersionSetting>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }

            // Lync compliant
            {
                IPluginSetting setting = (IPluginSetting)IocContainer.Container.Resolve<ILyncCompliantSetting>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
                deviceSettings[setting.DevicePluginSetting.Id] = setting;
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                var setting = deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault(s => s != null);
                // When no preferred softphone setting is present, the assigned list is ignored.
                setting?.SetAvailableSoftphones(value);
            }
        }

        public bool HasSettings
        {
            get
            {
                // Always true, whereas SettingsOffline reports false.
                return true;
            }
        }

        public List<int> ProtectedParameterIds
        {
            set
            {
                // The protection helper uses this list when later calls ask whether a setting is
                // protected.
                settingsProtectionHelper.XpressProtectedParameters = value;
            }
        }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Refills the group lists from the dictionary first, so each get reflects the
                // current setting objects.
                UpdateSettingsGroups();

                var settingsGroups = new List<SettingsGroup>();
                var headsetSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetSettings);
                var softphoneSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId1, softphoneGroupName, null, false, softphoneSettings);
                var productInfoSettingsGroup = new SettingsGroup(SettingsGroup.SharedGroupId2, productInfoGroupName, null, false, productInfoSettings);

                // A group is added only when its list has at least one entry, and groups keep the
                // order headset, softphone, product information.
                if (headsetSettingsGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(headsetSettingsGroup);
                }
                if (softphoneSettingsGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(softphoneSettingsGroup);
                }
                if (productInfoSettingsGroup.Settings.Count > 0)
                {
                    settingsGroups.Add(productInfoSettingsGroup);
                }

                return new ReadOnlyCollection<SettingsGroup>(settingsGroups);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                // Reset is offered only when the helper reports no device password; that state is
                // set by CheckForPassword during UpdateSettingsFromDevice.
                return !settingsProtectionHelper.IsDevicePasswordProtected;
            }
        }

        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public void ApplySettings()
        {
            // Only settings with unwritten values are written, split by whether they need config
            // mode. For example, three changed settings with one needing config mode give two
            // direct writes and one write inside config mode.
            List<IPluginSetting> unlockedSettings = deviceSettings.Values.Where(s => s.HasUnwrittenValue && !s.RequiresConfigMode).ToList();
            List<IPluginSetting> lockedSettings = deviceSettings.Values.Where(s => s.HasUnwrittenValue && s.RequiresConfigMode).ToList();

            int changedSettingsCount = unlockedSettings.Count + lockedSettings.Count;
            logger.Write(string.Format("LINK 370: ApplySettings - {0} changed settings", changedSettingsCount));
            // With nothing changed, the method returns before any device traffic.
            if (changedSettingsCount == 0)
            {
                return;
            }

            Exception exceptionThrownInThread = null;

            try
            {
                // Direct writes happen before config-mode permission is requested. If one of them
                // throws, no config-mode write is attempted.
                foreach (IPluginSetting s in unlockedSettings)
                {
                    s.Write();
                }

                if (lockedSettings.Count > 0)
                {
                    // The configuration-mode writes only go ahead if the device grants permission,
                    // and config mode is then ended once they are done, also when one of them throws.
                    bool isConfigZone = LINK370.GnProtocolCommands.GnpDeviceGetConfigModePermission.Read(gnProtocol, gnpDestinationAddress);
                    // If permission is refused, none of the locked settings are written, but the
                    // direct writes above have already reached the device.
                    if (isConfigZone)
                    {
                        try
                        {
                            foreach (IPluginSetting s in lockedSettings)
                            {
                                s.Write();
                            }
                        }
                        finally
                        {
                            // Ends config mode even when a write throws, so the device is not left
                            // in config mode.
                            LINK370.GnProtocolCommands.GnpDeviceEndConfigMode.Write(gnProtocol, gnpDestinationAddress);
                        }
                    }
                    else
                    {
                        // Caught by the handler below, logged, and then raised again to the
                        // caller.
                        throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                    }
                }
            }
            catch (Exception x)
            {
                logger.Write("LINK 370: ApplySettings exception:" + x.Message);
                exceptionThrownInThread = x;
            }

            if (exceptionThrownInThread != null)
            {
                throw exceptionThrownInThread;
            }
        }

        public bool HasUnsavedChanges()
        {
            // True as soon as any setting holds a value not yet written.
            return deviceSettings.Values.Where(s => s.HasUnwrittenValue).ToList().Count > 0;
        }

        public void Invoke(Guid id)
        {
            // Matches on the setting's own Id rather than the dictionary key. An unknown id does
            // nothing.
            var setting = deviceSettings.Values.FirstOrDefault(s => s.Id == id);
            setting?.Invoke();
        }

        public void ResetSettingsToDefaultValues()
        {
            logger.Write("LINK 370: Resetting settings to default values");

            var resettableSettings = deviceSettings.Values.Where(s => s.SupportsResetSetting);
            // ToList takes a snapshot of the resettable settings before any reset runs.
            foreach (var setting in resettableSettings.ToList())
            {
                setting.ResetToDefaultValue();
            }

            // The device-level reset runs after each resettable setting has been reset to its
            // default.
            ResetSettingsToDefaultValuesFeature.Reset(gnProtocol, gnpDestinationAddress, logger);
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            logger.Write(string.Format("LINK 370: Change setting {0}", id));

            // An unknown id is logged and ignored, and the dependency update is skipped.
            if (!deviceSettings.ContainsKey(id))
            {
                logger.Write(string.Format("LINK 370: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            deviceSettings[id]?.SetValue(newValue);

            // The changed value may be softphone integration, so enablement of the dependent
            // settings is recomputed.
            UpdateSettingsDependencies();
        }

        public void UpdateSettingsFromDevice()
        {
            logger.Write("LINK 370: UpdateSettingsFromDevice");

            try
            {
                // Runs first so that the IsSettingProtected answers below reflect the device's
                // current password state.
                settingsProtectionHelper.CheckForPassword();

                foreach (var s in deviceSettings.Values)
                {
                    IBaseSettingValue value = s.Read();

                    // Read-only settings keep their current enablement; writable settings are
                    // disabled whenever they are protected.
                    if (!s.IsReadOnly)
                    {
                        bool isSettingProtected = settingsProtectionHelper.IsSettingProtected(s);
                        s.SetProtected(isSettingProtected);
                        s.SetEnabled(!isSettingProtected);
                    }

                    if (s as IEnableCommunicationLinkControlSetting != null)
                    {
                        // Assumes this setting reads as a BoolSettingValue; any other value type
                        // throws here.
                        EnableCommunicationLinkControl = ((BoolSettingValue)value).Value;
                    }

                    var p = s as IPreferredSoftphoneSetting;
                    if (p != null)
                    {
                        var listValue = (ListSettingValue)value;
                        // The list value holds a softphone name, which is converted to its GUID.
                        SoftphoneInFocus = p.ConvertNameToGuid(listValue.Value);
                    }
                }

                // Runs after the loop, so it overrides the enablement just set for the preferred
                // softphone and ringtone settings.
                UpdateSettingsDependencies();
            }
            catch (Exception x)
            {
                logger.Write("LINK 370: UpdateSettingsFromDevice exception:" + x.Message);
                // A bare throw rethrows the caught exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// Set from the preferred softphone value, both on device reads and on change events.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }

        public bool EnableCommunicationLinkControl { get; set; }

        #endregion
        #region Private methods

        /// <summary>
        /// The order of the Add calls sets the order within each group. A missing setting type adds
        /// a null entry, because FirstOrDefault returns null.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            headsetSettings.Clear();
            headsetSettings.Add(deviceSettings.Values.OfType<IWirelessRangeSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);

            softphoneSettings.Clear();
            softphoneSettings.Add(deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            softphoneSettings.Add(deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            softphoneSettings.Add(deviceSettings.Values.OfType<IRingtoneInHeadsetSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            softphoneSettings.Add(deviceSettings.Values.OfType<IPcAudioSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            softphoneSettings.Add(deviceSettings.Values.OfType<IEnableCommunicationLinkControlSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);

            productInfoSettings.Clear();
            productInfoSettings.Add(deviceSettings.Values.OfType<IFirmwareVersionSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            productInfoSettings.Add(deviceSettings.Values.OfType<IAudioNameSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
            productInfoSettings.Add(deviceSettings.Values.OfType<ILyncCompliantSetting>().FirstOrDefault(s => s != null)?.DevicePluginSetting);
        }

        /// <summary>
        /// Preferred softphone and ringtone are enabled only when softphone integration is true and
        /// they are not protected. For example, integration false disables both; integration true
        /// with ringtone protected enables preferred softphone and disables ringtone.
        /// </summary>
        private void UpdateSettingsDependencies()
        {
            IPluginSetting setting = deviceSettings.Values.OfType<ISoftphoneIntegrationSetting>().FirstOrDefault(s => s != null);
            if (setting != null)
            {
                // A null setting value gives a null bool, which is treated as false below.
                bool? enabledGnPfeature = ((BoolSettingValue)setting.DevicePluginSetting.Value)?.Value;

                var settings = new List<IPluginSetting>();
                settings.Add(deviceSettings.Values.OfType<IPreferredSoftphoneSetting>().FirstOrDefault(s => s != null));
                settings.Add(deviceSettings.Values.OfType<IRingtoneInHeadsetSetting>().FirstOrDefault(s => s != null));

                foreach (var s in settings)
                {
                    bool isSettingProtected = settingsProtectionHelper.IsSettingProtected(s);
                    s.SetEnabled((enabledGnPfeature ?? false) && !isSettingProtected);
                }
            }
        }

        #endregion

        #region Event handler

        private void OnCommunicationLinkControlEnabledChanged(object sender, IBaseSettingValue value)
        {
            // Assumes the event carries a BoolSettingValue.
            var v = (BoolSettingValue)value;
            EnableCommunicationLinkControl = v.Value;
        }

        private void OnPreferredSoftphoneChanged(object sender, IBaseSettingValue value)
        {
            // This handler is attached only to the preferred softphone setting, so the sender cast
            // matches that setting.
            var setting = (IPreferredSoftphoneSetting)sender;
            var listValue = (ListSettingValue)value;
            SoftphoneInFocus = setting.ConvertNameToGuid(listValue.Value);
        }

        #endregion
    }
}
