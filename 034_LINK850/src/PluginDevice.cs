/*
 * Presents one USB headset-style device to the host as a plugin, reporting identity, images,
 * firmware and serial details, and handing every settings operation to a settings object. Offline
 * identifiers get values copied from the identifier plus offline settings. A USB HID identifier
 * with product id 2129 is treated as firmware update mode and opens no hardware. Any other HID
 * identifier builds a factory from an embedded XML parameter document, opens the device by path,
 * reads its details and creates live settings. Dispose releases the device before the factory that
 * created it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DevicePluginInterface.HelperClasses;


namespace LINK850 {
    internal class PluginDevice : IDevicePlugin, IFirmwareUpdateFeature{
        private ObdeRexFactory obdeRexFactory;
        private DeviceApi.IDevice device;

        private const string LINK850_THUMBNAIL = "pack://application:,,,/LINK850_Part;component/Resources/LINK_850_80x80.png";
        private const string LINK850_IMAGE = "pack://application:,,,/LINK850_Part;component/Resources/LINK_850_380x380.png";
        private const string LINK850_PRODUCT_NAME = "Fenlario LINK 850";
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Assigned once in each constructor: SettingsOffline for offline and update-mode
        /// instances, Settings bound to the open device otherwise. All settings members below
        /// delegate to it.
        /// </summary>
        private readonly SettingsBase settings;




        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        
        #region Implementation of IDevicePlugin
        [ExcludeFromCodeCoverage]
        public DeviceIdentifier Id { get; private set; }
        [ExcludeFromCodeCoverage]
        public string ProductName { get; private set; }
        [ExcludeFromCodeCoverage]
        public bool HasAudioName { get; private set; }
        [ExcludeFromCodeCoverage]
        public string AudioName { get; private set; }

        /// <summary>
        /// Builds a new Uri from the pack-scheme constant on every read.
        /// </summary>
        public Uri ThumbnailImageUri {
            get { return new Uri(LINK850_THUMBNAIL); }
        }
        public Uri FullSizeImageUri {
            get { return new Uri(LINK850_IMAGE); }
        }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        [ExcludeFromCodeCoverage]
        public bool SupportsSerialNumber { get; private set; }
        [ExcludeFromCodeCoverage]
        public string SerialNumber { get; private set; }
        
        [ExcludeFromCodeCoverage]
        public bool SupportsSoftphoneIntegration {
            get { return true; }
        }
        [ExcludeFromCodeCoverage]
        public bool SupportsUsbConnection {
            get { return true; }
        }
        [ExcludeFromCodeCoverage]
        public bool IsUsbConnected {
            get { return true; }
        }
        [ExcludeFromCodeCoverage]
        public bool SupportsBluetoothConnection {
            get { return false; }
        }
        
        [ExcludeFromCodeCoverage]
        public bool IsBluetoothConnected {
            get { return false; }
        }

        public IDevicePluginSettings Settings {
            get { return settings; }
        }
        
        [ExcludeFromCodeCoverage]
        public bool IsBusy { get; private set; }

        /// <summary>
        /// Raises PropertyChanged for "Settings" after the refresh so listeners re-read values
        /// pulled from the device.
        /// </summary>
        public void UpdateSettingsFromDevice() {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }


        public void SetSetting(Guid id, IBaseSettingValue newValue) {
            // Calls ToString on newValue before anything else, so a null value throws here and the
            // setting is never passed on.
            Logger.Write(string.Format("Setting: {0} changed to {1}", id, newValue.ToString()));

            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Unlike the other settings calls, this one raises no property change.
        /// </summary>
        public void ApplySettings() {
            settings.ApplySettings();
        }

        public bool HasUnsavedChanges() {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id) {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only; the list is handed straight to the settings object.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones {
            set { settings.AvailableSoftphones = value; }
        }

        public Guid SoftphoneInFocus { get; internal set; }
        #endregion

        #region Implementation of IFirmwareUpdateFeature
        [ExcludeFromCodeCoverage]
        public bool SupportsFirmwareUpdateCheckUrl {
            get { return true; }
        }

        public Uri FirmwareUpdateCheckUrl {
            get { return new Uri("https://www.devicevendor.example/firmwareinfo_LINK850.xml"); }
        }


        public bool CanStartFirmwareUpdate { get; private set; }

        [ExcludeFromCodeCoverage]
        public bool IsInFirmwareUpdateMode {
            get; private set;
        }
        #endregion

        /// <summary>
        /// The setter discards whatever list it is given.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public List<int> ProtectedParameterIds {
            set {}
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return false; }
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        /// <summary>
        /// Offline instance: serial and firmware come from the identifier, and device and
        /// obdeRexFactory stay null. CanStartFirmwareUpdate and IsInFirmwareUpdateMode keep their
        /// default false.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id) {
            Id = id;

            Logger.Write("LINK850: Creating offline device factory");
            ProductName = LINK850_PRODUCT_NAME;
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;

            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = true;

            SoftphoneInFocus = Guid.Empty;

            HasAudioName = false;
            AudioName = String.Empty;

            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id) {
            Id = id;

            SoftphoneInFocus = Guid.Empty;
            CanStartFirmwareUpdate = true;
            ProductName = LINK850_PRODUCT_NAME;

            // Update-mode path: the serial is taken from the HID identifier rather than from the
            // device, and FirmwareVersion is never set, so SupportsFirmwareVersion stays false.
            if (id.ProductId == 2129)
            {
                Logger.Write("LINK850: Creating device instance in update mode");
                ProductName = LINK850_PRODUCT_NAME;
                IsInFirmwareUpdateMode = true;
                var realSerialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (!String.IsNullOrEmpty(realSerialNumber))
                {
                    SupportsSerialNumber = true;
                    SerialNumber = realSerialNumber;
                }

                // Returning early leaves device and obdeRexFactory null. Dispose checks
                // both for null, so that is safe there.
                settings = new SettingsOffline();
                return;
            }

            var deviceParamsDoc = GetDeviceParametersDoc();
            // Path to the settings XML under the user's roaming application data folder, handed to
            // the factory's Initialize together with the embedded parameter document.
            var defaultSettingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario\\Direct\\LINK850_DeviceSettings.xml");
            Logger.Write("LINK850: Creating HID device factory");
            this.obdeRexFactory = new ObdeRexFactory();
            this.obdeRexFactory.Initialize(deviceParamsDoc, defaultSettingsFileName, false);
            Logger.Write(string.Format("LINK850: Creating device instance for {0}", id.DevicePath));
            this.device = this.obdeRexFactory.CreateInstance(id.DevicePath);
            // An unopened device aborts construction with an exception, so a constructed live
            // instance always has a non-null device.
            if (device == null) {
                throw new Exception("LINK850: Failed to create HID device instance");
            }

            SupportsFirmwareVersion = true;
            FirmwareVersion = device.FirmwareVersion;
            // The device-reported serial goes through the same 12-character check as in update
            // mode. If it fails the check, SupportsSerialNumber stays false.
            var  deviceSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!String.IsNullOrEmpty(deviceSerialNumber)) {
                SupportsSerialNumber = true;
                SerialNumber = deviceSerialNumber;
             }

            // If reading this parameter throws, HasAudioName stays false and AudioName stays null,
            // and construction continues.
            try {
                AudioName = device.GetStringParameter(4, -1);
                HasAudioName = true;
            }
            catch (Exception) {
            }

            // Settings receives both the open device and this plugin instance.
            this.settings = new Settings(device, this);
        }

        
        /// <summary>
        /// Each release sits in its own try, so a failing device Dispose still lets the factory be
        /// disposed. The finally blocks null both fields, so a second Dispose call skips them.
        /// </summary>
        public void Dispose() {
            Logger.Write("LINK850: device dispose");
            try {
                if (device != null) {
                    device.Dispose();
                }
            }
            catch (Exception) {
            } finally {
                device = null;
            }

            try {
                if (obdeRexFactory != null) {
                    obdeRexFactory.Dispose();
                }
            }
            catch (Exception) {
            } finally {
                obdeRexFactory = null;
            }
        }

        #region Implementation of INotifyPropertyChanged
        [ExcludeFromCodeCoverage]
        public event PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged(string propertyName) {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null) {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Returns the first realSerialNumberLength characters, or an empty string if the input is
        /// null, empty or too short, or if that prefix is one repeated character. Example with
        /// length 12: "AB1234567890XY" gives "AB1234567890", "000000000000" gives "" because
        /// Distinct yields one character, and "ABC" gives "" because it is too short.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength) {
            var realSerialNumber = String.Empty;
            if (!String.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength) {
                var tempSerialNumber = serialNumber.Substring(0, realSerialNumberLength);
                if (tempSerialNumber.Distinct().Count() != 1) {
                    realSerialNumber = tempSerialNumber;
                }
            }
            return realSerialNumber;
        }

        /// <summary>
        /// Reads the parameter definitions from the assembly's embedded resource and throws
        /// FileNotFoundException if it is absent. The reader is closed before the stream, and the
        /// returned XDocument holds the loaded content in memory.
        /// </summary>
        private XDocument GetDeviceParametersDoc()
        {
            XDocument deviceParamsDoc;
            using (
                var stream =
                     Assembly.GetExecutingAssembly().GetManifestResourceStream("LINK850.Resources.DeviceParameters.xml")) {
                if (stream == null) {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }
                using (var reader = XmlReader.Create(stream)) {
                    deviceParamsDoc = XDocument.Load(reader);
                }
            }
            return deviceParamsDoc;
        }
        
    }
}
