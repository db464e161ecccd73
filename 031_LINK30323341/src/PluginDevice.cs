using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ObdeRex;
using DeviceApi;

namespace LINK30_32_33_41
{
    public class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        private const string LINK30_THUMBNAIL = "pack://application:,,,/LINK30_32_33_41_Part;component/Resources/LINK_30_32_80x80.png";
        private const string LINK30_IMAGE = "pack://application:,,,/LINK30_32_33_41_Part;component/Resources/LINK_30_32_380x380.png";
        private const string LINK33_THUMBNAIL = "pack://application:,,,/LINK30_32_33_41_Part;component/Resources/LINK_33_41_80x80.png";
        private const string LINK33_IMAGE = "pack://application:,,,/LINK30_32_33_41_Part;component/Resources/LINK_33_41_380x380.png";
        private const int SERIAL_NUMBER_LENGTH = 12;
        private ObdeRexFactory obdeRexFactory;
        private readonly SettingsBase settings;
        private readonly bool isBudapest;

        /// <summary>
        /// The device handle. The property is internal to enable automated tests
        /// </summary>
        internal IDevice device;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///     The identifier for the device.
        /// </summary>
        public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public string AudioName { get; private set; }

        public bool HasAudioName { get; private set; }

        /// <summary>
        /// This setter only forwards to the current settings object. For offline and update-mode
        /// devices that object is SettingsOffline.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        public bool SupportsSoftphoneIntegration { get { return false; } }

        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        ///     The URI for the device's full size image (not less than 380x380).
        /// </summary>
        public Uri FullSizeImageUri
        {
            get
            {
                // Any device not matched by the isBudapest product IDs falls back to the LINK33
                // image.
                if (!isBudapest)
                {
                    //Not the right image but the best we have for now
                    return new Uri(LINK33_IMAGE);
                }
                return new Uri(LINK30_IMAGE);
            }
        }

