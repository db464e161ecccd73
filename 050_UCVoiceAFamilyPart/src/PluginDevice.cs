/*
 * Wraps one headset of a product family for the device-plugin host. It is built either as a live
 * USB HID device opened through ObdeRexFactory or as an offline record made from stored identifier
 * data. Product name, images and firmware update URL are all chosen from a product ID, which
 * GetProductId takes from the offline identifier, the opened device or the USB identifier, in that
 * order. The USB constructor loads the embedded parameter XML, initializes the factory and creates
 * the device; when creation yields null, the object stays in firmware update mode with offline
 * settings. Settings calls are forwarded to the settings object and followed by a Settings change
 * notification, and Dispose releases the device and then the factory.
 */
using DevicePluginInterface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DeviceApi;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace UCVoiceAFamily_Part
{
    /// <summary>
    /// One instance stands for one connected or remembered device. The device and obdeRexFactory
    /// fields are set only by the USB constructor and cleared by Dispose, while settings is
    /// assigned on every constructor path that completes.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IFirmwareUpdateFeature
    {
        const string UC_VOICE_150A_PRODUCT_NAME = "Contoso UC VOICE 150a";
        const string UC_VOICE_250A_PRODUCT_NAME = "Contoso UC VOICE 250a";
        const string UC_VOICE_550A_PRODUCT_NAME = "Contoso UC VOICE 550a";
        const string UC_VOICE_750A_PRODUCT_NAME = "Contoso UC VOICE 750a";

        private const string UC_VOICE_150A_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_150a_duo.png";
        private const string UC_VOICE_150A_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_150a_mono.png";
        private const string UC_VOICE_250A_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_250a.png";
        private const string UC_VOICE_550A_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_550a_duo.png";
        private const string UC_VOICE_550A_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_550a_mono.png";
        private const string UC_VOICE_750A_DUO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_750a_duo.png";
        private const string UC_VOICE_750A_MONO_THUMBNAIL = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_750a_mono.png";

        private const string UC_VOICE_150A_DUO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_150a_duo_380x380.png";
        private const string UC_VOICE_150A_MONO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_150a_mono_380x380.png";
        private const string UC_VOICE_250A_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_250a_380x380.png";
        private const string UC_VOICE_550A_DUO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_550a_duo_380x380.png";
        private const string UC_VOICE_550A_MONO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_550a_mono_380x380.png";
        private const string UC_VOICE_750A_DUO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_750a_duo_380x380.png";
        private const string UC_VOICE_750A_MONO_IMAGE = "pack://application:,,,/UCVoiceAFamily_Part;component/Resources/UC_VOICE_750a_mono_380x380.png";

        /// <summary>
        /// Number of leading characters of a reported serial that GetRealSerialNumber keeps; any
        /// characters after them are dropped.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Created and initialized only by the USB constructor, and owned by this object: Dispose
        /// releases it after the device it created.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Null for offline objects, for devices that could not be opened (firmware update mode)
        /// and after Dispose. SupportsSoftphoneIntegration and GetProductId both test it.
        /// </summary>
        private IDevice device;
        /// <summary>
        /// Holds either SettingsOffline or Settings bound to the open device. Every settings member
        /// of this class forwards to it without a null check.
        /// </summary>
        private SettingsBase settings;

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public DevicePluginInterface.DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public Uri ThumbnailImageUri
        {
            get
            {
                // Consecutive product IDs share one image, so 0x0342 and 0x0343 give the same URI,
                // as do 0x034e and 0x034f. Any ID outside 0x0342–0x034F, including the 0 that
                // GetProductId returns when it finds no source, makes this getter throw
                // ArgumentException.
                int productID = GetProductId();
                switch (productID)
                {
                    case 0x0342:
                    case 0x0343:
                        return new Uri(UC_VOICE_150A_DUO_THUMBNAIL);
                    case 0x0344:
                    case 0x0345:
                        return new Uri(UC_VOICE_150A_MONO_THUMBNAIL);
                    case 0x0346:
                    case 0x0347:
                        return new Uri(UC_VOICE_250A_THUMBNAIL);
                    case 0x0348:
                    case 0x0349:
                        return new Uri(UC_VOICE_550A_DUO_THUMBNAIL);
                    case 0x034a:
                    case 0x034b:
                        return new Uri(UC_VOICE_550A_MONO_THUMBNAIL);
                    case 0x034c:
                    case 0x034d:
                        return new Uri(UC_VOICE_750A_DUO_THUMBNAIL);
                    case 0x034e:
                    case 0x034f:
                        return new Uri(UC_VOICE_750A_MONO_THUMBNAIL);
                    default:
                        throw new ArgumentException();
                }
            }
        }

        public Uri FullSizeImageUri
        {
            get
            {
                // Uses the same ID pairs as ThumbnailImageUri, mapped to the larger images. A new
                // product ID has to be added here, in ThumbnailImageUri, in GetProductName and in
                // InitializeCheckForUpdateUrl.
                int productID = GetProductId();
                switch (productID)
                {
                    case 0x0342:
                    case 0x0343:
                        return new Uri(UC_VOICE_150A_DUO_IMAGE);
                    case 0x0344:
                    case 0x0345:
                        return new Uri(UC_VOICE_150A_MONO_IMAGE);
                    case 0x0346:
                    case 0x0347:
                        return new Uri(UC_VOICE_250A_IMAGE);
                    case 0x0348:
                    case 0x0349:
                        return new Uri(UC_VOICE_550A_DUO_IMAGE);
                    case 0x034a:
                    case 0x034b:
                        return new Uri(UC_VOICE_550A_MONO_IMAGE);
                    case 0x034c:
                    case 0x034d:
                        return new Uri(UC_VOICE_750A_DUO_IMAGE);
                    case 0x034e:
                    case 0x034f:
                        return new Uri(UC_VOICE_750A_MONO_IMAGE);
                    default:
                        throw new ArgumentException();
                }
            }
        }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration
        {
            get
            {
                // Becomes false after Dispose, because Dispose sets device to null.
                return (device != null);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return (false);
            }
        }

        public bool SupportsUsbConnection
        {
            get { return true; }
        }

        public bool IsUsbConnected
        {
            get { return true; }
        }

        public bool SupportsBluetoothConnection
        {
            get { return false; }
        }

        public bool IsBluetoothConnected
        {
            get { return false; }
        }

        public IDevicePluginSettings Settings
        {
            get { return settings; }
        }

        public bool IsBusy
        {
            get;
            private set;
        }

        public void UpdateSettingsFromDevice()
        {
            // Raising a Settings change after each forwarded call lets PropertyChanged listeners
            // re-read the settings object, which remains the same instance.
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // A null newValue throws NullReferenceException at the ToString call, before the
            // settings object is touched.
            Logger.Write(string.Format("Setting: {0} changed to {1}", id, newValue.ToString()));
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
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            // Write-only: the list is handed straight to the settings object and is not kept here.
            set { settings.AvailableSoftphones = value; }
        }

        public Guid SoftphoneInFocus
        {
            get;
            // Starts as Guid.Empty in both constructors and can be changed only from inside this
            // assembly.
            internal set;
        }

        public bool SupportsFirmwareUpdateCheckUrl { get; private set; }
        public Uri FirmwareUpdateCheckUrl { get; private set; }
        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }

        public List<int> ProtectedParameterIds
        {
            // Write-only, like AvailableSoftphones; the IDs are stored on the settings object.
            set { settings.ProtectedParameterIds = value; }
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        /// <summary>
        /// Builds a device from stored identifier data. No factory or device is created, so
        /// SupportsSoftphoneIntegration is false, and CanStartFirmwareUpdate and
        /// IsInFirmwareUpdateMode keep their default of false.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            this.Id = id;
            Logger.Write("UCVoiceAFamily part: Creating offline device factory");
            // Id has to be assigned before this call, because GetProductName reads it through
            // GetProductId. When the identifier has no ProductId, the lookup falls through to the
            // other sources and can end in ArgumentException.
            this.ProductName = GetProductName();
            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;
            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;
            this.SoftphoneInFocus = Guid.Empty;

            // A missing product ID becomes 0, which matches no case, so
            // SupportsFirmwareUpdateCheckUrl stays false and FirmwareUpdateCheckUrl stays null.
            InitializeCheckForUpdateUrl(id.ProductId ?? 0);
            this.settings = new SettingsOffline();
        }

        /// <summary>
        /// Opens a live USB HID device. The product name and update URL are fixed first, and only
        /// then is the factory initialized and the device created.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            this.Id = id;
            this.SoftphoneInFocus = Guid.Empty;
            // This call and GetProductName run before device is created, so the product ID comes
            // from the identifier rather than from the device.
            InitializeCheckForUpdateUrl(id.ProductId);
            this.CanStartFirmwareUpdate = true;            
            this.ProductName = GetProductName();

            XDocument parameters = GetDeviceParametersDoc();
            string settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Contoso\\Direct\\UCVoiceAFamily_DeviceSettings.xml");

            Logger.Write("UCVoiceAFamily part: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            // The factory receives the embedded parameter document and the settings file path
            // under the roaming application data folder. Initialize has to finish before
            // CreateInstance is called.
            obdeRexFactory.Initialize(parameters, settingPath, false);
            Logger.Write(string.Format("UCVoiceAFamily part: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);

            // A null device is treated as one that can only be updated. It keeps the product name
            // and update URL already set, takes its serial from the HID identifier, gets offline
            // settings and returns early. As a result FirmwareVersion stays null, and
            // SupportsFirmwareVersion and HasAudioName stay false.
            if (device == null)
            {
                Logger.Write("UCVoiceAFamily part: Creating device instance in update mode");
                IsInFirmwareUpdateMode = true;
                string serialNumber = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
                if (!string.IsNullOrEmpty(serialNumber))
                {
                    SupportsSerialNumber = true;
                    SerialNumber = serialNumber;
                }

                this.settings = new SettingsOffline();

                return;
            }

            Logger.Write("UCVoiceAFamily part: UCVoice HID device instance created");
            this.FirmwareVersion = device.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            // A serial that is too short, or that is made of one repeated character, comes back
            // empty here, and SupportsSerialNumber then stays false.
            var serialNumberWithoutCheckSum = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if(!string.IsNullOrEmpty(serialNumberWithoutCheckSum))
            {
                SupportsSerialNumber = true;
                SerialNumber = serialNumberWithoutCheckSum;
            }
            // Reading string parameter 4 may throw. The catch falls back to ProductName, so on
            // this path AudioName is set either way and HasAudioName is true in both cases.
            try
            {
                this.AudioName = device.GetStringParameter(4, -1);
                this.HasAudioName = true;
            }
            catch (Exception ex)
            {
                Logger.Write("UCVoiceAFamily part: Exception reading audio device name: " + ex.Message);
                this.AudioName = this.ProductName;
                this.HasAudioName = true;
            }

            // The settings object receives both the open device and this instance.
            this.settings = new Settings(device, this);
            
        }

        /// <summary>
        /// Releases the device before the factory that created it. Each step swallows its
        /// exceptions, so a failing device dispose still lets the factory be disposed. The finally
        /// blocks set both fields to null, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (device != null)
                    device.Dispose();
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
                    obdeRexFactory.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                obdeRexFactory = null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Internal so that other types in the assembly can raise the event. The null check skips
        /// the call when no handler is attached.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Checks its sources in a fixed order: first a product ID stored in an offline identifier,
        /// then the open device, then a UsbDeviceIdentifier. With none of them available it returns
        /// 0. After Dispose, an object built by the USB constructor falls through to its
        /// identifier.
        /// </summary>
        int GetProductId()
        {
            int productID = 0;
            var offlineIdentifier = this.Id as OfflineDeviceIdentifier;
            if (offlineIdentifier != null && offlineIdentifier.ProductId != null)
            {
                productID = offlineIdentifier.ProductId.Value;
            }
            else if (device != null)
            {
                productID = device.ProductId;
            }
            else if (this.Id is UsbDeviceIdentifier)
            {
                var identifier = this.Id as UsbDeviceIdentifier;
                productID = identifier.ProductId;
            }
            return productID;
        }

        /// <summary>
        /// IDs 0x0346 and 0x0347 share one name, while the other IDs go four to a name
        /// (0x0342–0x0345, 0x0348–0x034b, 0x034c–0x034f). An unknown ID throws ArgumentException,
        /// which escapes from either constructor.
        /// </summary>
        string GetProductName()
        {
            int productID = this.GetProductId();
            switch (productID)
            {
                case 0x0342:
                case 0x0343:
                case 0x0344:
                case 0x0345:
                    return UC_VOICE_150A_PRODUCT_NAME;
                case 0x0346:
                case 0x0347:
                    return UC_VOICE_250A_PRODUCT_NAME;
                case 0x0348:
                case 0x0349:
                case 0x034a:
                case 0x034b:
                    return UC_VOICE_550A_PRODUCT_NAME;
                case 0x034c:
                case 0x034d:
                case 0x034e:
                case 0x034f:
                    return UC_VOICE_750A_PRODUCT_NAME;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Keeps the first realSerialNumberLength characters and returns an empty string when the
        /// input is null, empty or too short. It also returns empty when every kept character is
        /// the same. For example, "ABC123456789XY" with length 12 gives "ABC123456789",
        /// "AAAAAAAAAAAA" gives "", and an 11-character input gives "".
        /// </summary>
        static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var realSerialNumber = string.Empty;
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var candidate = serialNumber.Substring(0, realSerialNumberLength);
                if (candidate.Distinct().Count() != 1)
                {
                    realSerialNumber = candidate;
                }
            }
            return realSerialNumber;
        }
        /// <summary>
        /// A missing resource throws FileNotFoundException. The stream and the reader are both
        /// disposed once the document is loaded, so the returned XDocument holds no open stream.
        /// </summary>
        private XDocument GetDeviceParametersDoc()
        {
            //read the product type specific file with device parameters to use.
            XDocument parametersDoc;
            var thisAssembly = Assembly.GetExecutingAssembly();
            using (var resourceStream = thisAssembly.GetManifestResourceStream("UCVoiceAFamily_Part.Resources.DeviceParameters.xml"))
            {
                if (resourceStream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }
                using (XmlReader reader = XmlReader.Create(resourceStream))
                {
                    parametersDoc = XDocument.Load(reader);
                }
            }
            return parametersDoc;
        }

        /// <summary>
        /// Every ID from 0x0342 to 0x034F gets its own URL, including IDs that share an image. Any
        /// other ID leaves both properties untouched, which inside a constructor means false and
        /// null. The hex labels differ in letter case, but they are ordinary integer values.
        /// </summary>
        private void InitializeCheckForUpdateUrl(int productId)
        {
            switch (productId)
            {
                case 0x0343:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_150a_duo_PID0343.xml");
                        break;
                    }

                case 0x0345:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_150a_mono_PID0345.xml");
                        break;
                    }

                case 0x0342:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_150a_MS_duo_PID0342.xml");
                        break;
                    }

                case 0x0344:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_150a_MS_mono_PID0344.xml");
                        break;
                    }

                case 0x0346:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_250a_MS_PID0346.xml");
                        break;
                    }

                case 0x0347:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_250a_PID0347.xml");
                        break;
                    }

                case 0x0349:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_550a_duo_PID0349.xml");
                        break;
                    }

                case 0x034b:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_550a_mono_PID034B.xml");
                        break;
                    }

                case 0x0348:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_550a_MS_duo_PID0348.xml");
                        break;
                    }

                case 0x034A:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_550a_MS_mono_PID034A.xml");
                        break;
                    }

                case 0x034d:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_750a_duo_PID034D.xml");
                        break;
                    }

                case 0x034f:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_750a_mono_PID034F.xml");
                        break;
                    }

                case 0x034c:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_750a_MS_duo_PID034C.xml");
                        break;
                    }

                case 0x034E:
                    {
                        SupportsFirmwareUpdateCheckUrl = true;
                        FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_UC_VOICE_750a_MS_mono_PID034E.xml");
                        break;
                    }

            }

        }
    }
}
