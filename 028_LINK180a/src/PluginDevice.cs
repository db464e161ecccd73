/*
 * Presents one USB headset model as a device plugin, built either from an offline identifier or
 * from a USB HID path. The HID constructor loads an embedded parameter XML, initializes an ObdeRex
 * factory with it and a per-user settings file, then asks the factory for a device at the path. If
 * no device comes back, the instance is treated as being in firmware update mode with offline
 * settings. Settings calls are forwarded to the settings object, and the ones that change state
 * raise PropertyChanged with "Settings". Dispose releases the device, then the factory, ignoring
 * any errors.
 */
using System;
using System.IO;
using System.ComponentModel.Composition;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using FirmwareUpdateFeatureInterface;
using ObdeRex;

namespace LINK180a
{
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        #region Private constants

        private const string LINK180A_THUMBNAIL = "pack://application:,,,/LINK180a_Part;component/Resources/Fenlario_LINK_180a_80x80.png";
        private const string LINK180A_IMAGE = "pack://application:,,,/LINK180a_Part;component/Resources/Fenlario_LINK_180a_380x380.png";

        private const string LINK180_PRODUCT_NAME = "Fenlario LINK 180a ";
        /// <summary>
        /// GetRealSerialNumber keeps this many leading characters, and it discards a reported
        /// serial that is shorter than this.
        /// </summary>
        private const Int32 SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// Relative path that the HID constructor joins to the user's roaming application data
        /// folder and passes to the factory as its settings file.
        /// </summary>
        private const string DEVICE_SETTINGS_FILE_NAME = "Fenlario\\Direct\\LINK180A_DeviceSettings.xml";
        /// <summary>
        /// Parameter id read with GetStringParameter to fill AudioName.
        /// </summary>
        private const int AUDIO_NAME_PARAMETER_ID = 4;

        /// <summary>
        /// Only the HID constructor creates this; it stays null for offline instances and is nulled
        /// by Dispose.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;

        #endregion Private constants

        /// <summary>
        /// Every constructor path assigns this: SettingsOffline for offline and update-mode
        /// instances, and Settings bound to the live device otherwise.
        /// </summary>
        readonly SettingsBase settings;

        /// <summary>
        /// Null for offline instances, when the factory returned no device, and after Dispose.
        /// </summary>
        internal IDevice device;

