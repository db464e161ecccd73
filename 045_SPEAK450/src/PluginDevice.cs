/*
 * Wraps a SPEAK 450 headset for the device plugin host and has one constructor per connection
 * kind: offline, Bluetooth through a dongle, USB in update mode, and USB in normal mode. The
 * Bluetooth and normal USB constructors load the embedded parameter XML and initialize an ObdeRex
 * factory with it and a settings file path under the user's ApplicationData folder. They then open
 * an IDevice, read firmware and serial, and bind Settings. After that they read the battery once,
 * start a poll timer and subscribe to parameter changes. A battery-status event stops the polling.
 * Two locks keep timer and device access separate from Dispose on the timer, task and caller
 * threads.
 */
using BatteryStatusFeatureInterface;
using DevicePluginInterface;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using ObdeRex;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceApi;

namespace SPEAK450
{
    /// <summary>
    /// Class that represents a SPEAK 450 device from a UI perspective.
    /// Contains both properties to access information about the device as well
    /// as feature interfaces that can give additional information.
    /// </summary>
    class PluginDevice : IDevicePlugin, IFirmwareUpdateFeature, IDisposable, INotifyPropertyChanged, IBatteryStatusFeature
    {
        #region Plugin constants
        /// <summary>
        /// Pack URIs into the SPEAK450_Part assembly's resources; ThumbnailImageUri and
        /// FullSizeImageUri build a new Uri from these on every get.
        /// </summary>
        private const string SPEAK450_THUMBNAIL = @"pack://application:,,,/SPEAK450_Part;component/Resources/SPEAK450_80x80.png";
        private const string SPEAK450_IMAGE = @"pack://application:,,,/SPEAK450_Part;component/Resources/SPEAK450_380x380.png";
        /// <summary>
        /// Relative path that the Bluetooth and USB normal-mode constructors combine with the
        /// current user's ApplicationData folder and pass to the factory as its runtime
        /// configuration file.
        /// </summary>
        private const string SPEAK450_SETTINGS_FILE = @"Fenlario\Direct\SPEAK450_DeviceSettings.xml";
        private const string SPEAK450_PRODUCT_NAME = "Fenlario SPEAK 450 Calranex";
        // Fixed number of characters to use when composing serial number
        private const int SERIAL_NUMBER_LENGTH = 12;

        #endregion

        #region Private fields

        /// <summary>
        /// Created only by the Bluetooth and USB normal-mode constructors; Dispose disposes it and
        /// sets it back to null.
        /// </summary>
        ObdeRex.ObdeRexFactory obdeRexFactory = null;
        /// <summary>
        /// Assigned from a worker task in OnChildDeviceAttached, which the Bluetooth constructor
        /// waits for; for the other connection kinds it stays null.
        /// </summary>
        public IChildDevice childDevice = null;

        /// <summary>
        /// Started by the live constructors and touched only under batteryPollTimerLock, because
        /// OnParameterValueChanged stops it and Dispose disposes it from different threads.
        /// </summary>
        private Timer batteryPollTimer = null;
        /// <summary>
        /// Created only by the Bluetooth constructor and null otherwise, which is why
        /// OnChildDeviceAttached and Dispose test it before use.
        /// </summary>
        private readonly AutoResetEvent childDeviceAttachedEvent = null;
        /// <summary>
        /// Once set by a BATTERY_STATUS_EVENT it is never cleared; UpdateBatteryStatus then reads
        /// three single parameters instead of the byte array on the UsbDeviceIdentifier path.
        /// </summary>
        private bool batteryStatusEventReceived = false;
        #endregion
        /// <summary>
        /// SettingsOffline for offline devices, or Settings bound to the child device or the USB
        /// device; the update-mode constructor does not assign it.
        /// </summary>
        private readonly SettingsBase settings;
        /// <summary>
        /// The dongle in the Bluetooth case and the headset itself in the USB normal-mode case;
        /// Dispose sets it to null under deviceAccessLock, and UpdateBatteryStatus checks that to
        /// detect teardown.
        /// </summary>
        internal IDevice device = null;

        #region Device properties

        public DeviceIdentifier Id
        {
            get;
            private set;
        }

        public string ProductName
        {
            get;
            private set;
        }

        public bool HasAudioName
        {
            get;
            private set;
        }

        public string AudioName
        {
            get;
            private set;
        }

        public Uri ThumbnailImageUri
        {
            get { return new Uri(SPEAK450_THUMBNAIL); }
        }