        /// <summary>
        ///     The URI for the device's thumbnail image (exactly 80x80).
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get
            {
                if (!isBudapest)
                {
                    return new Uri(LINK33_THUMBNAIL);
                }
                return new Uri(LINK30_THUMBNAIL);
            }
        }

        /// <summary>
        ///     Indicates if a device operation is currently in progress and
        ///     thus the device will not respond to most requests. A subset of
        ///     device features will responde, though, such as enumerating the
        ///     currently available device parameters.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        ///     Indicates if the device is connected to the system over USB
        ///     (false = connected to the system by other means). The return
        ///     value is only relevant if <see cref="SupportsUsbConnection" />
        ///     is true.
        /// </summary>
        public bool IsUsbConnected { get { return true; } }

        /// <summary>
        ///     Indicates if the device has ability to connect over USB instead
        ///     of e.g. Bluetooth.
        /// </summary>
        public bool SupportsUsbConnection { get { return true; } }

        /// <summary>
        ///     The device settings that cannot be modified by general users.
        /// </summary>
        /// <value>A list of the IDs of the protected parameters.</value>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        /// <summary>
        ///     The serial number of the device. The serial number is only
        ///     present and valid if <see cref="SupportsSerialNumber" /> is true.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        ///     Indicates if the device communicates its serial number to the
        ///     system.
        /// </summary>
        public bool SupportsSerialNumber { get; private set; }

        /// <summary>
        ///     The device settings.
        /// </summary>
        public IDevicePluginSettings Settings { get { return settings; } }

        /// <summary>
        ///     Indicates if the device is connected to the system over wireless
        ///     bluetooth. If so, it may be that a firmware update cannot be
        ///     installed, or that it will take much longer. The return value is
        ///     only relevant if <see cref="SupportsBluetoothConnection" /> is
        ///     true.
        /// </summary>
        public bool IsBluetoothConnected { get { return false; } }

        /// <summary>
        ///     Indicates if the device has the ability to connect over wireless
        ///     bluetooth.
        /// </summary>
        public bool SupportsBluetoothConnection { get { return false; } }

        /// <summary>
        ///     Indicates if the device communicates its firmware version to the
        ///     system.
        /// </summary>
        public bool SupportsFirmwareVersion { get; private set; }

        /// <summary>
        ///     Indicates if the device and plugin has the ability to reset
        ///     settings to factory defaults.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues { get { return false; } }

        /// <summary>
        ///     The firmware version of the device. The firmware version is only
        ///     present and valid if <see cref="SupportsFirmwareVersion" /> is
        ///     true.
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        ///     Indicates if a firmware update for the device is in progress.
        ///     The return value is only relevant if
        ///     <see cref="SupportsFirmwareUpdate" /> is true.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }

        /// <summary>
        ///     The URL which will be requested when checking for new firmware
        ///     available. The returned XML file will be analyzed to check for
        ///     the availability of a firmware update for this device.
        /// </summary>
        public Uri FirmwareUpdateCheckUrl
        {
            get
            {
                // Devices not matched by the isBudapest product IDs are checked against the LINK33
                // firmware list.
                if (!isBudapest)
                {
                    return new Uri("https://www.vendor.example/firmwareinfo_LINK33_PID0928.xml");
                }
                return new Uri("https://www.vendor.example/firmwareinfo_LINK30_PID0926.xml");
            }
        }

        /// <summary>
        /// Indicates if the device communicates its file indentification number to the system.
        /// </summary>
        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

        /// <summary>
        ///     Indicates if the device is currently in firmware update mode.
        ///     The return value is only relevant if
        ///     <see cref="SupportsFirmwareUpdate" /> is true.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; private set; }

        /// <summary>
        /// Device created from a known offline
        /// </summary>
        /// <param name="id"></param>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Logger.Write("LINK30_32_33_41: Creating offline device factory");

            Id = id;
            ProductName = id.ProductName;
            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;
            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;
            this.SoftphoneInFocus = Guid.Empty;
            AudioName = string.Empty;
            // The same product ID test is repeated in all three constructors, so a change to it
            // must be made in each one.
            isBudapest = id.ProductId == 0x08E5 || id.ProductId == 0x08E6 || id.ProductId == 0x9350;
            // Offline devices get SettingsOffline, and their serial and firmware come from the
            // stored identifier rather than from hardware.
            settings = new SettingsOffline();
        }

        /// <summary>
        /// Device created from a new USB device that is in firmware update mode
        /// </summary>
        /// <param name="id"></param>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            Logger.Write("LINK30_32_33_41: Creating device instance in update mode");
            // Only product ID 0x08E6 gets the "LINK 30/32" name here. Every other ID in update
            // mode is named "LINK 33/41".
            ProductName = id.ProductId == 0x08E6 ? "LINK 30/32" : "LINK 33/41";
            // In update mode no serial or firmware version is read, so both Supports flags stay
            // false.
            this.IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;
            isBudapest = id.ProductId == 0x08E5 || id.ProductId == 0x08E6 || id.ProductId == 0x9350;
            // Update-mode instances have no device or factory, so Dispose does nothing for them.
            settings = new SettingsOffline();
        }

        /// <summary>
        /// Device created from a new USB device
        /// </summary>
        /// <param name="id"></param>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;

            CanStartFirmwareUpdate = true;
            this.SoftphoneInFocus = Guid.Empty;
            // This throws FileNotFoundException when the embedded resource is missing, before any
            // factory or device is created.
            var deviceParameters = GetDeviceParametersDoc();
            string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Vendor\\Direct\\LINK30_32_33_41_DeviceSettings.xml");

            Logger.Write("LINK30_32_33_41: Creating HID device factory");
            this.obdeRexFactory = new ObdeRexFactory();
            // The factory must be initialized with the parameter document and settings path before
            // CreateInstance is called.
            this.obdeRexFactory.Initialize(deviceParameters, settingsPath, false);

            Logger.Write(string.Format("LINK30_32_33_41: Creating device instance for {0}", id.DevicePath));

            this.device = this.obdeRexFactory.CreateInstance(id.DevicePath);

            // A null instance aborts construction, so a PluginDevice built from a HID identifier
            // always holds a device afterwards.
            if (this.device == null)
            {
                throw new Exception("LINK30_32_33_41: CreateInstance could not create an instance");
            }

            // isBudapest chooses the LINK30 images and update URL. Any product ID outside these
            // three gets the LINK33 variants.
            isBudapest = id.ProductId == 0x08E5 || id.ProductId == 0x08E6 || id.ProductId == 0x9350;

            // Resolving the device information
            ProductName = device.Name;
            FirmwareVersion = device.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            // SerialNumber and SupportsSerialNumber are set only for a usable serial. Otherwise
            // SerialNumber stays null and SupportsSerialNumber stays false.
            var serialNumber = PluginDevice.GetRealSerialNumber(device.SerialNumber);

            if (!string.IsNullOrEmpty(serialNumber))
            {
                SerialNumber = serialNumber;
                this.SupportsSerialNumber = true;
            }

            // AudioName is read only when the device reports parameter 4. Otherwise it stays null,
            // whereas the offline constructor sets it to an empty string.
            HasAudioName = device.IsParameterSupported(4);
            if (HasAudioName)
            {
                AudioName = device.GetStringParameter(4, -1);
            }

            // Settings is created last because it needs the resolved device and this plugin
            // instance.
            this.settings = new Settings(this.device, this);
        }


        public void ApplySettings()
        {
            this.settings.ApplySettings();
            // After every settings operation "Settings" is raised, so listeners re-read the whole
            // settings object.
            NotifyPropertyChanged("Settings");
        }

        public bool HasUnsavedChanges()
        {
            return this.settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            this.settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public void ResetDevicePassword()
        {
            return;
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void UpdateSettingsFromDevice()
        {
            this.settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            this.settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Invokes Dispose on the device and device factory object
        /// </summary>
        public void Dispose()
        {
            // The device and the factory are disposed in separate try blocks, so a failure
            // disposing the device still lets the factory be disposed. The device is disposed
            // before the factory that created it.
            try
            {
                if (this.device != null)
                {
                    this.device.Dispose();
                }
            }
            catch (Exception)
            {
                // Ignored
            }
            finally
            {
                // The field is cleared in finally, so a second Dispose call skips the device even
                // if the first Dispose threw.
                this.device = null;
            }

            try
            {
                if (this.obdeRexFactory != null)
                {
                    this.obdeRexFactory.Dispose();
                }
            }
            catch (Exception)
            {
                // Ignored
            }
            finally
            {
                // The factory field is cleared the same way, which makes repeated Dispose calls
                // harmless.
                this.obdeRexFactory = null;
            }
        }

        internal void NotifyPropertyChanged(string propertyName)
        {
            // When there are no subscribers this method does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private XDocument GetDeviceParametersDoc()
        {
            XDocument doc;
            // The manifest resource name is the default namespace plus folder plus file name.
            // Renaming any of them makes the stream null.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LINK30_32_33_41.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }
                // The reader and the stream are both closed before the document is returned. The
                // loaded XDocument stays usable because it holds everything in memory.
                using (var reader = System.Xml.XmlReader.Create(stream))
                    doc = XDocument.Load(reader);
            }

            return doc;
        }

        private static string GetRealSerialNumber(string serialNumber)
        {
            var realSerialNumber = string.Empty;

            // Strange condition can come from S4 firmware bug 
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= SERIAL_NUMBER_LENGTH)
            {
                // Only the first 12 characters are kept. For example, "0123456789ABCDEF" yields
                // "0123456789AB". A null value or one shorter than 12 yields an empty string.
                var trimmedSerialNumber = serialNumber.Substring(0, SERIAL_NUMBER_LENGTH);

                // A prefix made of one repeated character is discarded. For example,
                // "000000000000XYZ" yields an empty string, so the caller then leaves the serial
                // unsupported.
                if (trimmedSerialNumber.Distinct().Count() != 1)
                {
                    // There are more than one character in the string
                    realSerialNumber = trimmedSerialNumber;
                }
            }

            return realSerialNumber;
        }
    }
}
