/*
 * Wraps one LINK 230 or LINK 260 for the plugin host. An offline instance copies its identity from
 * the stored identifier. A USB instance loads the embedded DeviceParameters.xml and initializes an
 * ObdeRexFactory with it and a settings file under the user's ApplicationData folder. It then
 * opens the device by its HID path, reads firmware version, serial number and audio name, and
 * builds the settings object with the device and this plugin. The settings members are forwarded
 * to that object, and the calls that can change values raise PropertyChanged for "Settings".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using ObdeRex;

namespace LINK230_260
{
    /// <summary>
    /// Device plugin for the LINK 230 and LINK 260, built from an offline identifier or from a USB HID
    /// path (the shape of LINK 180a / LINK 30); the product id chooses the settings: SettingsBasic for
    /// the LINK 230, SettingsAdvanced for the LINK 260. Reset is forwarded to the settings.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged
    {
        private const string LINK230_THUMBNAIL = "pack://application:,,,/LINK230_260_Part;component/Resources/LINK_230_80x80.png";
        private const string LINK230_IMAGE = "pack://application:,,,/LINK230_260_Part;component/Resources/LINK_230_380x380.png";
        private const string LINK260_THUMBNAIL = "pack://application:,,,/LINK230_260_Part;component/Resources/LINK_260_80x80.png";
        private const string LINK260_IMAGE = "pack://application:,,,/LINK230_260_Part;component/Resources/LINK_260_380x380.png";
        private const string LINK230_PRODUCT_NAME = "Fenlario LINK 230";
        private const string LINK260_PRODUCT_NAME = "Fenlario LINK 260";
        /// <summary>
        /// Only the first 12 characters of the serial the device reports are kept;
        /// GetRealSerialNumber does the cut.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// Relative to the roaming ApplicationData folder; the USB constructor combines the two
        /// into the path handed to the factory.
        /// </summary>
        private const string DEVICE_SETTINGS_FILE_NAME = "Fenlario\\Direct\\LINK230_260_DeviceSettings.xml";

        /// <summary>
        /// Created only by the USB constructor, so it stays null for offline instances; Dispose
        /// disposes and clears it.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;

        /// <summary>
        /// Assigned once per constructor: SettingsOffline for a stored device, otherwise
        /// SettingsBasic or SettingsAdvanced, so it is set on every constructed instance.
        /// </summary>
        private readonly SettingsBase settings;

        /// <summary>
        /// True only when the product id equals LINK230_PID; any other id, such as LINK260_PID,
        /// gives the LINK 260 name, images and SettingsAdvanced.
        /// </summary>
        private readonly bool isLink230;

        /// <summary>
        /// Internal so other classes in this assembly can reach it; null for offline instances and
        /// after Dispose.
        /// </summary>
        internal IDevice device;

        /// <summary>
        /// Dispose holds this lock while it releases and clears device, so code that takes the same
        /// lock sees either the open device or null, never one midway through disposal.
        /// </summary>
        internal object deviceAccessLock = new object();

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A stored device gets serial number and firmware version from the identifier; it has no
        /// settings.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            Logger.Write("LINK 230/260: Creating offline device instance");
            isLink230 = id.ProductId == FamilyFactory.LINK230_PID;
            ProductName = isLink230 ? LINK230_PRODUCT_NAME : LINK260_PRODUCT_NAME;
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SoftphoneInFocus = Guid.Empty;
            AudioName = string.Empty;
            settings = new SettingsOffline();
        }

        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            isLink230 = id.ProductId == FamilyFactory.LINK230_PID;
            ProductName = isLink230 ? LINK230_PRODUCT_NAME : LINK260_PRODUCT_NAME;
            SoftphoneInFocus = Guid.Empty;

            // Loaded before the factory exists, so a missing resource throws FileNotFoundException
            // while nothing has been opened yet.
            XDocument deviceParametersDoc = GetDeviceParametersDoc();
            string deviceSettingsFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEVICE_SETTINGS_FILE_NAME);

            Logger.Write("LINK 230/260: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            // The factory gets the parameter description and the settings file path before it is
            // asked to open any device.
            obdeRexFactory.Initialize(deviceParametersDoc, deviceSettingsFileName, false);

            Logger.Write(string.Format("LINK 230/260: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            // A null device ends construction with an exception, so no plugin is returned without
            // a device; the firmware, serial and settings steps below all read from it.
            if (device == null)
            {
                throw new Exception("LINK 230/260: CreateInstance could not create an instance");
            }

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            // Example: a reported serial "AB12CD34EF56XY" gives "AB12CD34EF56"; "000000000000" or
            // a shorter string gives an empty result, which leaves SupportsSerialNumber false and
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
                // Parameter 4 matches PRODUCT_NAME in CustomParameters; any exception from this
                // read is swallowed, so the device still opens.
                AudioName = device.GetStringParameter(4, -1);
                HasAudioName = true;
            }
            catch (Exception)
            {
            }

            // The settings object is built last, after the device is open and its identity values
            // are read, and receives both the device and this plugin.
            if (isLink230)
            {
                settings = new SettingsBasic(device, this);
            }
            else
            {
                settings = new SettingsAdvanced(device, this);
            }
        }

        public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        /// <summary>
        /// A new Uri is built on each read from the pack string that isLink230 selects.
        /// </summary>
        public Uri ThumbnailImageUri { get { return new Uri(isLink230 ? LINK230_THUMBNAIL : LINK260_THUMBNAIL); } }

        public Uri FullSizeImageUri { get { return new Uri(isLink230 ? LINK230_IMAGE : LINK260_IMAGE); } }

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
        /// Settings are read from the device first and only then is Settings announced as changed,
        /// so listeners re-read the refreshed values.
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

        /// <summary>
        /// Unlike the update, set and invoke calls, applying and the unsaved-changes check raise no
        /// PropertyChanged.
        /// </summary>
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
        /// Write-only: the list goes straight to the settings object, which for an offline instance
        /// is SettingsOffline.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        public void ResetDevicePassword()
        {
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        /// <summary>
        /// Starts as Guid.Empty in both constructors; the setter is internal, so only code in this
        /// assembly can change it.
        /// </summary>
        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// The device and the factory are released under deviceAccessLock; both fields are cleared,
        /// so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("LINK 230/260: device dispose");
            // An exception from the device's Dispose is swallowed, and finally clears the field
            // even then, so the factory below is still released.
            lock (deviceAccessLock)
            {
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

            // The factory is released after the device and outside the lock; for offline instances
            // it is null and only the null check runs.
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

        internal void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers the call does nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static XDocument GetDeviceParametersDoc()
        {
            // The resource name is namespace-qualified; if the embedded file or the default
            // namespace changes, the stream comes back null and the exception below is thrown.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LINK230_260.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly resources");
                }

                // The nested usings close the reader and then the stream once XDocument.Load has
                // read the whole document.
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    return XDocument.Load(reader);
                }
            }
        }

        /// <summary>
        /// The first realSerialNumberLength characters, or an empty string when the input is
        /// shorter or those characters are all the same one.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;
            // A null, empty or too short input skips the cut; an 11-character serial with length
            // 12 returns an empty string.
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                string s = serialNumber.Substring(0, realSerialNumberLength);
                // Distinct yields a single character only when all are equal: "FFFFFFFFFFFF" has
                // one and is dropped, "F00000000001" has two and is kept.
                if (s.Distinct().Count() != 1)
                {
                    realSerialNumber = s;
                }
            }
            return realSerialNumber;
        }
    }
}