        public Uri FullSizeImageUri
        {
            get { return new Uri(SPEAK450_IMAGE); }
        }

        public bool SupportsFirmwareVersion
        {
            get;
            private set;
        }

        public Version FirmwareVersion
        {
            get;
            private set;
        }

        public bool SupportsSerialNumber
        {
            get;
            private set;
        }

        public string SerialNumber
        {
            get;
            private set;
        }

        public bool SupportsSoftphoneIntegration
        {
            // True while a device or child device is held, so it turns false once Dispose has
            // cleared both and is false for offline and update-mode instances.
            get { return this.device != null || this.childDevice != null; }
        }

        public bool SupportsUsbConnection
        {
            get { return true; }
        }

        public bool IsUsbConnected
        {
            get;
            private set;
        }

        public bool SupportsBluetoothConnection
        {
            get { return true; }
        }

        public bool IsBluetoothConnected
        {
            get;
            private set;
        }

        /// <summary>
        /// The live constructors create this object once; UpdateBatteryStatus overwrites its fields
        /// in place rather than replacing it.
        /// </summary>
        public BatteryStatus BatteryStatus
        {
            get;
            private set;
        }

        public IDevicePluginSettings Settings
        {
            get { return settings; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for offline devices
        /// </summary>
        /// <param name="id">Identifier that contains serial number and firmware version for a 
        /// device that exists in the cloud file</param>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            // The offline constructor takes every value from the identifier and opens no hardware,
            // so device and childDevice stay null and no timer or event handlers exist.
            this.Id = id;
            this.ProductName = SPEAK450_PRODUCT_NAME;

            Logger.Write("SPEAK450: Creating offline device instance");

            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;

            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            // No AudioName for Fenlario Speak450
            this.AudioName = string.Empty;
            this.HasAudioName = false;
            
            // No softphone information until after firmware update has
            // been performed.
            this.SoftphoneInFocus = Guid.Empty;

            // Settings with no device behind them, matching the offline case.
            this.settings = new SettingsOffline();
        }

        /// <summary>
        /// Constructor for Bluetooth connected devices
        /// </summary>
        /// <param name="id">Identifier that contains serial number, firmware version
        /// and parent device information for a device that exists in the cloud file</param>
        public PluginDevice(ChildDeviceIdentifier id)
        {
            Logger.Write("SPEAK450: Creating child device instance connected via " + id.ParentDeviceName);
            this.Id = id;
            this.ProductName = SPEAK450_PRODUCT_NAME;
            // Also tells Dispose to detach the ChildDeviceAttached handler, which only this
            // constructor attaches.
            this.IsBluetoothConnected = true;

            // The identifier's serial is tried first; if it is too short or one repeated
            // character, the result is empty and the serial is read from the child device further
            // down.
            var realSerialNumber = this.GetRealSerialNumber(id.ChildDeviceSerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))          
                {
                this.SupportsSerialNumber = true;
                this.SerialNumber = realSerialNumber;
            }

            // Must exist before the handler is attached, because OnChildDeviceAttached signals it
            // as soon as a child appears.
            this.childDeviceAttachedEvent = new AutoResetEvent(initialState: false);

            this.BatteryStatus = new BatteryStatus();

            // Find PID value in declarative configuration
            XDocument fenlarioSettingsDoc = DeviceParametersDoc();
            XElement root = fenlarioSettingsDoc.Root;
            // Selects the first device element under devices whose productId equals the
            // placeholder literal, the one the next step rewrites.
            XElement device = root.XPathSelectElement("./devices/device[@productId='GNAAAA']");
            if (device != null)
            {
                XAttribute productID = device.Attribute("productId");
                // Rewrites the placeholder productId with the dongle's product ID as "DRANOZA" plus
                // four uppercase hex digits (the spelling the device layer matches), so 4660 becomes
                // "DRANOZA1234". If no element carries the placeholder, the document is used unchanged.
                productID.SetValue(string.Format("DRANOZA{0:X04}", id.ParentDeviceProductId));
            }
            // Write settings into file used for runtime configuration
            string settingsFileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    SPEAK450_SETTINGS_FILE);
            obdeRexFactory = new ObdeRex.ObdeRexFactory();
            // The factory receives the document with the rewritten product ID, so the dongle is
            // matched against that configuration.
            obdeRexFactory.Initialize(fenlarioSettingsDoc, settingsFileName, isUsbHidDevice:false);

