/*
 * Represents one headset of this family to the host and forwards every settings call to a settings
 * object chosen once at construction. The constructor used decides the state: an offline record or
 * a firmware-update-mode USB identifier gets SettingsOffline and no device. A HID identifier opens
 * the device through an ObdeRexFactory, reads its firmware version, serial number and audio name,
 * and picks a settings class by firmware version. Settings calls that can change values raise
 * PropertyChanged for "Settings". Dispose releases the device under deviceAccessLock and then the
 * factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ObdeRex;

namespace BIZ2400_LINK280
{
    /// <summary>
    /// One BIZ 2400 MS headset: offline, in firmware update mode (plain USB identifier) or live over HID,
    /// where firmware from FIRST_SUPPORTED_FIRMWARE on gets Settings and older firmware
    /// SettingsUnsupportedFirmwareVersion.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IFirmwareUpdateFeature
    {
        private const string BIZ2400_THUMBNAIL = "pack://application:,,,/BIZ2400_LINK280;component/Resources/BIZ2400_80x80.png";
        private const string BIZ2400_IMAGE = "pack://application:,,,/BIZ2400_LINK280;component/Resources/BIZ2400_380x380.png";
        private const string BIZ2400_MONO_PRODUCT_NAME = "Fenlario BIZ 2400 Mono USB MS";
        private const string BIZ2400_DUO_PRODUCT_NAME = "Fenlario BIZ 2400 Duo USB MS";
        // The first commit names no firmware for the choice; 1.30.0 is this plug-in's choice, below the
        // 1.40.0 from which Settings offers the top and bottom buttons.
        private const string FIRST_SUPPORTED_FIRMWARE = "1.30.0";

        /// <summary>
        /// Created only by the HID constructor; it stays null for offline and firmware update mode
        /// instances, which is why Dispose checks it.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        private readonly SettingsBase settings;

        /// <summary>
        /// Held while the device is disposed; it is internal so other classes in the assembly can
        /// take the same lock.
        /// </summary>
        internal readonly object deviceAccessLock = new object();
        /// <summary>
        /// Null except on the HID path and after Dispose; ResetDevicePassword checks for null
        /// before writing.
        /// </summary>
        internal IDevice device;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }
        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }
        public Uri ThumbnailImageUri { get { return new Uri(BIZ2400_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(BIZ2400_IMAGE); } }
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
        public Guid SoftphoneInFocus { get; internal set; }

        public bool SupportsFirmwareUpdateCheckUrl { get { return false; } }
        public Uri FirmwareUpdateCheckUrl { get { return null; } }
        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }

        public IDevicePluginSettings Settings { get { return settings; } }

        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            // A record with no product id maps to 0, which NameOf names as the mono model.
            ProductName = NameOf(id.ProductId ?? 0);
            Logger.Write("BIZ2400_LINK280: Creating offline device");
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = id.SupportsFirmwareVersion;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        /// <summary>
        /// In firmware update mode no firmware version or serial number is read, so
        /// SupportsFirmwareVersion and SupportsSerialNumber stay false.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            ProductName = NameOf(id.ProductId);
            Logger.Write("BIZ2400_LINK280: Creating device instance in DFU mode");
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = NameOf(id.ProductId);
            CanStartFirmwareUpdate = true;

            // Resolves to a file under the user's roaming application data folder.
            string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\BIZ2400_LINK280_DeviceSettings.xml");
            obdeRexFactory = new ObdeRexFactory();
            // The factory must be initialized with the embedded parameter description and the
            // per-user settings file before CreateInstance opens the device path.
            obdeRexFactory.Initialize(DeviceParametersDoc(), settingsFile, false);
            Logger.Write(string.Format("BIZ2400_LINK280: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SerialNumber = device.SerialNumber;
            // A device that reports a null or empty serial number is shown as not supporting one.
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            // Reads the string parameter with id 4; no exception is caught here, so a failed read
            // ends construction.
            AudioName = device.GetStringParameter((int)Biz2400_LINK280Constants.BIZ2400_AUDIOSOC_FWVERSION_PID);
            HasAudioName = true;

            // Versions compare field by field: firmware 1.29.9 gets
            // SettingsUnsupportedFirmwareVersion, while 1.30.0 or 1.31.2 gets Settings.
            if (device.FirmwareVersion >= new Version(FIRST_SUPPORTED_FIRMWARE))
            {
                settings = new Settings(device, this);
            }
            else
            {
                settings = new SettingsUnsupportedFirmwareVersion(device, this);
            }
        }

        /// <summary>
        /// The wrappers that can change setting values raise PropertyChanged for "Settings" after
        /// delegating; ApplySettings and ResetSettingsToDefaultValues delegate without raising it.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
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
        /// A write-only pass-through: the list is stored on whichever settings object was chosen at
        /// construction.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Clears the password the settings read (5016): 16 zero bytes.
        /// </summary>
        public void ResetDevicePassword()
        {
            if (device != null)
            {
                device.SetParameter(5016, new byte[16]);
                NotifyPropertyChanged("Settings");
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        /// <summary>
        /// Does nothing when there are no subscribers.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The device is released and nulled inside the lock before the factory that created it is
        /// disposed. The null checks make a repeat call do nothing.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("BIZ2400_LINK280: device dispose");
            lock (deviceAccessLock)
            {
                if (device != null)
                {
                    device.Dispose();
                    device = null;
                }
            }

            if (obdeRexFactory != null)
            {
                obdeRexFactory.Dispose();
                obdeRexFactory = null;
            }
        }

        private static string NameOf(int productId)
        {
            // Any id other than the duo id yields the mono name, so an unknown or zero id never
            // fails.
            return productId == (int)ProductId.BIZ2400_DUO_MS_PID ? BIZ2400_DUO_PRODUCT_NAME : BIZ2400_MONO_PRODUCT_NAME;
        }

        private static XDocument DeviceParametersDoc()
        {
            // Loads the embedded XML fully into memory, so the stream and reader can be disposed
            // before returning; a missing resource gives FileNotFoundException.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BIZ2400_LINK280.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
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
