/*
 * The constructor chosen decides the plug-in's mode for its whole life. Only the HID constructor
 * opens the base through ObdeRexFactory, using the embedded parameter description, and subscribes
 * to its parameter changes. Settings calls are forwarded to the settings object, which gets this
 * instance through IPluginWrapper and so reaches the device, its lock and the change notice. The
 * communication link is written to the pseudo off-hook indicator and read back only from the
 * base's change events. Dispose holds deviceAccessLock while it unsubscribes and releases the
 * device, then releases the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using CommunicationLinkFeatureInterface;
using DeviceApi;
using DeviceApi.DeviceExtension;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ObdeRex;

namespace PRO94X0Family
{
    /// <summary>
    /// One PRO 94x0 base: offline, in firmware update mode (plain USB identifier) or live over HID. A live
    /// Basic base (0x1061/0x1062) gets SettingsBasicVP3, a Performance/Advanced base (0x1041-0x1043)
    /// SettingsPerformanceAdvancedVP3, both only from value pack 3 on (the first byte of FIRMWARE_VERSION,
    /// the level the classes are named after); older firmware gets SettingsUnsupportedFirmwareVersion.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IPluginWrapper, ICommunicationLinkFeature, IFirmwareUpdateFeature
    {
        private const string PRO94X0_THUMBNAIL = "pack://application:,,,/PRO94X0Family;component/Resources/PRO94X0_80x80.png";
        private const string PRO94X0_IMAGE = "pack://application:,,,/PRO94X0Family;component/Resources/PRO94X0_380x380.png";
        private const string PRO94X0_PRODUCT_NAME = "Fenlario PRO 94X0";
        private const int BASIC_UC_PID = 0x1061;
        private const int BASIC_MS_PID = 0x1062;
        /// <summary>
        /// For example, a version array that starts with 2 gets SettingsUnsupportedFirmwareVersion,
        /// and one that starts with 3 or 4 gets a VP3 class.
        /// </summary>
        private const int FIRST_SUPPORTED_VALUE_PACK = 3;
        // The PC-audio (pseudo off-hook) indicator: written to switch the link, reported back by the base.
        private const int LED_PSEUDO_OFF_HOOK = 5103;

        /// <summary>
        /// Only the HID constructor creates this; in the other modes it stays null, and Dispose
        /// releases it after the device.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        private readonly SettingsBase settings;
        /// <summary>
        /// This is the last value the base reported for the indicator, and it stays false until the
        /// first report arrives.
        /// </summary>
        private bool communicationLink;
        private bool showCommunicationLinkControl;

        /// <summary>
        /// The settings classes get this through IPluginWrapper, and Dispose holds it while it
        /// tears down the device.
        /// </summary>
        public object deviceAccessLock { get; } = new object();
        /// <summary>
        /// This is null offline, in update mode and after Dispose.
        /// </summary>
        public IDevice device { get; private set; }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }
        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }
        public Uri ThumbnailImageUri { get { return new Uri(PRO94X0_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(PRO94X0_IMAGE); } }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public bool SupportsSoftphoneIntegration { get { return true; } }
        public bool SupportsUsbConnection { get { return true; } }
        public bool IsUsbConnected { get { return true; } }
        public bool SupportsBluetoothConnection { get { return false; } }
        public bool IsBluetoothConnected { get { return false; } }
        public bool IsBusy { get; private set; }
        public Guid SoftphoneInFocus { get; set; }

        public bool ShowCommunicationLinkControl
        {
            get { return showCommunicationLinkControl; }
            set { showCommunicationLinkControl = value; }
        }

        /// <summary>
        /// The CommunicationLink setter calls device directly, so it relies on this being true.
        /// </summary>
        public bool CanSetCommunicationLink { get { return device != null; } }

        /// <summary>
        /// The setter only writes the indicator; the value changes when the base reports it.
        /// </summary>
        public bool CommunicationLink
        {
            get { return communicationLink; }
            set { device.SetParameter(LED_PSEUDO_OFF_HOOK, value); }
        }

        public bool SupportsFirmwareUpdateCheckUrl { get { return false; } }
        public Uri FirmwareUpdateCheckUrl { get { return null; } }
        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }

        public IDevicePluginSettings Settings { get { return settings; } }

        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            ProductName = PRO94X0_PRODUCT_NAME;
            Logger.Write("PRO 94X0: Creating offline device");
            // With no device to ask, the serial number and firmware come from the stored
            // identifier, and the serial number is marked supported even when the stored one is
            // empty.
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = id.SupportsFirmwareVersion;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            ProductName = PRO94X0_PRODUCT_NAME;
            Logger.Write("PRO 94X0: Creating device instance in DFU mode");
            // No device is opened in update mode, so the version, serial number and audio name
            // stay unset and the settings are the empty offline ones.
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = PRO94X0_PRODUCT_NAME;
            CanStartFirmwareUpdate = true;

            // This per-user file under the roaming application data folder is handed to the
            // factory together with the embedded parameter description.
            string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\PRO94X0_DeviceSettings.xml");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(DeviceParametersDoc(), settingsFile, false);
            Logger.Write(string.Format("PRO 94X0: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            // Everything below needs the device, so construction fails here instead of leaving a
            // half-built plug-in.
            if (device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SerialNumber = device.SerialNumber;
            // A null or empty serial number from the base marks serial numbers as unsupported.
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            AudioName = device.GetStringParameter(GnDeviceApiParameterId.PRODUCT_STRING);
            HasAudioName = true;

            byte[] valueServicePack = device.GetByteArrayParameter(GnDeviceApiParameterId.FIRMWARE_VERSION);
            // For example, bytes {3, ...} on product 0x1061 give SettingsBasicVP3 and on 0x1042
            // give SettingsPerformanceAdvancedVP3, while a null or empty array or a first byte of
            // 2 gives the unsupported-firmware settings.
            if (valueServicePack != null && valueServicePack.Length > 0 && valueServicePack[0] >= FIRST_SUPPORTED_VALUE_PACK)
            {
                if (device.ProductId == BASIC_UC_PID || device.ProductId == BASIC_MS_PID)
                {
                    settings = new SettingsBasicVP3(device, this);
                }
                else
                {
                    settings = new SettingsPerformanceAdvancedVP3(device, this);
                }
            }
            else
            {
                settings = new SettingsUnsupportedFirmwareVersion(device, this);
            }

            // The link control follows this parameter only on bases that report it; on other bases
            // it stays false.
            if (device.IsParameterSupported(GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE))
            {
                ShowCommunicationLinkControl = device.GetBooleanParameter(GnDeviceApiParameterId.CALL_MANAGEMENT_USB_MODE);
            }

            // Dispose removes this handler again while it holds deviceAccessLock.
            device.ParameterValueChanged += OnParameterValueChanged;
        }

        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            // The notice names Settings as a whole, so listeners reread the entire settings object
            // after a read from the device, a change or an invoked command.
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            // Unlike reading, changing and invoking, applying raises no notice.
            settings.ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// This is write-only here, and the list goes straight to the settings object.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Clears the configuration password (SESSION_ID): 16 zero bytes.
        /// </summary>
        public void ResetDevicePassword()
        {
            // Nothing happens offline, in update mode or after Dispose, because then there is no
            // device.
            if (device != null)
            {
                device.SetParameter(GnDeviceApiParameterId.SESSION_ID, new byte[16]);
                NotifyPropertyChanged("Settings");
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        public void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            Logger.Write("PRO 94X0: device dispose");
            // The device is unsubscribed, disposed and cleared as one step under the lock the
            // settings classes can also reach. A second Dispose finds the device null and skips
            // this step.
            lock (deviceAccessLock)
            {
                if (device != null)
                {
                    device.ParameterValueChanged -= OnParameterValueChanged;
                    device.Dispose();
                    device = null;
                }
            }

            // The factory is released after the device it created; it is null outside HID mode and
            // after the first Dispose.
            if (obdeRexFactory != null)
            {
                obdeRexFactory.Dispose();
                obdeRexFactory = null;
            }
        }

        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            // Only boolean reports from the indicator are kept; every other parameter change is
            // ignored here.
            if (parameterId == LED_PSEUDO_OFF_HOOK && value is bool)
            {
                communicationLink = (bool)value;
                NotifyPropertyChanged("CommunicationLink");
            }
        }

        private static XDocument DeviceParametersDoc()
        {
            // The resource name is the assembly's default namespace followed by the Resources
            // folder and the file name.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PRO94X0Family.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    // The HID constructor loads this before it opens any device, so a missing
                    // resource stops construction early.
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    return XDocument.Load(reader);
                }
            }
        }
    }
}
