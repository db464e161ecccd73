/*
 * Wraps one device behind the host's device-plugin and firmware-update interfaces, in one of three
 * modes chosen by the constructor overload. The modes are an offline record built from stored
 * identifier data, a USB device already in firmware update mode, or a live HID device opened
 * through an ObdeRex factory. Settings calls are forwarded to the SettingsBase object that the
 * constructor picked, and each call that may change values raises PropertyChanged for "Settings"
 * afterwards. The live device handle is shared with the Settings object, and Dispose releases the
 * device under deviceAccessLock and then the factory.
 */
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;

namespace SPEAK410
{
    /// <summary>
    /// Facade class for deviceApi.Device
    /// </summary>
    public class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with this instance as sender, the exception,
        /// and a flag telling whether it is critical.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }
        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }
        /// <summary>
        /// Builds a new pack URI from the constant on every read, so each caller gets its own Uri
        /// instance.
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get { return new Uri(SPEAK410_THUMBNAIL); }
        }

        public Uri FullSizeImageUri
        {
            get { return new Uri(SPEAK410_IMAGE); }
        }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public bool SupportsSoftphoneIntegration { get { return true; } }
        public bool SupportsUsbConnection { get { return true; } }
        /// <summary>
        /// Reported as connected unconditionally; the device object is not queried.
        /// </summary>
        public bool IsUsbConnected { get { return true; } }
        public bool SupportsBluetoothConnection { get { return false; } }
        public bool IsBluetoothConnected { get; private set; }

        /// <summary>
        /// Offline and update-mode instances get a SettingsOffline object here; only the HID
        /// constructor creates a Settings object bound to the live device.
        /// </summary>
        public DevicePluginInterface.IDevicePluginSettings Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// The notification follows the refresh even if no value changed, but it is skipped if the
        /// settings call throws.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            this.NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            this.NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            settings.ApplySettings();
            this.NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Read-only query, so unlike the other settings calls it raises no notification.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            this.NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only: there is no getter, and values go straight to the settings object.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set { settings.ProtectedParameterIds = value; }
        }

        public bool SupportsResetSettingsToDefaultValues { get { return false; } }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { settings.AvailableSoftphones = value; }
        }

        /// <summary>
        /// The offline and HID constructors set this to Guid.Empty, and the update-mode instance
        /// keeps the default, which is also Guid.Empty. The internal setter lets other code in the
        /// assembly change it.
        /// </summary>
        public Guid SoftphoneInFocus { get; internal set; }

        public bool IsBusy { get; private set; }

        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

        public Uri FirmwareUpdateCheckUrl
        {
            get { return new Uri("https://www.fabrikam.example/firmwareinfo_SPEAK410.xml"); }
        }

        /// <summary>
        /// True for update-mode and HID instances; offline instances keep the default false.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }

        public bool IsInFirmwareUpdateMode { get; private set; }

        private const string SPEAK410_THUMBNAIL = "pack://application:,,,/SPEAK410_Part;component/Resources/SPEAK410_80x80.png";

        private const string SPEAK410_IMAGE = "pack://application:,,,/SPEAK410_Part;component/Resources/SPEAK410_380x380.png";

        private const string SPEAK410_SETTINGS_FILE = @"Fabrikam\Direct\SPEAK410_DeviceSettings.xml";

        private const string SPEAK410_SETTINGS_CONFIG_FILE = "SPEAK410.Resources.DeviceParameters.xml";

        private const string SPEAK410_PRODUCT_NAME = "Fabrikam SPEAK410";

        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Lock for the device field. It is internal so other classes in the assembly can take the
        /// same lock, and Dispose holds it while tearing the device down.
        /// </summary>
        internal object deviceAccessLock = new object();

        private ObdeRex.ObdeRexFactory obdeRexFactory;

        private readonly SettingsBase settings;

        /// <summary>
        /// The real device instance
        /// </summary>
        internal DeviceApi.IDevice device;

        /// <summary>
        /// Offline instance: identity, serial number and firmware version come from the stored
        /// identifier, no device is opened, and HasAudioName stays false with an empty AudioName.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            this.Id = id;
            this.ProductName = SPEAK410_PRODUCT_NAME;

            Logger.Write("SPEAK410: Creating offline device instance");

            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;

            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;
            this.AudioName = string.Empty;

            this.SoftphoneInFocus = System.Guid.Empty;

            settings = new SettingsOffline();
        }

        /// <summary>
        /// Update-mode instance: only Id and product name are known. Serial number, firmware
        /// version and audio name stay unset, and their Supports flags stay false.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            this.Id = id;
            this.ProductName = SPEAK410_PRODUCT_NAME;

            Logger.Write("SPEAK410: Creating device instance in update mode");
            this.IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;

            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            this.Id = id;
            this.ProductName = SPEAK410_PRODUCT_NAME;

            Logger.Write("SPEAK410: Creating HID device instance");

            // The parameter description is loaded first because the factory is initialized with it
            // and with the per-user settings file path under the roaming application data folder.
            XDocument parametersDoc = DeviceParametersDoc();
            var settingsPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), SPEAK410_SETTINGS_FILE);

            obdeRexFactory = new ObdeRex.ObdeRexFactory();
            obdeRexFactory.Initialize(parametersDoc, settingsPath, false);

            Logger.Write(string.Format("SPEAK410: Creating USB connected device instance. DevicePath: {0}", id.DevicePath));

            this.device = obdeRexFactory.CreateInstance(id.DevicePath);

            // A null result aborts construction, so no HID instance exists without a device.
            if (this.device == null)
            {
                throw new Exception("SPEAK410: CreateInstance could not create an instance");
            }

            FirmwareVersion = this.device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            CanStartFirmwareUpdate = true;
            SoftphoneInFocus = System.Guid.Empty;

            // The serial number is reported only when GetRealSerialNumber accepts it; otherwise
            // SupportsSerialNumber stays false and SerialNumber stays null.
            string realSerialNumber = GetRealSerialNumber(device.SerialNumber);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SerialNumber = realSerialNumber;
                SupportsSerialNumber = true;
            }

            // Reading the audio name may throw. The failure is absorbed so construction continues,
            // leaving AudioName null and HasAudioName false.
            try
            {
                AudioName = device.GetStringParameter(4, -1);
                HasAudioName = !string.IsNullOrEmpty(AudioName);
            }
            catch (Exception)
            {
            }

            // Created last, once the device is known to be non-null; it receives both the device
            // and this instance.
            settings = new Settings(device, this);
        }

        /// <summary>
        /// Invoke Dispose from the HidDevice class
        /// </summary>
        public void Dispose()
        {
            Logger.Write("SPEAK410: Dispose()");

            // Teardown runs under the lock so it cannot overlap other holders of deviceAccessLock.
            // The finally clears the field even when the device's Dispose throws, so a second
            // Dispose call finds null and skips it.
            lock (deviceAccessLock)
            {
                try
                {
                    if (this.device != null)
                    {
                        this.device.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    this.device = null;
                }
            }

            // The factory is released only after the device it created, and outside the lock. Its
            // field is cleared the same way, so repeated Dispose calls skip it.
            try
            {
                if (this.obdeRexFactory != null)
                {
                    this.obdeRexFactory.Dispose();
                }
            }
            catch (Exception)
            {
            }
            finally 
            {
                this.obdeRexFactory = null;
            }
        }

        /// <summary>
        /// Forwards to subscribers if there are any. The return value is true whether or not anyone
        /// listened.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (this.ExceptionFromWorkerThread != null)
            {
                this.ExceptionFromWorkerThread(this, exception, critical);
            }

            // always disable subsequent exceptions
            return true;
        }

        /// <summary>
        /// Get the XDocument for DeviceParameters.xml
        /// </summary>
        /// <returns></returns>
        private static XDocument DeviceParametersDoc()
        {
            // Reads the embedded resource by its manifest name. GetManifestResourceStream returns
            // null when no resource has that name, and that case is turned into a
            // FileNotFoundException.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(SPEAK410_SETTINGS_CONFIG_FILE))
            {
                if (stream == null)
                {
                    throw new System.IO.FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
                }

                using (var xmlReader = System.Xml.XmlReader.Create(stream))
                {
                    return XDocument.Load(xmlReader);
                }
            }
        }

        /// <summary>
        /// Parsing the real serialnumber out of the serialnumber of the device
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        private static string GetRealSerialNumber(string serialNumber)
        {
            string realSerialNumber = string.Empty;

            // Example: "ABCD12345678XY" keeps "ABCD12345678". "000000000000" is rejected because
            // all 12 leading characters are the same. Null, empty, or anything under 12 characters
            // yields an empty string.
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= SERIAL_NUMBER_LENGTH)
            {
                string temp = serialNumber.Substring(0, SERIAL_NUMBER_LENGTH);

                if (temp.Distinct().Count() != 1)
                {
                    realSerialNumber = temp;
                }
            }

            return realSerialNumber;
        }

        /// <summary>
        /// Property changed event that can be used to notify that the settings have changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify that a property has changed
        /// </summary>
        /// <param name="propertyName"></param>
        internal void NotifyPropertyChanged(string propertyName)
        {
            // The event is raised only when there is at least one subscriber.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
