/*
 * Wraps the Motion headset for the host in one of three ways, chosen by the constructor that is
 * called. Offline opens nothing. USB opens the headset through an ObdeRexFactory loaded from the
 * embedded DeviceParameters.xml. Behind a base, the base is opened the same way and the
 * constructor waits for its child-attached event. Each constructor fills the identity properties
 * and picks the settings object: SettingsOffline, or Settings on the device or child. Every
 * settings call is forwarded to that object, and the calls that change values raise
 * PropertyChanged for "Settings". Dispose releases the device under deviceAccessLock, then the
 * factory and the wait event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Motion_Part
{
    /// <summary>
    /// The Motion headset over USB, behind a Bluetooth base (a child device of the base) or offline, as 048
    /// STEALTH's device class. Settings take the USB device or the child device; reset is offered over USB only.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, INotifyPropertyChanged
    {
        /// <summary>
        /// Pack URIs to images embedded in the Motion_Part assembly; ThumbnailImageUri and
        /// FullSizeImageUri build a new Uri from them on each get.
        /// </summary>
        private const string MOTION_THUMBNAIL = @"pack://application:,,,/Motion_Part;component/Resources/MOTION_80x80.png";
        private const string MOTION_IMAGE = @"pack://application:,,,/Motion_Part;component/Resources/MOTION_380x380.png";
        private const string MOTION_PRODUCT_NAME = "Fenlario MOTION";

        /// <summary>
        /// Created only by the USB and child constructors and null offline, which is why Dispose
        /// checks it.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Set by OnChildDeviceAttached on the event's thread, read by the child constructor after
        /// its wait, and cleared by Dispose.
        /// </summary>
        private IChildDevice childDevice;
        /// <summary>
        /// Only the child constructor creates it; it is null otherwise, hence the null check in
        /// Dispose.
        /// </summary>
        private readonly AutoResetEvent childDeviceAttachedEvent;
        /// <summary>
        /// SettingsOffline offline, Settings otherwise; it is assigned in every constructor that
        /// returns normally.
        /// </summary>
        private readonly SettingsBase settings;

        internal IDevice device;
        /// <summary>Guards every device access; Dispose takes it before releasing the device.</summary>
        internal readonly object deviceAccessLock = new object();

        /// <summary>Offline: nothing is opened; the settings are the empty offline ones.</summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            ProductName = MOTION_PRODUCT_NAME;
            SerialNumber = id.SerialNumber;
            // A null or empty serial in the offline record means no serial is reported.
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
            Logger.Write("MOTION: Creating child device instance connected via " + id.ParentDeviceName);
            Id = id;
            ProductName = MOTION_PRODUCT_NAME;
            IsBluetoothConnected = true;
            SerialNumber = id.ChildDeviceSerialNumber;
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            // Created before the handler is attached, so a Set from the event never meets a null
            // field.
            childDeviceAttachedEvent = new AutoResetEvent(false);

            // A fresh document per call, so the rename below changes only this instance's copy.
            XDocument doc = DeviceParametersDoc();
            // The entry whose productId is 'GNAAAA' takes the base's product id as four uppercase
            // hex digits after a fixed prefix; for example, parent id 0x0851 gives "DRANOZA0851".
            // Without such an entry, the document is used unchanged.
            XElement placeholder = doc.Root.XPathSelectElement("./devices/device[@productId='GNAAAA']");
            if (placeholder != null)
                placeholder.Attribute("productId").SetValue(string.Format("DRANOZA{0:X04}", id.ParentDeviceProductId));
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(doc, null, false);
            // The base is opened through its own USB path; the headset is reached only through the
            // base.
            device = obdeRexFactory.CreateInstance(id.ParentDeviceUsbDevicePath);
            if (device == null)
                throw new Exception("MOTION: CreateInstance could not create a base instance");

            // An attach raised before this subscription reaches no handler.
            device.ChildDeviceAttached += OnChildDeviceAttached;
            // Blocks up to 10000 ms. Success is judged by whether childDevice was set, not by
            // WaitOne's return value.
            childDeviceAttachedEvent.WaitOne(10000);
            if (childDevice == null)
                throw new Exception("MOTION: Child device not detected");

            // Firmware is read from the child, not from the base.
            FirmwareVersion = childDevice.FirmwareVersion;
            SupportsFirmwareVersion = true;
            // Settings receive the child and this plug-in, whose deviceAccessLock and
            // NotifyPropertyChanged are internal.
            settings = new Settings(childDevice, this);
        }

        /// <summary>USB: the headset is opened with this plug-in's parameters; throws if it cannot be.</summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            ProductName = MOTION_PRODUCT_NAME;
            IsUsbConnected = true;

            obdeRexFactory = new ObdeRexFactory();
            // The same parameter document as the child path, but without the rename.
            obdeRexFactory.Initialize(DeviceParametersDoc(), null, false);
            Logger.Write("MOTION: Creating USB connected device instance. DevicePath: " + id.DevicePath);
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (device == null)
                throw new Exception("MOTION: CreateInstance could not create an instance");

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;
            // A null or empty serial sets SupportsSerialNumber to false.
            SerialNumber = device.SerialNumber;
            SupportsSerialNumber = !string.IsNullOrEmpty(SerialNumber);
            settings = new Settings(device, this);
        }

        /// <summary>
        /// Keeps the latest child attached. The constructor waits only once, so later attaches just
        /// replace the reference.
        /// </summary>
        private void OnChildDeviceAttached(IDevice parent, IChildDevice child)
        {
            Logger.Write("MOTION: OnChildDeviceAttached: " + child.Name);
            childDevice = child;
            childDeviceAttachedEvent.Set();
        }

        /// <summary>
        /// Each call parses the embedded resource into a new XDocument. A missing resource throws
        /// FileNotFoundException, which fails the USB or child constructor.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Motion_Part.Resources.DeviceParameters.xml"))
            {
                if (stream == null)
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
                using (XmlReader reader = XmlReader.Create(stream))
                    return XDocument.Load(reader);
            }
        }

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }
        public bool HasAudioName { get { return false; } }
        public string AudioName { get { return string.Empty; } }
        public Uri ThumbnailImageUri { get { return new Uri(MOTION_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(MOTION_IMAGE); } }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public bool SupportsSoftphoneIntegration { get { return false; } }
        /// <summary>
        /// Softphone lists from the host are discarded, matching SupportsSoftphoneIntegration being
        /// false.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { set { } }
        public Guid SoftphoneInFocus { get { return Guid.Empty; } }
        public bool SupportsUsbConnection { get { return true; } }
        public bool IsUsbConnected { get; private set; }
        public bool SupportsBluetoothConnection { get { return true; } }
        public bool IsBluetoothConnected { get; private set; }
        public bool IsBusy { get; private set; }
        public IDevicePluginSettings Settings { get { return settings; } }
        /// <summary>
        /// Forwarded to settings, which every constructor assigns.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }
        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This and the next two forwards raise PropertyChanged for "Settings" so bindings reread
        /// the settings; HasUnsavedChanges, Invoke and reset raise nothing.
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

        public void ResetDevicePassword()
        {
        }

        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            // Taken so the release never overlaps device work done under the same lock.
            lock (deviceAccessLock)
            {
                try
                {
                    if (device != null)
                    {
                        // Only the child constructor subscribed, and it is the only one that sets
                        // IsBluetoothConnected.
                        if (IsBluetoothConnected)
                            device.ChildDeviceAttached -= OnChildDeviceAttached;
                        device.Dispose();
                    }
                }
                catch (Exception) { }
                finally
                {
                    // Cleared even when releasing threw, since the empty catch swallows that
                    // error.
                    device = null;
                    childDevice = null;
                }
            }
            // The factory is released after the device it created, outside the lock.
            if (obdeRexFactory != null)
                obdeRexFactory.Dispose();
            obdeRexFactory = null;
            // Null for USB and offline instances, which never create it.
            if (childDeviceAttachedEvent != null)
                childDeviceAttachedEvent.Dispose();
        }
    }
}
