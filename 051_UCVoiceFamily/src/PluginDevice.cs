namespace UCVoiceFamily
{
    using DeviceApi;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using FirmwareUpdateFeatureInterface;
    using ObdeRex;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Implements device-specific logic to create and own a device's state machine,
    /// and to proxy device operations to that state machine.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IDisposable, System.ComponentModel.INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        private const string UC_VOICE_150_PRODUCT_NAME = "Vendorco UC VOICE 150";
        private const string UC_VOICE_250_PRODUCT_NAME = "Vendorco UC VOICE 250";
        private const string UC_VOICE_550_PRODUCT_NAME = "Vendorco UC VOICE 550";
        private const string UC_VOICE_750_PRODUCT_NAME = "Vendorco UC VOICE 750";
        private const string UC_VOICE_150_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_150_duo.png";
        private const string UC_VOICE_150_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_150_mono.png";
        private const string UC_VOICE_250_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_250.png";
        private const string UC_VOICE_550_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_550_duo.png";
        private const string UC_VOICE_550_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_550_mono.png";
        private const string UC_VOICE_750_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_750_duo.png";
        private const string UC_VOICE_750_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_750_mono.png";
        
        // Pack URI unknown so using application resource, which needs to be set to "Resource", "Do not copy"
        private const string UC_VOICE_150_DUO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_150_duo_380x380.png";
        private const string UC_VOICE_150_MONO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_150_mono_380x380.png";
        private const string UC_VOICE_250_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_250_380x380.png";
        private const string UC_VOICE_550_DUO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_550_duo_380x380.png";
        private const string UC_VOICE_550_MONO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_550_mono_380x380.png";
        private const string UC_VOICE_750_DUO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_750_duo_380x380.png";
        private const string UC_VOICE_750_MONO_IMAGE = "pack://application:,,,/UCVoiceFamily_Part;component/Resources/UC_VOICE_750_mono_380x380.png";
        
        /// <summary>
        /// Number of leading serial number characters kept; see GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 7;

        private ObdeRexFactory obdeRexFactory;
        private IDevice device;

        private readonly SettingsBase settings;


        /// <summary>
        /// Handle the DevicePlugin exception event, passing it up to the containing app
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        /// <summary>
        /// Either an OfflineDeviceIdentifier or a UsbHidDeviceIdentifier, depending on the
        /// constructor used; the getters below test for the offline type first.
        /// </summary>
        public DeviceIdentifier Id { get; private set; }

        /// <summary>
        /// Gets the Device Product name.
        /// </summary>
        public string ProductName
        {
            get
            {
                int productid = 0;

                var tempid = Id as OfflineDeviceIdentifier;
                if (tempid != null)
                {
                    // A null ProductId on the offline identifier makes this cast throw
                    // InvalidOperationException; the constructor maps null to 0 only for the
                    // update URL. The live device is used only when the identifier is not an
                    // offline one. With neither, the id stays 0 and the default case throws.
                    productid = (Int32)tempid.ProductId;
                }
                else if (device != null)
                {
                    productid = device.ProductId;
                }

                // The cases here, in ThumbnailImageUri, FullSizeImageUri and
                // InitializeCheckForUpdateUrl must cover the same product ids; an id missing from
                // one of these switches makes that getter throw ArgumentException.
                switch (productid)
                {
                    case 48:
                    case 49:
                    case 50:
                    case 51:
                        return UC_VOICE_550_PRODUCT_NAME;
                    case 64:
                    case 65:
                    case 66:
                    case 67:
                        return UC_VOICE_150_PRODUCT_NAME;

                    case 832:
                    case 833:
                        return UC_VOICE_250_PRODUCT_NAME;

                    case 1872:
                    case 1873:
                    case 1874:
                    case 1875:
                        return UC_VOICE_750_PRODUCT_NAME;

                    default:
                        throw new ArgumentException();
                }
            }
        }


        /// <summary>
        /// Is the audioname supporte?
        /// </summary>
        public bool HasAudioName { get; private set; }

        /// <summary>
        /// Gets the an audio name, which is used by text to speech servers.
        /// </summary>
        public string AudioName { get; private set; }



        /// <summary>
        /// Gets the Uri to the thumbnail product image.
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get
            {
                int productid = 0;

                var offlineid = Id as OfflineDeviceIdentifier;
                if (offlineid != null)
                {
                    productid = (Int32)offlineid.ProductId;
                }
                else if (device != null)
                {
                    productid = device.ProductId;
                }

                switch (productid)
                {
                    // The duo/mono split differs per model: for the 550 and 750, 48/50 and
                    // 1872/1874 are duo, while for the 150, 64/65 are duo and 66/67 mono, as
                    // labelled in InitializeCheckForUpdateUrl.
                    case 48:
                    case 50:
                        return new Uri(UC_VOICE_550_DUO_THUMBNAIL);
                    case 49:
                    case 51:
                        return new Uri(UC_VOICE_550_MONO_THUMBNAIL);

                    case 64:
                    case 65:
                        return new Uri(UC_VOICE_150_DUO_THUMBNAIL);
                    case 66:
                    case 67:
                        return new Uri(UC_VOICE_150_MONO_THUMBNAIL);

                    case 832:
                    case 833:
                        return new Uri(UC_VOICE_250_THUMBNAIL);

                    case 1872:
                    case 1874:
                        return new Uri(UC_VOICE_750_DUO_THUMBNAIL);
                    case 1873:
                    case 1875:
                        return new Uri(UC_VOICE_750_MONO_THUMBNAIL);

                    default:
                        throw new ArgumentException();
                }
            }
        }

        /// <summary>
        /// Gets the Uri to the full size product image.
        /// </summary>
        public Uri FullSizeImageUri
        {
            get
            {
                int productid = 0;

                var offlineid = Id as OfflineDeviceIdentifier;
                if (offlineid != null)
                {
                    productid = (Int32)offlineid.ProductId;
                }
                else if (device != null)
                {
                    productid = device.ProductId;
                }

                switch (productid)
                {
                    // Same product id grouping as ThumbnailImageUri; keep both in step.
                    case 48:
                    case 50:
                        return new Uri(UC_VOICE_550_DUO_IMAGE);
                    case 49:
                    case 51:
                        return new Uri(UC_VOICE_550_MONO_IMAGE);

                    case 64:
                    case 65:
                        return new Uri(UC_VOICE_150_DUO_IMAGE);
                    case 66:
                    case 67:
                        return new Uri(UC_VOICE_150_MONO_IMAGE);

                    case 832:
                    case 833:
                        return new Uri(UC_VOICE_250_IMAGE);

                    case 1872:
                    case 1874:
                        return new Uri(UC_VOICE_750_DUO_IMAGE);
                    case 1873:
                    case 1875:
                        return new Uri(UC_VOICE_750_MONO_IMAGE);

                    default:
                        throw new ArgumentException();
                }
            }
        }

        public bool SupportsFirmwareVersion { get; private set; }

        /// <summary>
        /// Gets the version number the Title area, in the form e.g. "2.2.1"
        /// If version cannot be queried from device, the flag "SupportsFirmwareVersion"
        /// should be set to False, and the empty version is returned too.
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets boolean indicating if the product supports serial numbers.
        /// </summary>
        public bool SupportsSerialNumber { get; private set; }

        /// <summary>
        /// Gets the serial number. Returns serial number read from the device or empty string.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets boolean indicating if the device supports softphone integration
        /// or if it is a "basic" product (focus being fitting and wearability; no pairing, no softphone intergration).
        /// </summary>
        public bool SupportsSoftphoneIntegration { get { return device != null; } }

        /// <summary>
        /// Handles if the device has usb connection the UCVoice150 devices.
        /// </summary>
        public bool SupportsUsbConnection { get { return true; }}

        /// <summary>
        /// Handles if the device has usb connection for UCVoice150 devices.
        /// We just say true as we always have an usb Connection for this product, 
        /// or it will not be in the Integration Engine system. 
        /// </summary>
        public bool IsUsbConnected { get { return true; } }

        /// <summary>
        /// Handles if the device has bluetooth connection for UCVoice150 devices.
        /// We just say false for UCVoice150.
        /// </summary>
        public bool SupportsBluetoothConnection { get { return false; }}

        /// <summary>
        /// Handles if the device has bluetooth connection for UCVoice150 devices.
        /// We just say false as we have don't have any Connection for this product, 
        /// or it will not be in the Integration Engine system. 
        /// </summary>
        public bool IsBluetoothConnected { get { return false; } }

        /// <summary>
        /// Gets the settings of the device.
        /// </summary>
        public IDevicePluginSettings Settings { get { return settings; } }

        /// <summary>
        /// Indicates if the device is busy with an operation that prevents new operations e.g. firmware update.
        /// </summary>
        public bool IsBusy { get; private set; }

        #region public METHODS ******************* public METHODS ************************* public METHODS **************** public METHODS *****


        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            Logger.Write("UCVoiceFamily part: Creating offline device factory");

            // Offline values are taken from the stored identifier as they are; the serial number
            // is not passed through GetRealSerialNumber.
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SoftphoneInFocus = Guid.Empty;

            // A missing product id becomes 0, which matches no case, so
            // SupportsFirmwareUpdateCheckUrl stays false and FirmwareUpdateCheckUrl stays null.
            InitializeCheckForUpdateUrl(id.ProductId ?? 0);

            // No device or factory is created here, so SupportsSoftphoneIntegration is false,
            // CanStartFirmwareUpdate stays false and Dispose has nothing to release.
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            // No softphone is in focus until it is set internally.
            SoftphoneInFocus = Guid.Empty;
            InitializeCheckForUpdateUrl(id.ProductId);
            // Only a connected USB device may start a firmware update; the offline constructor
            // leaves this false.
            CanStartFirmwareUpdate = true;

            // Loaded before the factory is initialized because Initialize takes it; a missing
            // embedded resource throws FileNotFoundException before any factory exists.
            var deviceParameters = this.GetDeviceParametersDoc();

            // Create cache file path
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // SpecialFolder.ApplicationData is the per-user roaming folder, so the settings cache
            // is kept per user.
            string deviceSettingsCache = Path.Combine(commonAppData, @"Vendorco\Direct\UCVoiceFamily_DeviceSettings.xml");

            Logger.Write("UCVoiceFamily part: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(deviceParameters, deviceSettingsCache, false);

            Logger.Write(string.Format("UCVoiceFamily part: Creating device instance for {0}", id.DevicePath));

            device = obdeRexFactory.CreateInstance(id.DevicePath);
            // A null instance aborts construction, so the caller never receives this object and
            // nothing after this point runs.
            if (device == null)
            {
                throw new Exception("UCVoiceFamily part: Failed to create UCVoice HID device instance");
            }
            Logger.Write("UCVoiceFamily part: UCVoice HID device instance created");

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;

            // When the check returns empty, SupportsSerialNumber stays false and SerialNumber
            // keeps its default of null, not an empty string.
            string sn = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(sn))
            {
                SupportsSerialNumber = true;
                SerialNumber = sn;
            }

            // Hardware & device support audio names
            try
            {
                // Any exception reading parameter 4 is taken to mean the device has no audio name,
                // leaving HasAudioName false and AudioName null. The flag is set after the read so
                // it is true only when the read succeeded.
                AudioName = device.GetStringParameter(4);
                HasAudioName = true;
            }
            catch (Exception)
            {
            }

            // Created last because it takes the live device and this instance; device is known to
            // be non-null here.
            settings = new SettingsInitialVersion(device, this);
        }
        #endregion

        #region IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members


        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            // Each release has its own try so that a throw from the device does not skip the
            // factory. The device is released before the factory that created it, and nulling the
            // fields makes a second Dispose a no-op.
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
                // After this, a USB-created instance has no device and no offline id, so
                // ProductName and the image getters fall back to id 0 and throw ArgumentException,
                // and SupportsSoftphoneIntegration becomes false.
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

        #endregion IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members ***** IDisposable Members

        #region Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic

        /// <summary>
        /// Takes the leading characters of the serial number and rejects them if they are all the same character.
        /// </summary>
        /// <param name="serialNumber">The raw serial number.</param>
        /// <param name="realSerialNumberLength">The real serial number number should consist this number of chars (7 for UCV150) in order to be valid.</param>
        /// <returns>The leading part of the serial number, or an empty string if it is not valid.</returns>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var realNumber = serialNumber.Substring(0, realSerialNumberLength);
                // Rejects a prefix made of one repeated character, such as "0000000", and keeps
                // any other prefix: "A12B345XYZ" gives "A12B345". A null value, or one shorter
                // than the required length, also yields an empty string.
                if (realNumber.Distinct().Count() != 1)
                {
                    realSerialNumber = realNumber;
                }
            }

            return realSerialNumber;
        }

        #endregion Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic   ***** Validation logic

        #region INotifyPropertyChanged members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged(string propertyName)
        {
             if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public void UpdateSettingsFromDevice()
        {
            // Listeners get "Settings" only after the settings call returns; if it throws, no
            // notification is raised.
            settings.UpdateSettingsFromDevice();

            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // As with UpdateSettingsFromDevice, the change is raised only after the value is
            // accepted by the settings object.
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            settings.ApplySettings();
            NotifyPropertyChanged("Settings");
        }

        public bool HasUnsavedChanges()
        {
            // Read-only query, so no change notification is raised.
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                settings.AvailableSoftphones = value;
            }
        }
        public Guid SoftphoneInFocus { get; internal set; }

        public bool SupportsFirmwareUpdateCheckUrl { get; private set; }

        public Uri FirmwareUpdateCheckUrl { get; private set; }

        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }
        public List<int> ProtectedParameterIds { set { } }
        #endregion

        #region DeveloperMenuExtensions

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return false;
            }
        }

        #endregion

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        private XDocument GetDeviceParametersDoc()
        {
            // The manifest resource name is built from the default namespace, folder and file name
            // and is matched exactly; renaming or moving the file makes this return null.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("UCVoiceFamily.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    // The document is fully read before the using blocks close the reader and
                    // stream, so the returned XDocument does not depend on them.
                    return XDocument.Load(reader);
                }
            }
        }

        private void InitializeCheckForUpdateUrl(int productId)
        {
            // Ids not listed, including the 0 used for a missing offline id, leave
            // SupportsFirmwareUpdateCheckUrl false and FirmwareUpdateCheckUrl null. The ids here
            // must match the three switches in the getters.
            switch (productId)
            {
                case 64: // UCV150 MS Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_150_MS_duo_PID0040.xml");
                    break;
                case 65: // UCV150 Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_150_duo_PID0041.xml");
                    break;
                case 66: // UCV150 MS Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_150_MS_mono_PID0042.xml");
                    break;
                case 67: // UCV150 Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_150_mono_PID0043.xml");
                    break;
                case 48: // UCV550 Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_550_duo_PID0030.xml");
                    break;
                case 49: // UCV550 Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_550_mono_PID0031.xml");
                    break;
                case 50: // UCV550 MS Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_550_MS_duo_PID0032.xml");
                    break;
                case 51: // UCV550 MS Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_550_MS_mono_PID0033.xml");
                    break;
                case 832: // Voice 250 Starterkit MS
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_250_MS_PID0340.xml");
                    break;
                case 833: // Voice 250 Starterkit
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_250_PID0341.xml");
                    break;
                case 1872: // UCV750 Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_750_stereo_PID0754.xml");
                    break;
                case 1873: // UCV750 Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_750_mono_PID0755.xml");
                    break;
                case 1874: // UCV750 MS Duo USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_750_MS_stereo_PID0756.xml");
                    break;
                case 1875: // UCV750 MS Mono USB
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://www.vendorco.example/firmwareinfo_VOICE_750_MS_mono_PID0757.xml");
                    break;
            }
        }
    }
}
