/*
 * Represents one handset to the host and forwards settings calls to a settings object chosen once
 * in the constructor: SettingsOffline for an offline record and Settings for a live HID device.
 * The HID constructor loads the embedded parameter description and initializes an ObdeRexFactory
 * with it and a per-user settings file. It then opens the device and reads its firmware version,
 * serial number and audio name. Calls that may change setting values raise PropertyChanged for
 * "Settings". Dispose releases the device under the lock and the factory after it, swallowing any
 * exception from either.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace DIAL550
{
    /// <summary>
    /// The DIAL 550 handset, built from an offline identifier or from a USB HID path (opened through
    /// ObdeRex), as its siblings LINK 180a and LINK 850. Settings reads and writes the device through
    /// device, under deviceAccessLock.
    /// </summary>
    internal class PluginDevice : IDevicePlugin
    {
        private const string DIAL550_THUMBNAIL = "pack://application:,,,/DIAL550_Part;component/Resources/DIAL_550_80x80.png";
        private const string DIAL550_IMAGE = "pack://application:,,,/DIAL550_Part;component/Resources/DIAL_550_380x380.png";
        private const string DIAL550_PRODUCT_NAME = "Fenlario DIAL 550";
        /// <summary>
        /// Only the first 12 characters of the reported serial are kept; see GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// A relative path, combined in the HID constructor with the user's roaming application
        /// data folder.
        /// </summary>
        private const string DEVICE_SETTINGS_FILE_NAME = "Fenlario\\Direct\\DIAL550_DeviceSettings.xml";

        /// <summary>
        /// Set only by the HID constructor and nulled by Dispose.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        private readonly SettingsBase settings;

        /// <summary>
        /// Null for offline instances and after Dispose; it is internal so other classes in the
        /// assembly can use it.
        /// </summary>
        internal DeviceApi.IDevice device;

        /// <summary>
        /// Internal so other classes in the assembly can take it around device access; Dispose
        /// holds it while releasing the device.
        /// </summary>
        internal object deviceAccessLock = new object();

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Offline records are shown as supporting firmware version and serial number even when the
        /// record's values are null.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            Logger.Write("DIAL 550: Creating offline device");
            ProductName = DIAL550_PRODUCT_NAME;
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SoftphoneInFocus = Guid.Empty;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        /// <summary>
        /// Order matters: the parameter document must load before the factory is initialized, and
        /// the factory must be initialized before the device path is opened.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = DIAL550_PRODUCT_NAME;
            SoftphoneInFocus = Guid.Empty;

            XDocument deviceParametersDoc = GetDeviceParametersDoc();
            string deviceSettingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEVICE_SETTINGS_FILE_NAME);

            Logger.Write("DIAL 550: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(deviceParametersDoc, deviceSettingsFileName, false);

            Logger.Write(string.Format("DIAL 550: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            // Unlike a failed audio name read, a null device aborts construction with an
            // exception.
            if (device == null)
            {
                throw new Exception("DIAL 550: Failed to create HID device instance");
            }

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            // For example, a reported serial "A1B2C3D4E5F6-00" keeps "A1B2C3D4E5F6". A serial
            // shorter than 12 characters, or "000000000000", leaves SupportsSerialNumber false and
            // SerialNumber null.
            string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            // A failed read leaves HasAudioName false.
            try
            {
                // If this read throws, AudioName stays null.
                AudioName = device.GetStringParameter(DeviceApi.Constants.PRODUCT_NAME_PARAMETER_ID);
                HasAudioName = true;
            }
            catch (Exception)
            {
            }

            // Every live device gets Settings; no firmware version check chooses another class.
            settings = new Settings(device, this);
        }

        public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public Uri ThumbnailImageUri { get { return new Uri(DIAL550_THUMBNAIL); } }

        public Uri FullSizeImageUri { get { return new Uri(DIAL550_IMAGE); } }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public bool SupportsUsbConnection { get { return true; } }

        public bool IsUsbConnected { get { return true; } }

        public bool SupportsBluetoothConnection { get { return false; } }

        public bool IsBluetoothConnected { get { return false; } }

        public IDevicePluginSettings Settings { get { return settings; } }

        public bool IsBusy { get; private set; }

        /// <summary>
        /// Wrappers that can change values raise PropertyChanged for "Settings" after delegating;
        /// ApplySettings and HasUnsavedChanges only delegate.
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

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        public Guid SoftphoneInFocus { get; internal set; }

        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        /// <summary>
        /// Raises the notification after the reset, as the value-changing wrappers above do.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// The handset has no password.
        /// </summary>
        public void ResetDevicePassword()
        {
        }

        internal void NotifyPropertyChanged(string propertyName)
        {
            // Copying the handler first means that a subscriber removed on another thread between
            // the check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The device is released under deviceAccessLock, so Settings never uses a disposed device;
        /// both fields are nulled, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("DIAL 550: device dispose");
            lock (deviceAccessLock)
            {
                // Any exception from device.Dispose is swallowed, and finally still nulls the
                // field, so the factory below is disposed regardless.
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
        /// The first realSerialNumberLength characters, or "" when the input is shorter or they are
        /// all one character.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            // Null, empty or short input returns "" before Substring could throw.
            if (string.IsNullOrEmpty(serialNumber) || serialNumber.Length < realSerialNumberLength)
            {
                return string.Empty;
            }
            string candidate = serialNumber.Substring(0, realSerialNumberLength);
            // Distinct counts the different characters: "AAAAAAAAAAAA" gives 1 and returns "",
            // while "A1B2C3D4E5F6" gives 12 and is kept.
            return candidate.Distinct().Count() != 1 ? candidate : string.Empty;
        }

        private static XDocument GetDeviceParametersDoc()
        {
            // Reads the embedded XML fully into memory, so the stream and reader are disposed
            // before returning; a missing resource throws FileNotFoundException out of the HID
            // constructor.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DIAL550.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }

                using (XmlReader reader = XmlReader.Create(stream))
                {
                    return XDocument.Load(reader);
                }
            }
        }
    }
}