        #region IFirmwareUpdateFeature properties

        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }
        public Uri FirmwareUpdateCheckUrl { get { return new Uri("https://firmware.example/firmwareinfo_LINK180a.xml"); } }
        /// <summary>
        /// Set to true only by the HID constructor, including when it falls into update mode.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }
        /// <summary>
        /// True only when the factory could not create a device for the HID path.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; private set; }
        /// <summary>
        /// The setter discards the assigned list.
        /// </summary>
        public List<int> ProtectedParameterIds { set { } }

        #endregion IFirmwareUpdateFeature properties

        /// <summary>
        /// Exception from thread notification
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Offline HID device constructor
        /// <summary>
        /// Create the device interface instance for offline device
        /// </summary>
        /// <param name="id">Offline device identifier</param>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            // The serial number and firmware version are copied from the identifier without the
            // length check used for HID devices, and both firmware update flags stay false.
            Id = id;

            Logger.Write("LINK180a_Part: Creating offline device factory");
            ProductName = LINK180_PRODUCT_NAME;
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;

            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = true;

            SoftphoneInFocus = Guid.Empty;

            HasAudioName = false;
            AudioName = string.Empty;

            settings = new SettingsOffline();
        }
        #endregion

        #region USB HID device constructor
        /// <summary>
        /// Create the device interface instance for USB HID
        /// </summary>
        /// <param name="id">USB HID device identifier</param>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = LINK180_PRODUCT_NAME;

            CanStartFirmwareUpdate = true;

            // If the embedded resource is missing, this throws FileNotFoundException, so
            // construction fails before any factory exists.
            XDocument deviceParametersDoc = GetDeviceParametersDoc();
            string deviceSettingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEVICE_SETTINGS_FILE_NAME);

            Logger.Write("LINK180a_Part: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(deviceParametersDoc, deviceSettingsFileName, false);

            Logger.Write(string.Format("LINK180a_Part: Creating device instance for {0}", id.DevicePath));
            // A null result here is read as a device that is in firmware update mode.
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (device == null)
            {
                Logger.Write("LINK180a_Part: Creating device instance in update mode");
                ProductName = LINK180_PRODUCT_NAME;
                IsInFirmwareUpdateMode = true;

                // In update mode there is no device, so the serial comes from the USB identifier.
                // The firmware version stays unset and SupportsFirmwareVersion stays false.
                string serialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    SupportsSerialNumber = true;
                    SerialNumber = serialNumber;
                }

                // The early return skips the audio name read and the Settings construction, both
                // of which need a live device.
                settings = new SettingsOffline();
                return;
            }

            Logger.Write("LINK180a_Part: LINK180a HID device instance created");

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            // Any exception while reading the audio name is swallowed. HasAudioName then stays
            // false and AudioName stays null.
            try
            {
                AudioName = device.GetStringParameter(AUDIO_NAME_PARAMETER_ID, -1);
                HasAudioName = true;
            }
            catch (Exception)
            {
            }

            SoftphoneInFocus = Guid.Empty;
            // Settings is given both the device and this instance, and the offline paths never
            // construct it.
            settings = new Settings(device, this);
        }

        #endregion Constructors

        #region Methods and properties - Generic

        public DeviceIdentifier Id { get; private set; }

        public String ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public String AudioName { get; private set; }

        public Uri ThumbnailImageUri { get { return new Uri(LINK180A_THUMBNAIL); } }

        public Uri FullSizeImageUri { get { return new Uri(LINK180A_IMAGE); } }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public String SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public bool SupportsUsbConnection { get { return true; } }

        /// <summary>
        /// This reports true even for offline instances and devices in update mode.
        /// </summary>
        public bool IsUsbConnected { get { return true; } }

        public bool SupportsBluetoothConnection { get { return false; } }

        public bool IsBluetoothConnected { get { return false; } }

        public IDevicePluginSettings Settings { get { return settings; } }

        public bool IsBusy { get; private set; }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch any exception and ignore them when closing device")]
        public void Dispose()
        {
            Logger.Write("LINK180a: device dispose");
            try
            {
                if (device != null)
                {
                    device.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                device = null;
            }

            try
            {
                if (obdeRexFactory != null)
                {
                    obdeRexFactory.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                obdeRexFactory = null;
            }
        }

        /// <summary>
        /// The settings are refreshed first so that listeners see the new values. ApplySettings and
        /// HasUnsavedChanges below raise no event.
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
        /// Write-only; the list goes straight to the settings object.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        public Guid SoftphoneInFocus { get; internal set; }

        internal object deviceAccessLock = new object();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch any exception")]
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Firmware update feature

        public bool SupportsResetSettingsToDefaultValues { get { return false; } }

        /// <summary>
        /// This method is empty, consistent with SupportsResetSettingsToDefaultValues returning
        /// false.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        #endregion Firmware update feature

        #endregion Methods and properties

        #region Private methods

        /// <summary>
        /// The manifest resource name must match the assembly's embedded path exactly, otherwise
        /// the stream is null. The reader and the stream are both closed before the loaded document
        /// is returned.
        /// </summary>
        private XDocument GetDeviceParametersDoc()
        {
            // Get device parameters doc from resource file
            XDocument deviceParametersDoc;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LINK180a.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    deviceParametersDoc = XDocument.Load(reader);
                }
            }
            return deviceParametersDoc;
        }

        /// <summary>
        /// Returns the first realSerialNumberLength characters unless the input is null, empty, too
        /// short, or that prefix is one repeated character. With a length of 12: "ABC123456789XY"
        /// gives "ABC123456789", "000000000000" gives an empty string because its distinct count is
        /// 1, and "12345" gives an empty string. The result is never null, and callers leave
        /// SupportsSerialNumber false when it is empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, Int32 realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber))
            {
                if (serialNumber.Length >= realSerialNumberLength)
                {
                    string s = serialNumber.Substring(0, realSerialNumberLength);
                    int distinctCount = s.Distinct().Count();
                    if (distinctCount != 1)
                    {
                        realSerialNumber = s;
                    }
                }
            }
            return realSerialNumber;
        }
        #endregion Private methods
    }
}
