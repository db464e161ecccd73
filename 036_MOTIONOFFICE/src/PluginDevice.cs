/*
 * Adapts one headset base, reached through an ObdeRex device handle, to the host's plugin
 * interface and to its battery, hook, docking, firmware-update, diagnostics and connected-headset
 * features. One of three constructors picks the mode: an offline record, a USB device in
 * firmware-update mode, or a live HID device whose parameters are loaded from an embedded XML
 * description. Only the live HID path with normal firmware subscribes to device events. Each event
 * is handled on a thread-pool task that updates fields and raises PropertyChanged, and failures
 * are logged and passed on through ExceptionFromWorkerThread. Settings calls are forwarded to a
 * settings object chosen at construction, and Dispose unhooks and releases the device under the
 * lock shared with battery reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using BatteryStatusFeatureInterface;
using CommunicationLinkFeatureInterface;
using DockableHeadsetFeatureInterface;
using CallManagerFeatureInterface;
using FirmwareUpdateFeatureInterface;
using DiagnosticsDataFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace MOTIONOFFICE
{
    /// <summary>
    /// The constructor used decides which members mean anything. For offline and USB
    /// firmware-update instances, device stays null and BatteryStatus is never assigned. An HID
    /// device found in firmware-update mode keeps its device handle but never subscribes to events.
    /// </summary>
    class PluginDevice : IDevicePlugin, 
        IBatteryStatusFeature,
        ICommunicationLinkFeature, IDockableHeadsetFeature, ICallManagerFeature,
        IFirmwareUpdateFeature,
        IDiagnosticsDataFeature,
        IConnectedHeadsetFeature
    {
        private const string MOTIONOFFICE_THUMBNAIL = "pack://application:,,,/MOTIONOFFICE_Part;component/Resources/MOTIONOFFICE_80x80.png";
        private const string MOTIONOFFICE_IMAGE = "pack://application:,,,/MOTIONOFFICE_Part;component/Resources/MOTIONOFFICE_380x380.png";
        private const string MOTIONOFFICE_PRODUCT_NAME = "Fabrikam MOTION OFFICE";
        private const int SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// Raw numeric parameter ids with no named DEVICE_PARAMETER member here. The first two are
        /// read once in the HID constructor, and the third is matched in OnParameterValueChanged to
        /// refresh the battery.
        /// </summary>
        private const int PHONE_HOOK_CONTROL_PARAMETER = 10004;
        private const int HOOK_STATE_PARAMETER = 5017;
        private const int BATTERY_CHANGED_PARAMETER = 5003;
        /// <summary>
        /// Created and initialized only by the HID constructor; Dispose releases it after the
        /// device and then sets it to null.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        private readonly SettingsBase settings;
        /// <summary>
        /// Written from the HID_LINE_STATE event and read by UpdateCanSetCommunicationLink. It
        /// starts false, so the line counts as free until the device reports otherwise.
        /// </summary>
        private bool isLineBusy;
        /// <summary>
        /// Held by Dispose and UpdateBatteryStatus, so a battery read cannot run against a device
        /// that is being torn down. Other device calls here, such as the CommunicationLink setter
        /// and GetPanicLogData, run without it.
        /// </summary>
        internal readonly object deviceAccessLock = new object();

        /// <summary>
        /// Null for offline and USB firmware-update instances, and again after Dispose;
        /// UpdateBatteryStatus and ResetDevicePassword check for null before use.
        /// </summary>
        internal IDevice device;
        /// <summary>
        /// Filled from the attached child device's language parameter in OnChildDeviceAttached; it
        /// stays empty until a headset attaches.
        /// </summary>
        internal string voicePromptLanguage = string.Empty;

        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with the exception and a critical flag; every
        /// handler in this class passes false.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public DeviceIdentifier Id { get; private set; }
        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }

        /// <summary>
        /// A new Uri is built from the pack constant on every read.
        /// </summary>
        public Uri ThumbnailImageUri { get { return new Uri(MOTIONOFFICE_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(MOTIONOFFICE_IMAGE); } }
        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }
        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Fixed capability answers for every constructor: USB is reported as supported and
        /// connected, and Bluetooth is reported as neither.
        /// </summary>
        public bool SupportsSoftphoneIntegration { get { return true; } }
        public bool SupportsUsbConnection { get { return true; } }
        public bool IsUsbConnected { get { return true; } }
        public bool SupportsBluetoothConnection { get { return false; } }
        public bool IsBluetoothConnected { get { return false; } }
        /// <summary>
        /// Created only by the HID constructor and then changed in place by UpdateBatteryStatus, so
        /// listeners get the same object with new values after a "BatteryStatus" notification.
        /// </summary>
        public BatteryStatus BatteryStatus { get; private set; }

        private bool showCommunicationLinkControl;
        public bool ShowCommunicationLinkControl
        {
            get { return showCommunicationLinkControl; }
            // The setter raises PropertyChanged even when the value is unchanged. The HID
            // constructor sets it to true only when both raw boolean parameters read true.
            internal set { showCommunicationLinkControl = value; NotifyPropertyChanged("ShowCommunicationLinkControl"); }
        }

        private bool canSetCommunicationLink;
        public bool CanSetCommunicationLink
        {
            get { return canSetCommunicationLink; }
            // Only UpdateCanSetCommunicationLink writes this, and it notifies on every
            // recomputation, including when the value stays the same.
            private set { canSetCommunicationLink = value; NotifyPropertyChanged("CanSetCommunicationLink"); }
        }

        private bool communicationLink;
        public bool CommunicationLink
        {
            // Returns the hook state last reported by the device, not the last value requested
            // through the setter.
            get { return communicationLink; }
            // The setter does not store value. It writes the inverse and then the requested value
            // to LED_PSEUDO_OFF_HOOK, so the parameter goes through a change even if it already
            // held value. The backing field follows only when the device later reports
            // HID_ON_OFF_HOOK_STATE. A failing write is logged and swallowed, and with no device
            // the resulting exception is swallowed the same way.
            set
            {
                try
                {
                    device.SetParameter(DEVICE_PARAMETER.LED_PSEUDO_OFF_HOOK, !value);
                    device.SetParameter(DEVICE_PARAMETER.LED_PSEUDO_OFF_HOOK, value);
                }
                catch (Exception Ex)
                {
                    Logger.Write("MOTIONOFFICE: Set LED_PSEUDO_OFF_HOOK exception: " + Ex.Message);
                }
            }
        }

        private bool isHeadsetDocked;
        public bool IsHeadsetDocked
        {
            get { return isHeadsetDocked; }
            // Set from MOBILE_DOCK and MOBILE_UNDOCK events. It stays false until the first such
            // event, because nothing reads the dock state at start-up.
            private set { isHeadsetDocked = value; NotifyPropertyChanged("IsHeadsetDocked"); }
        }

        private bool isHeadsetConnected;
        public bool IsHeadsetConnected
        {
            get { return isHeadsetConnected; }
            // Set true when a child device attaches or the pairing-mode parameter reports false,
            // and set false on detach. Its value feeds UpdateCanSetCommunicationLink.
            private set { isHeadsetConnected = value; NotifyPropertyChanged("IsHeadsetConnected"); }
        }

        public bool IsBusy { get; private set; }

        public IDevicePluginSettings Settings { get { return settings; } }

        /// <summary>
        /// Re-reads settings from the device and notifies "Settings"; the child attach and detach
        /// handlers call this from their worker tasks.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }
        /// <summary>
        /// Logs the change, then forwards it. newValue must not be null, because ToString is called
        /// on it before forwarding.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("Setting: {0} changed to {1}", id, newValue.ToString()));
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }
        /// <summary>
        /// Unlike SetSetting and Invoke, applying and resetting raise no "Settings" notification
        /// here.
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
            // Runs a settings action by id, then notifies "Settings" so listeners re-read the
            // settings object.
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only passthroughs that hand these lists to whichever settings object the
        /// constructor chose.
        /// </summary>
        public List<int> ProtectedParameterIds { set { settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Does nothing when there is no device handle, as with offline and USB firmware-update
        /// instances. Otherwise it writes a fresh 16-byte array to the password parameter and then
        /// notifies "Settings".
        /// </summary>
        public void ResetDevicePassword()
        {
            if (device != null)
            {
                byte[] newDevicePassword = new byte[16]; // all nulls
                device.SetParameter((int)DEVICE_PARAMETER.USB_HID_DEVICE_PASSWORD, newDevicePassword);
                NotifyPropertyChanged("Settings");
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones { set { settings.AvailableSoftphones = value; } }
        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// Offline instance: identity, serial number and firmware version come from the stored
        /// identifier, no device is opened, and SettingsOffline holds the settings.
        /// CanStartFirmwareUpdate stays false.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            ProductName = MOTIONOFFICE_PRODUCT_NAME;

            Logger.Write("MOTIONOFFICE: Creating offline device");

            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SoftphoneInFocus = Guid.Empty;

            HasAudioName = false;
            AudioName = string.Empty;

            settings = new SettingsOffline();
        }
        
        /// <summary>
        /// Instance for a device already in firmware-update mode: there is no device handle, serial
        /// number or firmware version, but a firmware update may be started.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            Logger.Write("MOTIONOFFICE: Creating device instance in DFU mode");

            ProductName = MOTIONOFFICE_PRODUCT_NAME;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;

            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;

            settings = new SettingsOffline();
        }

        /// <summary>
        /// Live HID instance, where the order of steps matters. The factory must be initialized
        /// with the embedded parameter description and the per-user settings path before
        /// CreateInstance. Event handlers are attached last, so no event arrives before settings,
        /// link state and battery status exist.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            SoftphoneInFocus = Guid.Empty;

            CanStartFirmwareUpdate = true;
            ProductName = MOTIONOFFICE_PRODUCT_NAME;

            string realSerialNumber;
            XDocument parametersDoc = DeviceParametersDoc();
            // Per-user settings file under the roaming application-data folder, passed to the
            // factory together with the parameter description.
            string deviceSettingsXmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fabrikam\\Direct\\MOTIONOFFICE_DeviceSettings.xml");

            Logger.Write("MOTIONOFFICE: Creating HID device factory");
            obdeRexFactory = new ObdeRexFactory();
            obdeRexFactory.Initialize(parametersDoc, deviceSettingsXmlPath, false);

            Logger.Write(string.Format("MOTIONOFFICE: Creating device instance for {0}", id.DevicePath));
            device = obdeRexFactory.CreateInstance(id.DevicePath);
            // A null handle aborts construction with an exception, so every PluginDevice built
            // from an HID identifier holds a device.
            if (device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;

            BatteryStatus = new BatteryStatus();
            
            // The device serial is cut to 12 characters and kept only if GetRealSerialNumber
            // accepts it; otherwise SupportsSerialNumber and SerialNumber stay at their defaults.
            realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            try
            {
                // Reads the panic-log info parameter as a probe. One exact two-byte reply marks
                // the firmware-update case; any other reply, or an exception, lets construction
                // continue in normal mode.
                byte[] panicLogInfo = device.GetByteArrayParameter(DEVICE_PARAMETER.PANIC_LOG_INFO);
                if ((panicLogInfo != null) && 
                    (panicLogInfo.Length == 2) &&
                    (panicLogInfo[0] == 0x00) &&
                    (panicLogInfo[1] == 0x44))
                {
                    // This card/adapter is in firmware update mode - no access to 
                    // settings or plugin features is allowed/possible and no 
                    // status event handling should be initiated
                    Logger.Write("MOTIONOFFICE: Device is in FW update mode");

                    ProductName = MOTIONOFFICE_PRODUCT_NAME;
                    IsInFirmwareUpdateMode = true;

                    settings = new SettingsOffline();

                    // Returning here leaves AudioName unset, keeps SettingsOffline and skips event
                    // subscription, so this instance never receives parameter or child-device
                    // events.
                    return;
                }
            }
            catch (Exception)
            {
                // This card/adapter is in HID mode, or the device does not support the requested parameter
            }

            // Normal mode from here on; the Settings object is given both the device and this
            // instance.
            AudioName = device.GetStringParameter(DEVICE_PARAMETER.PRODUCT_STRING);
            HasAudioName = true;
            settings = new Settings(device, this);
            // Runs while IsHeadsetConnected is still false, so CanSetCommunicationLink starts
            // false until an attach or pairing-mode event arrives.
            UpdateCanSetCommunicationLink();
            ShowCommunicationLinkControl = device.GetBooleanParameter(PHONE_HOOK_CONTROL_PARAMETER)
                && device.GetBooleanParameter(HOOK_STATE_PARAMETER);
            UpdateBatteryStatus();

            // Hook up event handling
            device.ParameterValueChanged += OnParameterValueChanged;
            device.ChildDeviceAttached += OnChildDeviceAttached;
            device.ChildDeviceDetached += OnChildDeviceDetached;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised synchronously on the calling thread. For device events that thread is a
        /// thread-pool task, so listeners run on that task's thread.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Event unhooking happens before device.Dispose and under deviceAccessLock, so a
        /// concurrent UpdateBatteryStatus either finishes first or sees null. Exceptions from
        /// unhooking or disposing are swallowed, and the finally blocks null both references
        /// regardless. A second call finds both references null and skips them. Tasks already
        /// queued by earlier events can still run afterwards.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("MOTIONOFFICE: device dispose");

            lock (deviceAccessLock)
            {
                try
                {
                    if (device != null)
                    {
                        device.ParameterValueChanged -= OnParameterValueChanged;
                        device.ChildDeviceAttached -= OnChildDeviceAttached;
                        device.ChildDeviceDetached -= OnChildDeviceDetached;

                        device.Dispose();
                    }
                }
                catch (Exception) { }
                finally
                {
                    // Setting null in finally makes later null checks see the device as gone even
                    // when Dispose threw.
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
            catch (Exception) { }
            finally
            {
                obdeRexFactory = null;
            }
        }

        /// <summary>
        /// Returns the first realSerialNumberLength characters, or an empty string when the input
        /// is null, empty, shorter than that, or starts with that many copies of one character.
        /// Example with length 12: "AB12CD34EF56XYZ" gives "AB12CD34EF56", while "FFFFFFFFFFFF99"
        /// gives an empty string because its first 12 characters are all the same.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && (serialNumber.Length >= realSerialNumberLength))
            {
                string substring = serialNumber.Substring(0, realSerialNumberLength);
                if (substring.Distinct().Count() != 1)
                {
                    realSerialNumber = substring; // Valid character(s) found, serial number OK
                }
            }

            return realSerialNumber;
        }

        /// <summary>
        /// Raises the event only if someone subscribed. It returns true in every case, so the
        /// return value carries no information.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
            {
                ExceptionFromWorkerThread(this, exception, critical);
            }

            return true;
        }

        /// <summary>
        /// Loads the parameter description from the assembly's embedded resource. A missing
        /// resource raises FileNotFoundException, which propagates out of the HID constructor
        /// before any device is created.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            const string deviceSpecificationsResourceName = "MOTIONOFFICE.Resources.DeviceParameters.xml";
            XDocument doc;

            using (Stream deviceSpecificationsStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(deviceSpecificationsResourceName))
            {
                if (deviceSpecificationsStream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                using (XmlReader deviceSpecificationsReader = XmlReader.Create(deviceSpecificationsStream))
                {
                    doc = XDocument.Load(deviceSpecificationsReader);
                }
            }

            return doc;
        }

        /// <summary>
        /// Each change is handled on its own task, so the handler returns at once, and two quick
        /// changes may be processed out of order or at the same time. Any exception, including an
        /// InvalidCastException from an unexpected value type, is logged and reported as
        /// non-critical rather than reaching the device layer.
        /// </summary>
        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Write(string.Format("MOTIONOFFICE: OnParameterValueChanged - {0} = {1}", parameterName, (value != null) ? value.ToString() : "<null>"));

                    switch (parameterId)
                    {
                        case DEVICE_PARAMETER.HID_CONTROL_PHONE_HOOK:
                            UpdateCanSetCommunicationLink();
                            break;
                        case DEVICE_PARAMETER.HID_ON_OFF_HOOK_STATE:
                            {
                                // value is unboxed to bool; a null or non-bool value throws and is
                                // handled by the catch below.
                                bool newValue = (bool)value;
                                if (CommunicationLink != newValue)
                                {
                                    // Writes the backing field directly, since going through the
                                    // CommunicationLink setter would write to the device instead
                                    // of storing the value.
                                    communicationLink = newValue;
                                    UpdateCanSetCommunicationLink();
                                }

                                // Notifies even when the state is unchanged.
                                NotifyPropertyChanged("CommunicationLink");
                            }
                            break;
                        case DEVICE_PARAMETER.HID_LINE_STATE:
                            isLineBusy = (bool)value;
                            UpdateCanSetCommunicationLink();
                            break;
                        case DEVICE_PARAMETER.PARING_MODE:
                            // Null counts as not connected; false means connected and true means
                            // not connected.
                            IsHeadsetConnected = ((value != null) && !(bool)value);

                            UpdateCanSetCommunicationLink();
                            break;
                        case DEVICE_PARAMETER.MOBILE_NEW_NAME:
                            ((Settings)settings).UpdateMobileName((byte[])value);
                            NotifyPropertyChanged("Settings");
                            break;
                        case DEVICE_PARAMETER.MOBILE_UNDOCK:
                            IsHeadsetDocked = false;
                            break;
                        case DEVICE_PARAMETER.MOBILE_DOCK:
                            IsHeadsetDocked = true;
                            break;
                        // Matched against the raw battery parameter id rather than a named
                        // DEVICE_PARAMETER member.
                        case BATTERY_CHANGED_PARAMETER:
                            UpdateBatteryStatus();
                            break;
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Write("MOTIONOFFICE: OnParameterValueChanged exception: " + Ex.Message);
                    ReportExceptionFromWorkerThread(Ex, false);
                }
            });
        }

        /// <summary>
        /// The device parameter is the detached child and hides the field of the same name. On a
        /// worker task the handler clears the connection flag, recomputes the link permission and
        /// reloads settings; failures are logged and reported as non-critical.
        /// </summary>
        private void OnChildDeviceDetached(IDevice parent, IChildDevice device)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Write(string.Format("MOTIONOFFICE: OnChildDeviceDetached: {0}", device.Name));

                    IsHeadsetConnected = false;

                    UpdateCanSetCommunicationLink();
                    UpdateSettingsFromDevice();
                }
                catch (Exception Ex)
                {
                    Logger.Write("MOTIONOFFICE: OnChildDeviceDetached exception: " + Ex.Message);
                    ReportExceptionFromWorkerThread(Ex, false);
                }
            });
        }

        private void OnChildDeviceAttached(IDevice parent, IChildDevice device)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Write(string.Format("MOTIONOFFICE: OnChildDeviceAttached: {0}", device.Name));

                    IsHeadsetConnected = true;
                    // Reads the language from the child device, not the base, because the local
                    // device parameter shadows the field.
                    voicePromptLanguage = DeviceApi.Utilities.GetLanguageName(device.GetIntegerParameter(DEVICE_PARAMETER.HSET_VP_LANGUAGE));

                    UpdateCanSetCommunicationLink();
                    UpdateSettingsFromDevice();
                }
                catch (Exception Ex)
                {
                    Logger.Write("MOTIONOFFICE: OnChildDeviceAttached exception: " + Ex.Message);
                    ReportExceptionFromWorkerThread(Ex, false);
                }
            });
        }

        /// <summary>
        /// Worked cases: with the headset connected, a busy line and hook off gives false, while a
        /// busy line with hook on gives true. With no headset the result is false whatever the line
        /// state. The result is logged on every call.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            // Setting of phone hook state is prevented if:
            // - the line is busy and the hook state is off
            //   => User must not be able to initiate a call o the softphone
            // - the headset is not connected
            //   => The headset cannot be used to handle the call o the base
            if ((isLineBusy && !CommunicationLink) ||
                !IsHeadsetConnected)
            {
                CanSetCommunicationLink = false;
            }
            else
            {
                CanSetCommunicationLink = true;
            }

            Logger.Write(string.Format("MOTIONOFFICE: CanSetCommunicationLink {0}", CanSetCommunicationLink));
        }

        /// <summary>
        /// Reads the level, charging and low-battery flags under deviceAccessLock, and returns
        /// early once Dispose has cleared device. Exceptions are only logged, not passed to
        /// ExceptionFromWorkerThread. A failed read therefore leaves the previous values, or a
        /// partly updated object if it fails partway through.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            try
            {
                lock (deviceAccessLock)
                {
                    if (device == null)
                    {
                        Logger.Write("MOTIONOFFICE: UpdateBatteryStatus - Device disposed");
                        return;
                    }

                    BatteryStatus.PercentageLevel = device.GetIntegerParameter(DEVICE_PARAMETER.BATTERY_LEVEL);
                    BatteryStatus.Charging = device.GetBooleanParameter(DEVICE_PARAMETER.BATTERY_CHARGING);
                    BatteryStatus.BatteryLow = device.GetBooleanParameter(DEVICE_PARAMETER.BATTERY_LOW_LEVEL);

                    Logger.Write(string.Format(
                        "MOTIONOFFICE: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}",
                        BatteryStatus.PercentageLevel,
                        BatteryStatus.Charging,
                        BatteryStatus.BatteryLow));

                    // The notification is raised while the lock is still held, so PropertyChanged
                    // listeners run inside it.
                    NotifyPropertyChanged("BatteryStatus");
                }
            }
            catch (Exception Ex)
            {
                Logger.Write("MOTIONOFFICE: UpdateBatteryStatus exception: " + Ex.Message);
            }
        }

        /// <summary>
        /// Builds a plain-text report line by line, with a separate try around each group of reads
        /// so one failure drops only that group. A headset version failure adds a placeholder line,
        /// a serial number failure adds nothing, and a failure in the second block skips that
        /// block's remaining lines. With no device the reads throw and are caught, so the report
        /// still comes back with placeholder and blank lines. Nothing here takes deviceAccessLock.
        /// </summary>
        private List<string> GetPanicLogData()
        {         
            List<string> panicLogData = new List<string>();

            try
            {
                panicLogData.Add(String.Format("Headset (GNP address 4) FW version: {0}",
                    device.GetStringParameter(DEVICE_PARAMETER.GNP4_VERSION)));
            }
            catch (Exception e)
            {
                Logger.Write("MOTIONOFFICE: GetPanicLogData exception: " + e);
                panicLogData.Add("Headset (GNP address 4) FW version not available");
            }

            try
            {
                panicLogData.Add(String.Format("Display (STM) processor (GNP address 2) FW version: {0}",
                    device.GetStringParameter(DEVICE_PARAMETER.GNP2_VERSION)));

                panicLogData.Add(String.Format("Language pack version: {0}",
                    device.GetStringParameter(DEVICE_PARAMETER.LANGUAGE_PACK_VERSION)));

                panicLogData.Add(String.Format("Graphics version: {0}",
                    device.GetStringParameter(DEVICE_PARAMETER.GRAPHICS_VERSION)));
            }
            catch (Exception e)
            {
                Logger.Write("MOTIONOFFICE: GetPanicLogData exception: " + e);
            }

            try
            {
                panicLogData.Add(String.Format("Headset serial number: {0}",
                    device.GetStringParameter(DEVICE_PARAMETER.HEADSET_SERIAL_NUMBER)));
            }
            catch (Exception)
            {
            }

            try
            {
                panicLogData.Add("");
                // The code reads a 32-bit total count at offset 0, followed by five 32-bit codes
                // at offsets 4 to 20, in the machine's byte order. When the count is non-zero, an
                // array shorter than 24 bytes makes BitConverter throw, which is logged after the
                // blank separator line was already added.
                byte[] basePanicLogCountAndDataResult = device.GetByteArrayParameter(DEVICE_PARAMETER.PANIC_LOG_BASE_COUNT_AND_DATA);
                int totalBaseCount = System.BitConverter.ToInt32(basePanicLogCountAndDataResult, 0);
                if (totalBaseCount == 0)
                {
                    panicLogData.Add("No base Bluecore error codes");
                }
                else
                {
                    panicLogData.Add("Base Bluecore error codes:");
                    panicLogData.Add("--------------------------");
                    // Exactly five codes are printed whenever the count is non-zero. For a count
                    // of 8, the report shows entries 1 to 5 in eight-digit hex, such as
                    // 0x0000002A, followed by the total line showing 8.
                    for (int baseCounter = 1; baseCounter <= 5; baseCounter++)
                    {
                        int baseErrorCode = System.BitConverter.ToInt32(basePanicLogCountAndDataResult, baseCounter * sizeof(int));
                        panicLogData.Add(String.Format("{0}: 0x{1:X08}", baseCounter, baseErrorCode));
                    }
                    panicLogData.Add("Total base Bluecore error codes: " + totalBaseCount);
                }
            }
            catch (Exception Ex)
            {
                Logger.Write("MOTIONOFFICE: GetPanicLogData exception: " + Ex);
            }

            try
            {
                panicLogData.Add("");
                byte[] headsetPanicLogCountAndDataResult = device.GetByteArrayParameter(DEVICE_PARAMETER.PANIC_LOG_HEADSET_COUNT_AND_DATA);
                int totalHeadsetCount = System.BitConverter.ToInt32(headsetPanicLogCountAndDataResult, 0);
                if (totalHeadsetCount == 0)
                {
                    panicLogData.Add("No headset error codes");
                }
                else
                {
                    panicLogData.Add("Headset error codes:");
                    panicLogData.Add("--------------------");
                    // Same layout and five-entry loop as the base log, read from the headset
                    // parameter.
                    for (int headsetCounter = 1; headsetCounter <= 5; headsetCounter++)
                    {
                        int headsetErrorCode = System.BitConverter.ToInt32(headsetPanicLogCountAndDataResult, headsetCounter * sizeof(int));
                        panicLogData.Add(String.Format("{0}: 0x{1:X08}", headsetCounter, headsetErrorCode));
                    }
                    panicLogData.Add("Total headset error codes: " + totalHeadsetCount);
                }
            }
            catch (Exception Ex)
            {
                Logger.Write("MOTIONOFFICE: GetPanicLogData exception: " + Ex);
            }

            // The display log is read only when the device reports the parameter as supported;
            // otherwise no separator or display lines are added.
            if (device != null && device.IsParameterSupported(DEVICE_PARAMETER.PANIC_LOG_DISPLAY_COUNT_AND_DATA))
            {
                try
                {
                    panicLogData.Add("");
                    byte[] displayPanicLogCountAndDataResult = device.GetByteArrayParameter(DEVICE_PARAMETER.PANIC_LOG_DISPLAY_COUNT_AND_DATA);
                    int totalDisplayCount = System.BitConverter.ToInt32(displayPanicLogCountAndDataResult, 0);
                    if (totalDisplayCount == 0)
                    {
                        panicLogData.Add("No display processor (STM) error codes");
                    }
                    else
                    {
                        panicLogData.Add("Display processor (STM) error codes:");
                        panicLogData.Add("------------------------------------");
                        for (int displayCounter = 1; displayCounter <= 5; displayCounter++)
                        {
                            int displayErrorCode = System.BitConverter.ToInt32(displayPanicLogCountAndDataResult, displayCounter * sizeof(int));
                            panicLogData.Add(String.Format("{0}: 0x{1:X08}", displayCounter, displayErrorCode));
                        }
                        panicLogData.Add("Total display processor (STM) error codes: " + totalDisplayCount);
                    }
                }
                catch (Exception Ex)
                {
                    Logger.Write("MOTIONOFFICE: GetPanicLogData exception: " + Ex);
                }
            }

            // The report always ends with an empty line.
            panicLogData.Add("");

            return panicLogData;
        }

        /// <summary>
        /// The report is rebuilt from the device on every read.
        /// </summary>
        public List<string> DiagnosticsData { get { return GetPanicLogData(); } }

        /// <summary>
        /// The update-check address is fixed, and a new Uri is built for it on each read.
        /// </summary>
        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }
        public Uri FirmwareUpdateCheckUrl { get { return new Uri("https://www.fabrikam.example/firmwareinfo_MOTION_OFFICE.xml"); } }

        /// <summary>
        /// Set true by the USB and HID constructors; an offline instance leaves it false.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }

        /// <summary>
        /// True for USB-identified instances and for HID devices whose panic-log probe matched.
        /// Such instances use SettingsOffline and receive no device events.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; private set; }
    }
}
