/*
 * Wraps one EVOLVE 65 headset as a host device plug-in, built in one of three ways. Offline, it is
 * built from stored identifiers. Over USB, the device is opened through an ObdeRexFactory loaded
 * with the embedded parameter XML. Behind a base, the base is opened and its child-attached event
 * is awaited. Each constructor fills the descriptive properties and then builds the settings
 * object that the interface members forward to. Over USB only, a parameter-change handler pushes
 * the paired phone name into those settings. Dispose unhooks the events and releases the device
 * under deviceAccessLock, then releases the factory and the wait handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace EVOLVE65
{
    /// <summary>
    /// The EVOLVE 65 headset over USB, behind a Bluetooth base (a child device of the base) or offline, as 048
    /// STEALTH's and 045 SPEAK 450's device class. Settings take the USB device or the child device; a new mobile phone
    /// name a USB headset reports (parameter 3509) goes to the settings as 036 MOTION OFFICE's handler does (the Mobile
    /// Phone group is shown over USB only).
    /// </summary>
    internal class PluginDevice : IDevicePlugin, INotifyPropertyChanged
    {
        /// <summary>
        /// Pack URIs into the part assembly's resources; the image properties build a new Uri from
        /// them on every get.
        /// </summary>
        private const string EVOLVE65_THUMBNAIL = @"pack://application:,,,/EVOLVE65_Part;component/Resources/EVOLVE65_80x80.png";
        private const string EVOLVE65_IMAGE = @"pack://application:,,,/EVOLVE65_Part;component/Resources/EVOLVE65_380x380.png";
        private const string EVOLVE65_PRODUCT_NAME = "Fenlario EVOLVE 65";
        /// <summary>
        /// Parameter ids: 4 is read once in the USB constructor, and 3509 is the only id
        /// OnParameterValueChanged acts on.
        /// </summary>
        private const int AUDIO_NAME = 4;
        private const int PAIRED_TELEPHONE_DEVICE_NAME = 3509;

        /// <summary>
        /// Created by the USB and child constructors and disposed in Dispose; it stays null
        /// offline.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Set by OnChildDeviceAttached on the device layer's thread; the child constructor reads
        /// it after its wait returns.
        /// </summary>
        private IChildDevice childDevice;
        /// <summary>
        /// Only the child constructor creates this; it stays null in the other two, which is why
        /// Dispose checks it for null.
        /// </summary>
        private readonly AutoResetEvent childDeviceAttachedEvent;
        /// <summary>
        /// SettingsOffline offline, Settings otherwise; the cast in OnParameterValueChanged relies
        /// on the USB constructor having built a Settings.
        /// </summary>
        private readonly SettingsBase settings;

        /// <summary>
        /// Null offline and after Dispose; for a headset behind a base this is the base, not the
        /// headset.
        /// </summary>
        internal IDevice device;
        /// <summary>Guards every device access; Dispose takes it before releasing the device.</summary>
        internal readonly object deviceAccessLock = new object();

        /// <summary>Offline: nothing is opened; the settings are the empty offline ones.</summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            ProductName = EVOLVE65_PRODUCT_NAME;
            AudioName = string.Empty;
            SerialNumber = id.SerialNumber;
            // An empty serial number counts as none, and a null firmware version means firmware is
            // unsupported.
            SupportsSerialNumber = !string.IsNullOrEmpty(id.SerialNumber);
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = id.FirmwareVersion != null;
            settings = new SettingsOffline();
        }

        /// <summary>
        /// Headset behind a base: the base is opened with this plug-in's parameters (the GNAAAA entry renamed to the
        /// base's product id) and the headset is awaited for at most 10 s.
        /// </summary>
        public PluginDevice(ChildDeviceIdentifier id)
        {
            Logger.Write("EVOLVE 65: Creating child device instance connected via " + id.ParentDeviceName);
            Id = id;
            ProductName = EVOLVE65_PRODUCT_NAME;
            // Dispose uses this flag to decide whether to unhook ChildDeviceAttached.
            IsBluetoothConnected = true;
            SerialNumber = id.ChildDeviceSerialNumber;
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            // Created before the handler is attached, so OnChildDeviceAttached always has a handle
            // to Set.
            childDeviceAttachedEvent = new AutoResetEvent(false);

            // Each call loads a fresh copy of the embedded XML, so renaming the entry here changes
            // only this instance's document.
            XDocument doc = DeviceParametersDoc();
            XElement placeholder = doc.Root.XPathSelectElement("./devices/device[@productId='GNAAAA']");
            // Without such an entry the base is opened with the document unchanged; otherwise
            // productId becomes the prefix plus the parent product id as four uppercase hex
            // digits, e.g. 0x2A1 ends it in 02A1.
            if (placeholder != null)
                placeholder.Attribute("productId").SetValue(string.Format("DRANOZA{0:X04}", id.ParentDeviceProductId));
            obdeRexFactory = new ObdeRexFactory();
            // Initialize runs before CreateInstance, in this constructor and the USB one alike.
            obdeRexFactory.Initialize(doc, null, false);
            // The base's own USB path is opened; the headset is reached only through the base's
            // child event.
            device = obdeRexFactory.CreateInstance(id.ParentDeviceUsbDevicePath);
            if (device == null)
                throw new Exception("EVOLVE 65: CreateInstance could not create a base instance");

            device.ChildDeviceAttached += OnChildDeviceAttached;
            // Waits up to 10 000 ms and ignores the result; the null check below decides, e.g. a
            // timeout leaves childDevice null and throws.
            childDeviceAttachedEvent.WaitOne(10000);
            if (childDevice == null)
                throw new Exception("EVOLVE 65: Child device not detected");

            // Firmware comes from the headset, while the serial number came from the identifier.
            FirmwareVersion = childDevice.FirmwareVersion;
            SupportsFirmwareVersion = true;
            AudioName = string.Empty;
            // No ParameterValueChanged handler is attached in this constructor, so a phone name
            // change is not pushed here.
            settings = new Settings(childDevice, this);
        }

        /// <summary>USB: the headset is opened with this plug-in's parameters; throws if it cannot be.</summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = EVOLVE65_PRODUCT_NAME;
            // This makes SupportsSoftphoneIntegration true.
            IsUsbConnected = true;

            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(DeviceParametersDoc(), null, false);
            Logger.Write("EVOLVE 65: Creating USB connected device instance. DevicePath: " + id.DevicePath);
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (device == null)
                throw new Exception("EVOLVE 65: CreateInstance could not create an instance");

            // Unlike offline, firmware and serial number are read from the opened device.
            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            SerialNumber = device.SerialNumber;
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            // Read before the settings are made: they show it.
            if (device.IsParameterSupported(AUDIO_NAME))
            {
                AudioName = device.GetStringParameter(AUDIO_NAME, -1);
                // When the parameter is unsupported, HasAudioName stays false and AudioName stays
                // null.
                HasAudioName = true;
            }
            settings = new Settings(device, this);
            // Subscribed only after the settings exist, because the handler casts and updates
            // them.
            device.ParameterValueChanged += OnParameterValueChanged;
        }

        private void OnChildDeviceAttached(IDevice parent, IChildDevice child)
        {
            // Whatever child the base reports is kept, and the constructor's wait is released.
            Logger.Write("EVOLVE 65: OnChildDeviceAttached: " + child.Name);
            childDevice = child;
            childDeviceAttachedEvent.Set();
        }

        /// <summary>Handled on a task, so the device layer's event thread is not held while the settings take the lock.</summary>
        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            // Every other parameter change is ignored.
            if (parameterId != PAIRED_TELEPHONE_DEVICE_NAME)
                return;
            Task.Factory.StartNew(() =>
            {
                // The value is cast to byte[]; another type throws InvalidCastException, which is
                // caught below.
                try
                {
                    ((Settings)settings).UpdateMobileName((byte[])value);
                    NotifyPropertyChanged("Settings");
                }
                catch (Exception exception)
                {
                    // Failures are logged and raised to the host with false as the event's second
                    // argument, instead of escaping the task.
                    Logger.Write("EVOLVE 65: OnParameterValueChanged exception: " + exception.Message);
                    if (ExceptionFromWorkerThread != null)
                        ExceptionFromWorkerThread(this, exception, false);
                }
            });
        }

        /// <summary>
        /// Reads the parameter definitions embedded in this assembly; a missing resource throws
        /// FileNotFoundException.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EVOLVE65.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
                using (XmlReader reader = XmlReader.Create(stream))
                    return XDocument.Load(reader);
            }
        }

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }
        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }
        public Uri ThumbnailImageUri { get { return new Uri(EVOLVE65_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(EVOLVE65_IMAGE); } }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }
        /// <summary>
        /// True only for the USB connection.
        /// </summary>
        public bool SupportsSoftphoneIntegration { get { return IsUsbConnected; } }
        /// <summary>
        /// Write-only pass-throughs to the settings object.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }
        public Guid SoftphoneInFocus { get; internal set; }
        public bool SupportsUsbConnection { get { return true; } }
        public bool IsUsbConnected { get; private set; }
        public bool SupportsBluetoothConnection { get { return true; } }
        public bool IsBluetoothConnected { get; private set; }
        /// <summary>
        /// Nothing in this class sets IsBusy, so it stays false.
        /// </summary>
        public bool IsBusy { get; private set; }
        public IDevicePluginSettings Settings { get { return settings; } }
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }
        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The members that can change settings raise PropertyChanged for "Settings" afterwards so
        /// bindings re-read them; HasUnsavedChanges, Invoke and the reset do not.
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
            NotifyPropertyChanged("Settings");
        }

        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
        }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// This device has no password reset; the call does nothing.
        /// </summary>
        public void ResetDevicePassword()
        {
        }

        internal void NotifyPropertyChanged(string propertyName)
        {
            // Raised only when at least one handler is attached.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            lock (deviceAccessLock)
            {
                // Any exception from unhooking or disposing is swallowed, and finally still clears
                // both references, so this block does not throw.
                try
                {
                    if (device != null)
                    {
                        if (IsBluetoothConnected)
                            device.ChildDeviceAttached -= OnChildDeviceAttached;
                        // ParameterValueChanged is removed whatever the connection, though only
                        // the USB constructor added it.
                        device.ParameterValueChanged -= OnParameterValueChanged;
                        device.Dispose();
                    }
                }
                catch (Exception) { }
                finally
                {
                    device = null;
                    childDevice = null;
                }
            }
            // The factory is released outside the lock, after the device it created.
            if (obdeRexFactory != null)
                obdeRexFactory.Dispose();
            obdeRexFactory = null;
            // Null in the offline and USB cases.
            if (childDeviceAttachedEvent != null)
                childDeviceAttachedEvent.Dispose();
        }
    }
}