            Logger.Write(string.Format("SPEAK450: Creating dongle device instance for {0}", id.ParentDeviceName));
            // Opens the dongle by its USB path; a null result aborts construction before any
            // handler is attached.
            this.device = obdeRexFactory.CreateInstance(id.ParentDeviceUsbDevicePath);
            if (this.device == null)
            {
                throw new Exception("SPEAK450: CreateInstance could not create a dongle instance");
            }
            
            this.device.ChildDeviceAttached += OnChildDeviceAttached;
            
            // Waits at most 10000 ms and ignores the wait result; childDevice is tested directly,
            // so an attach that completes before the test is accepted.
            this.childDeviceAttachedEvent.WaitOne(10000);
            if (this.childDevice == null)
            {
                // Releases the dongle and factory before throwing, since the caller never receives
                // an instance it could dispose.
                this.Dispose();
                throw new Exception("SPEAK450: Child device not detected");
            }

            // The reported firmware version is the child headset's, not the dongle's.
            this.FirmwareVersion = this.childDevice.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            // Only reached when the identifier gave no usable serial; a successful read that still
            // yields an empty result leaves SupportsSerialNumber false without throwing.
            if (string.IsNullOrEmpty(this.SerialNumber))
            {
                try
                {
                    realSerialNumber = GetRealSerialNumber(this.childDevice.GetStringParameter(ParameterIds.SERIAL_NUMBER, -1), SERIAL_NUMBER_LENGTH);

                    if (!string.IsNullOrEmpty(realSerialNumber))
                    {
                        this.SupportsSerialNumber = true;
                        this.SerialNumber = realSerialNumber;
                    }
                }
                catch (Exception)
                {
                    // Any read failure is replaced by this generic exception, and the original
                    // exception is not passed on.
                    throw new Exception("SPEAK450: Unable to get serial number using GetStringParameter(ParameterIds.SERIAL_NUMBER)");
                }
            }
            else
            {
                this.SupportsSerialNumber = true;
            }

            Logger.Write(string.Format("SPEAK450: SerialNumber {0}", this.SerialNumber));

            this.HasAudioName = false;
            this.AudioName = string.Empty;
            this.SoftphoneInFocus = Guid.Empty;
            // Settings read and write through the child headset rather than the dongle.
            this.settings = new Settings(childDevice, this);

            // First battery read runs synchronously inside the constructor; its exceptions are
            // caught and reported inside UpdateBatteryStatus.
            UpdateBatteryStatus();
            this.batteryPollTimer = new System.Threading.Timer(OnTimer);
            // First callback after 3 s, then every 30 s on thread-pool threads; these reads can
            // overlap event-driven ones, and deviceAccessLock serializes the device access.
            this.batteryPollTimer.Change(3000, 30000);

            // The handler goes on the dongle object, not on childDevice, and it is attached only
            // once construction has succeeded.
            this.device.ParameterValueChanged += OnParameterValueChanged;
        }

        /// <summary>
        /// Constructor for USB connected devices in update mode
        /// </summary>
        /// <param name="id">Identifier that contains serial number, firmware version 
        /// for a device connected via USB and in update mode</param>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            // Update mode opens no device: only the identifier, name and firmware-update flags are
            // set, and BatteryStatus, settings and FirmwareVersion keep their defaults.
            this.Id = id;
            this.ProductName = SPEAK450_PRODUCT_NAME;

            Logger.Write("SPEAK450: Creating device instance in update mode");

            this.IsUsbConnected = true;
            this.IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;
        }

        /// <summary>
        /// Constructor for USB connected devices in normal mode
        /// </summary>
        /// <param name="id">Identifier that contains serial number, firmware version 
        /// for a device connected via USB</param>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            this.Id = id;
            this.ProductName = SPEAK450_PRODUCT_NAME;

            this.CanStartFirmwareUpdate = true;
            this.IsUsbConnected = true;

            this.BatteryStatus = new BatteryStatus();

            Logger.Write("SPEAK450: Creating HID device factory");
            var fenlarioSettingsDoc = DeviceParametersDoc();
            var settingsFileName = Path.Combine(
                                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                        SPEAK450_SETTINGS_FILE);
            this.obdeRexFactory = new ObdeRex.ObdeRexFactory();
            // Same embedded document, unmodified, because there is no dongle product ID to
            // substitute here.
            obdeRexFactory.Initialize(fenlarioSettingsDoc, settingsFileName, isUsbHidDevice:false);

            Logger.Write(string.Format("SPEAK450: Creating USB connected device instance. DevicePath: {0}", id.DevicePath));
            this.device = obdeRexFactory.CreateInstance(id.DevicePath);
            if (this.device == null)
            {
                throw new Exception("SPEAK450: CreateInstance could not create an instance");
            }

            this.SupportsFirmwareVersion = true;
            this.FirmwareVersion = this.device.FirmwareVersion;
  
            // If the device serial is unusable, SupportsSerialNumber stays false and SerialNumber
            // stays null.
            var realSerialNumber = this.GetRealSerialNumber(this.device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                this.SupportsSerialNumber = true;
                this.SerialNumber = realSerialNumber;
            }
   
            try
            {
                // HasAudioName is set only after a successful read; an
                // UnsupportedParameterException leaves it false and AudioName null.
                if (this.device.IsParameterSupported(ParameterIds.AUDIO_NAME))
                {
                    this.AudioName = this.device.GetStringParameter(ParameterIds.AUDIO_NAME, -1);
                    this.HasAudioName = true;
                }
            }
            catch (UnsupportedParameterException)
            {
                // AudioName is not supported in old firmware
            }
         
            this.SoftphoneInFocus = Guid.Empty;
            // Settings bound directly to the USB device.
            this.settings = new Settings(device, this);

            UpdateBatteryStatus();
            this.batteryPollTimer = new System.Threading.Timer(OnTimer);
            this.batteryPollTimer.Change(3000, 30000);

            device.ParameterValueChanged += OnParameterValueChanged;
        }

        /// <summary>
        /// The sender is not used; the assignment and signal run on a task, and the constructor's
        /// wait ends when Set is called.
        /// </summary>
        void OnChildDeviceAttached(IDevice parent, IChildDevice device)
        {
            Logger.Write(string.Format("SPEAK450: OnChildDeviceAttached: {0}", device.Name));
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                            this.childDevice = device;
                            if (this.childDeviceAttachedEvent != null)
                            {
                                this.childDeviceAttachedEvent.Set();
                            }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("SPEAK450: OnChildDeviceAttached exception: " + ex.Message);
                        this.ReportExceptionFromWorkerThread(ex, false);
                    }
                });
        }

        /// <summary>
        /// Event handler for changed parameter values
        /// </summary>
        /// <param name="sender">The interface where the parameter value change originated from</param>
        /// <param name="parameterId">Parameter ID of the parameter that changed</param>
        /// <param name="parameterName">Parameter name of the parameter that changed</param>
        /// <param name="value">The new parameter value</param>
        void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            // The handler returns at once; the work runs on a pool task, and exceptions there are
            // logged and reported as non-critical.
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        switch (parameterId)
                        {
                            case ParameterIds.BATTERY_STATUS_EVENT:
                                // Set before the read below, so this read and every later one on
                                // the UsbDeviceIdentifier path use the single-value parameters.
                                batteryStatusEventReceived = true;
                                // Stop further polling of the battery status
                                lock (batteryPollTimerLock)
                                {
                                    if (batteryPollTimer != null)
                                    {
                                        // Change with Infinite for both values suspends the timer
                                        // without disposing it; the lock stops it racing Dispose,
                                        // which nulls the field.
                                        batteryPollTimer.Change(Timeout.Infinite, Timeout.Infinite);
                                    }
                                }
                                UpdateBatteryStatus();
                                break;

                            default:
                                // Not interested
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("SPEAK450: OnParameterValueChanged exception: " + ex.Message);
                        this.ReportExceptionFromWorkerThread(ex, false);
                    }
                });
        }

        /// <summary>
        /// Collects values into a local object under deviceAccessLock, then copies them into the
        /// shared BatteryStatus and raises PropertyChanged for it; called by the live constructors,
        /// the poll timer and the battery event.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            var batteryStatus = new BatteryStatus();
            try
            {
                lock (deviceAccessLock)
                {
                    // Dispose nulls device under the same lock, so a read already in progress
                    // finishes first and any later call returns here without notifying.
                    if (this.device == null)
                    {
                        Logger.Write("SPEAK450: UpdateBatteryStatus - Device disposed");
                        return;
                    }

                    // The identifier type picks the read path: the child over Bluetooth, or the
                    // USB device.
                    if (this.Id is ChildDeviceIdentifier)
                    {
                        Logger.Write("SPEAK450: UpdateBatteryStatus - ChildDevice - Array values");

                        byte[] array = childDevice.GetByteArrayParameter(ParameterIds.BATTERY_STATUS_BY_ARRAY, -1);
                        // Only a 4-byte array is decoded: byte 1 is the percentage, bit 0 of byte
                        // 0 means charging and bit 1 means low. For example, {0x03, 55, x, x}
                        // gives 55%, charging and low. Any other length keeps the local defaults.
                        if (array != null && array.Count() == 4)
                        {
                            batteryStatus.PercentageLevel = (int)array[1];
                            batteryStatus.Charging = (array[0] & 0b00000001) == 0 ? false : true;
                            batteryStatus.BatteryLow = (array[0] & 0b00000010) == 0 ? false : true;
                        }
                    }
                    else if (this.Id is UsbDeviceIdentifier)
                    {
                        if (this.batteryStatusEventReceived)
                        {
                            Logger.Write("SPEAK510: UpdateBatteryStatus - UsbDevice - Single values");
                            batteryStatus.PercentageLevel = device.GetIntegerParameter(ParameterIds.BATTERY_LEVEL_PERCENTAGE, -1);
                            batteryStatus.Charging = device.GetBooleanParameter(ParameterIds.BATTERY_CHARGING_STATUS, -1);
                            batteryStatus.BatteryLow = device.GetBooleanParameter(ParameterIds.BATTERY_LOW_STATUS, -1);
                        }
                        else
                        {
                            Logger.Write("SPEAK510: UpdateBatteryStatus - UsbDevice - Array values");
                            byte[] array = device.GetByteArrayParameter(ParameterIds.BATTERY_STATUS_BY_ARRAY, -1);
                            // Same 4-byte layout as the child path, read from the USB device until
                            // a battery event has been seen.
                            if (array != null && array.Count() == 4)
                            {
                                batteryStatus.PercentageLevel = (int)array[1];
                                batteryStatus.Charging = (array[0] & 0b00000001) == 0 ? false : true;
                                batteryStatus.BatteryLow = (array[0] & 0b00000010) == 0 ? false : true;
                            }
                        }
                    }
                    else
                    {
                        // Any other identifier only logs here, yet the local defaults are still
                        // copied and notified below.
                        Logger.Write("SPEAK510: UpdateBatteryStatus - Unable to read battery status - no device");
                    }
                }

                // Copied outside the lock into the existing object, so holders of the
                // BatteryStatus reference see the new values.
                BatteryStatus.PercentageLevel = batteryStatus.PercentageLevel;
                BatteryStatus.BatteryLow = batteryStatus.BatteryLow;
                BatteryStatus.Charging = batteryStatus.Charging;

                Logger.Write(string.Format("SPEAK450: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}", this.BatteryStatus.PercentageLevel, this.BatteryStatus.Charging, this.BatteryStatus.BatteryLow));
                NotifyPropertyChanged("BatteryStatus");
            }
            catch (DeviceRemovedException)
            {
                // Removal and access-denied errors are only logged; every other exception is
                // passed to ExceptionFromWorkerThread as non-critical.
                Logger.Write(string.Format("SPEAK450: UpdateBatteryStatus got DeviceRemovedException exception. Don't report exception."));
            }
            catch (DeviceAccessDeniedException)
            {
                Logger.Write(string.Format("SPEAK450: UpdateBatteryStatus got DeviceAccessDeniedException exception. Don't report exception."));
            }
            catch (Exception ex)
            {
                Logger.Write("SPEAK450: UpdateBatteryStatus exception: " + ex.Message);
                this.ReportExceptionFromWorkerThread(ex, false);
            }
        }

        #endregion

        private readonly object batteryPollTimerLock = new object();
        /// <summary>
        /// Serializes the device reads in UpdateBatteryStatus against handler removal and disposal
        /// in Dispose.
        /// </summary>
        internal readonly object deviceAccessLock = new object();

        /// <summary>
        /// Timer callback on a thread-pool thread; its state argument is unused.
        /// </summary>
        private void OnTimer(object state)
        {
            UpdateBatteryStatus();
        }


        #region IDevicePlugin Members
        public void UpdateSettingsFromDevice()
        {
            // Each mutating settings call forwards to the settings object and then raises
            // PropertyChanged for "Settings"; HasUnsavedChanges only queries.
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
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

        /// <summary>
        /// Write-only; the value goes straight to the settings object.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return false; }
        }

        /// <summary>
        /// Intentionally empty, consistent with SupportsResetSettingsToDefaultValues returning
        /// false.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
            // SPEAK450 does not support ResetDevicePassword.
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }

        /// <summary>
        /// The offline, Bluetooth and USB normal-mode constructors set it to Guid.Empty.
        /// </summary>
        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// BusyType property to indicate if the plugin considers the device to be busy
        /// </summary>
        public bool IsBusy
        {
            // Nothing in this class assigns it, so it keeps its default of false.
            get;
            private set;
        }
        #endregion

        #region IFirmwereUpdateFeature Members

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get 
            {
                return true;
            }
        }

        public Uri FirmwareUpdateCheckUrl
        {
            // A new Uri is built from a constant string on each get.
            get { return new Uri("https://firmware.example/firmwareinfo_SPEAK450.xml"); }
        }

        /// <summary>
        /// CanStartFirmwareUpdate property to indicate if the current device supports firmware update. 
        /// </summary>
        public bool CanStartFirmwareUpdate
        {
            // True only for the two USB constructors.
            get;
            private set;
        }

        /// <summary>
        /// IsInFirmwareUpdateMode property to indicate that the device is in firmware update mode.
        /// </summary>
        public bool IsInFirmwareUpdateMode
        {
            // True only for the update-mode constructor.
            get;
            private set;
        }
        #endregion

        #region Dispose  pattern

        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with this instance, the exception and a
        /// critical flag.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        /// <summary>
        /// Tears down in order: the timer, then handlers and the device under deviceAccessLock,
        /// then the factory, then the attach event. Errors during teardown are swallowed, and the
        /// Bluetooth constructor also calls it when no child attaches.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("SPEAK450: Dispose()");

            // Disposing the timer first keeps it from scheduling new polls; a callback already
            // running then finds device null.
            lock (batteryPollTimerLock)
            {
                if (this.batteryPollTimer != null)
                {
                    this.batteryPollTimer.Dispose();
                    this.batteryPollTimer = null;
                }
            }

            lock (this.deviceAccessLock)
            {
                try
                {
                    if (this.childDevice != null)
                    {
                        this.childDevice.ParameterValueChanged -= OnParameterValueChanged;
                    }

                    if (this.device != null)
                    {
                        if (this.IsBluetoothConnected)
                        {
                            // ChildDeviceAttached is attached only in the Bluetooth constructor,
                            // which is also the only one that sets IsBluetoothConnected.
                            this.device.ChildDeviceAttached -= OnChildDeviceAttached;
                        }
                        this.device.ParameterValueChanged -= OnParameterValueChanged;
                        this.device.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The finally block clears both references even if unsubscribing or disposing
                    // throws, so later battery reads return early.
                    this.childDevice = null;
                    this.device = null;
                }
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
            }
            finally
            {
                this.obdeRexFactory = null;
            }

            // Only Bluetooth instances own this event.
            if (this.childDeviceAttachedEvent != null)
            {
                this.childDeviceAttachedEvent.Dispose();
            }
        }

        /// <summary>
        /// Invokes any subscribers on the calling thread, usually a task or timer thread, and
        /// always returns true.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
            {
                ExceptionFromWorkerThread(this, exception, critical);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Loads a fresh XDocument from the embedded resource on every call, so the Bluetooth
        /// constructor's productId edit affects only its own copy; a missing resource throws
        /// FileNotFoundException.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            const string resourceName = "SPEAK450.Resources.DeviceParameters.xml";
            XDocument xDoc;

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
                using (var reader = XmlReader.Create(stream))
                {
                    xDoc = XDocument.Load(reader);
                }
            }

            return xDoc;
        }

        // Construct a defined serial number. The serial number can not use content from the dongle that
        // contains repeating characters, hence the method will return an empty string for that case.
        private string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            // For example, a 15-character serial "ABC123456789XYZ" gives "ABC123456789". Twelve
            // identical characters, fewer than 12 characters, null or empty input all give an
            // empty string. Any mix of at least two distinct characters in the first 12 is kept.
            var realSerialNumber = string.Empty;
            if (!string.IsNullOrEmpty(serialNumber))
            {
                if (serialNumber.Length >= realSerialNumberLength) {
                    var realSerialNumberPart = serialNumber.Substring(0, realSerialNumberLength);
                    var count = realSerialNumberPart.Distinct().Count();
                    if (count != 1)
                    {
                        realSerialNumber = realSerialNumberPart;
                    }
                }
            }

            return realSerialNumber;
        }

        #region Notify Property Changed interface

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify listeners about changes in a property value
        /// </summary>
        /// <param name="propertyName">Name of the property that has been changed</param>
        internal void NotifyPropertyChanged(string propertyName)
        {
            // Raised on the calling thread, which for battery updates is a timer or task thread
            // rather than the UI thread.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
