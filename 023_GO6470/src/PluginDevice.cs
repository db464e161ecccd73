/*
 * Wraps one headset device for a plugin host and exposes its identity, battery, dock state,
 * call-link control, settings, diagnostics and firmware-update flags. The instance is built in one
 * of three ways: offline from a stored identifier, in firmware-update mode from a USB identifier,
 * or live from a HID identifier through the ObdeRex factory. The live path reads the initial state
 * from the device and then subscribes to ParameterValueChanged. Each change is handled on a
 * thread-pool task that updates cached fields and raises PropertyChanged. Settings calls are
 * forwarded to a settings object chosen at construction, and Dispose unsubscribes and releases the
 * device and the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using BatteryStatusFeatureInterface;
using CallManagerFeatureInterface;
using CommunicationLinkFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceApi;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using ObdeRex;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Xml.Linq;

namespace GO6470
{
    /// <summary>
    /// Only the HID constructor assigns device, so members that call into it are meaningful only
    /// for live instances.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IBatteryStatusFeature, ICommunicationLinkFeature, IDockableHeadsetFeature, ICallManagerFeature, IFirmwareUpdateFeature , IDiagnosticsDataFeature
    {
        #region Definitions

        /// <summary>
        /// Pack URIs into the component assembly's resources; each image property getter builds a
        /// new Uri from these on every read.
        /// </summary>
        private const string GO6470_THUMBNAIL = "pack://application:,,,/GO6470_Part;component/Resources/GO6470_80x80.png";
        private const string GO6470_IMAGE = "pack://application:,,,/GO6470_Part;component/Resources/GO6470_380x380.png";
        private const string GO6470_PRODUCT_NAME = "Contoso GO 6470";
        /// <summary>
        /// Count of leading characters that GetRealSerialNumber keeps from the serial number the
        /// device reports.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// Created only by the HID constructor, and disposed and set to null in Dispose.
        /// </summary>
        private ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Assigned once in each constructor; the offline and firmware-update instances use
        /// SettingsOffline.
        /// </summary>
        private readonly SettingsBase settings;

        /// <summary>
        /// Taken by Dispose and UpdateBatteryStatus, so a battery read cannot run while the device
        /// is being released; other device calls do not take it.
        /// </summary>
        internal object deviceAccessLock = new object(); // used for accessing device

        #endregion Definitions

        #region Private fields

        /// <summary>
        /// Written only by the EXTERNAL_BUSY branch of the change handler and read by
        /// UpdateCanSetCommunicationLink.
        /// </summary>
        private bool isLineBusy;

        /// <summary>
        /// Written only by the OUT_OF_RANGE branch of the change handler and read by
        /// UpdateCanSetCommunicationLink.
        /// </summary>
        private bool isOutOfRange;

        /// <summary>
        /// Null for offline and firmware-update instances and after Dispose.
        /// </summary>
        internal IDevice device;

        /// <summary>
        /// Cached link state, updated only from PSEUDO_OFF_HOOK notifications and not by the
        /// CommunicationLink setter.
        /// </summary>
        private bool communicationLink;

        #endregion Private fields

        #region Public properties

        public DeviceIdentifier Id { get; private set; }

        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with this instance as sender, the exception
        /// and a critical flag.
        /// </summary>
        public event ChangedHandler<System.Exception, bool> ExceptionFromWorkerThread;

        // For details panel
        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public Uri ThumbnailImageUri { get { return new Uri(GO6470_THUMBNAIL); } }

        public Uri FullSizeImageUri { get { return new Uri(GO6470_IMAGE); } }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        // Workflow supports

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public bool SupportsUsbConnection { get { return true; } }

        public bool IsUsbConnected { get { return true; } }

        public bool SupportsBluetoothConnection { get { return false; } }

        public bool IsBluetoothConnected { get { return false; } }

        // IBatteryStatusFeature

        public BatteryStatus BatteryStatus { get; private set; }

        // CommunicationLinkFeature

        public bool ShowCommunicationLinkControl
        {
            get
            {
                return showCommunicationLinkControl;
            }

            // Every assignment raises a change notification, even when the value is unchanged.
            internal set
            {
                showCommunicationLinkControl = value;
                NotifyPropertyChanged("ShowCommunicationLinkControl");
            }
        }

        private bool showCommunicationLinkControl;

        public bool CanSetCommunicationLink
        {
            get
            {
                return canSetCommunicationLink;
            }

            // Written only by UpdateCanSetCommunicationLink; each write notifies listeners.
            private set
            {
                canSetCommunicationLink = value;
                NotifyPropertyChanged("CanSetCommunicationLink");
            }
        }

        private bool canSetCommunicationLink;

        public bool CommunicationLink
        {
            get
            {
                return this.communicationLink;
            }

            // Writes LED_PSEUDO_OFF_HOOK to the device without touching the cached field, so the
            // getter only changes once the device reports PSEUDO_OFF_HOOK. Any failure, including
            // a null device on non-live instances, is logged and swallowed.
            set
            {
                try
                {
                    this.device.SetParameter((int)GNPParameters.LED_PSEUDO_OFF_HOOK, value);
                }
                catch (Exception e)
                {
                    Logger.Write("GO 6470: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
                }

                return;
            }
        }

        // IDockableHeadsetFeature
        public bool IsHeadsetDocked
        {
            get
            {
                return isHeadsetDocked;
            }

            // Set by the constructor and by the two cradle indication branches of the change
            // handler.
            private set
            {
                isHeadsetDocked = value;
                NotifyPropertyChanged("IsHeadsetDocked");
            }
        }

        private bool isHeadsetDocked;

        public bool IsBusy { get; private set; }

        public IDevicePluginSettings Settings { get { return this.settings; } }

        /// <summary>
        /// Refreshes the settings object from the device first, then tells bindings that Settings
        /// changed.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            this.settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Calls newValue.ToString for the log line, so a null newValue throws before anything is
        /// forwarded.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(string.Format("Setting: {0} changed to {1}", id, newValue.ToString()));
            this.settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            this.settings.ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            return this.settings.HasUnsavedChanges();
        }

        /// <summary>
        /// Forwards an action id to the settings object and then raises a Settings change.
        /// </summary>
        public void Invoke(Guid id)
        {
            this.settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Write-only pass-through; this object keeps no copy of the list.
        /// </summary>
        public List<int> ProtectedParameterIds { set { this.settings.ProtectedParameterIds = value; } }

        public bool SupportsResetSettingsToDefaultValues { get { return this.settings.SupportsResetSettingsToDefaultValues; } }

        public void ResetSettingsToDefaultValues()
        {
            this.settings.ResetSettingsToDefaultValues();
        }

        /// <summary>
        /// Does nothing when no device is open. Otherwise it writes a fixed 16-byte value to
        /// CHANGE_PASSWORD_NEW and raises a Settings change.
        /// </summary>
        public void ResetDevicePassword()
        {
            if (this.device != null)
            {
                this.device.SetParameter((int)GNPParameters.CHANGE_PASSWORD_NEW, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Write-only pass-through to the settings object.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { set { this.settings.AvailableSoftphones = value; } }

        // IDevice: Set by plugin manager
        public Guid SoftphoneInFocus { get; internal set; }

        // IDiagnosticsDataFeature
        public List<string> DiagnosticsData { get { return GetPanicLogData(); } }

        // IFirmwareUpdateFeature

        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

        public Uri FirmwareUpdateCheckUrl { get { return new Uri("https://www.contoso.example/firmwareinfo_GO6450_6470.xml"); } }

        /// <summary>
        /// Set to true by the firmware-update and HID constructors and left false offline.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; private set; }

        public bool IsInFirmwareUpdateMode { get; private set; }

        #endregion Public properties

        #region Constructors

        // Offline Devices Constructor
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            this.Id = id;
            this.ProductName = GO6470_PRODUCT_NAME;
            Logger.Write("GO 6470: Creating offline device");

            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;
            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;
            this.SoftphoneInFocus = Guid.Empty;
            this.HasAudioName = false;
            this.AudioName = string.Empty;
            this.settings = new SettingsOffline();
        }

        /// <summary>
        /// Firmware-update instance: no device is opened, serial number and firmware version are
        /// left unset, and only the update flags are raised.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            this.Id = id;
            Logger.Write("GO 6470: Creating device instance in DFU mode");

            this.ProductName = GO6470_PRODUCT_NAME;
            this.IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;

            this.AudioName = string.Empty;
            this.SoftphoneInFocus = Guid.Empty;
            this.settings = new SettingsOffline();
        }

        // Online Devices Constructor
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            this.Id = id;
            this.SoftphoneInFocus = Guid.Empty;
            this.CanStartFirmwareUpdate = true;

            this.ProductName = GO6470_PRODUCT_NAME;

            // Loaded from an embedded resource. It throws FileNotFoundException if the resource is
            // missing, which aborts construction.
            var deviceParameterDoc = DeviceParametersDoc();
            // Per-user settings file under the roaming application-data folder, handed to the
            // factory together with the parameter document.
            var deviceSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Contoso\Direct\GO6470_DeviceSettings.xml");

            Logger.Write("GO 6470: Creating HID device factory");
            this.obdeRexFactory = new ObdeRexFactory();
            this.obdeRexFactory.Initialize(deviceParameterDoc, deviceSettingsFile, false);

            Logger.Write(string.Format("GO 6470: Creating device instance for {0}", id.DevicePath));
            this.device = this.obdeRexFactory.CreateInstance(id.DevicePath);

            // A null instance ends construction with a generic exception before any state is read.
            if (this.device == null)
            {
                throw new Exception("CreateInstance could not create an instance");
            }

            this.SupportsFirmwareVersion = true;
            this.FirmwareVersion = this.device.FirmwareVersion;
            this.BatteryStatus = new BatteryStatus();

            // For example, a reported serial of fourteen mixed characters keeps its first twelve.
            // Twelve identical characters give an empty result, so SupportsSerialNumber stays
            // false.
            string realSerialNumber = GetRealSerialNumber(this.device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                this.SupportsSerialNumber = true;
                this.SerialNumber = realSerialNumber;
            }

            this.AudioName = this.device.GetStringParameter((int)GNPParameters.AUDIO_NAME);
            this.HasAudioName = true;

            // Version compares component by component: 4.5.17 and 4.6 select SettingsVP3, while
            // 4.5.9 falls to the unsupported class because build 9 is less than 17.
            if (this.device.FirmwareVersion >= new Version("4.5.17"))
            {
                // This plugin requires that device firmware version is 4.5.17 or later for the settings
                // VP3 settings class has been added to support user settings
                this.settings = new SettingsVP3(this.device, this);
            }
            else
            {
                this.settings = new SettingsUnsupportedFirmwareVersion(this.device, this);                
            }

            // At this point the busy and out-of-range flags are still false, so the first result
            // is always true.
            UpdateCanSetCommunicationLink();
            // The control is shown only when both flags are true. Because && short-circuits, the
            // second parameter is not read when the feature flag is false.
            ShowCommunicationLinkControl = device.GetBooleanParameter((int)GNPParameters.FEATURE_LED_PSEUDO_OFF_HOOK)
                && device.GetBooleanParameter((int)GNPParameters.PSEUDO_OFF_HOOK_ENABLED);

            // A failed cradle read leaves IsHeadsetDocked false and lets construction continue.
            try
            {
                IsHeadsetDocked = this.device.GetBooleanParameter((int)GNPParameters.CRADLE_STATUS);
            }
            catch (Exception e)
            {
                Logger.Write("GO 6470: IsHeadsetDocked exception: " + e.Message);
            }

            UpdateBatteryStatus();
            this.device.ParameterValueChanged += this.OnParameterValueChanged;
        }

        #endregion Constructors

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing when there are no subscribers. When called from the change handler's task
        /// it runs on a worker thread.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged

        #region IDisposable

        /// <summary>
        /// A second call finds both fields null and only logs. The device is released under
        /// deviceAccessLock so UpdateBatteryStatus sees null afterwards. The factory is released
        /// outside the lock, and all errors are swallowed.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("GO 6470: device dispose");

            lock (this.deviceAccessLock)
            {
                try
                {
                    if (this.device != null)
                    {
                        // Detaching before disposal stops new change notifications from queuing
                        // tasks against a released device.
                        this.device.ParameterValueChanged -= this.OnParameterValueChanged;
                        ((IDisposable)this.device).Dispose();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Runs even when Dispose throws, so later calls see no device.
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
        }

        #endregion IDisposable

        #region Private methods

        /// <summary>
        /// Returns an empty string when the input is null, empty, shorter than
        /// realSerialNumberLength, or when its leading characters are all the same; otherwise it
        /// returns that prefix. Example: "111111111111AB" gives a prefix with one distinct
        /// character, so the result is empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                string realSerialNumberCandidate = serialNumber.Substring(0, realSerialNumberLength);
                if (realSerialNumberCandidate.Distinct().Count() != 1) 
                {
                    realSerialNumber = realSerialNumberCandidate;
                }
            }

            return realSerialNumber;
        }

        /// <summary>
        /// Always returns true, whether or not anyone is subscribed.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(System.Exception exception, bool critical)
        {
            if (this.ExceptionFromWorkerThread != null)
            {
                this.ExceptionFromWorkerThread(this, exception, critical);
            }

            return true;
        }

        /// <summary>
        /// The stream and reader are disposed once the document is fully loaded into memory.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            string resource = @"GO6470.Resources.DeviceParameters.xml";
            XDocument doc;
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (manifestResourceStream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                using (XmlReader xmlReader = XmlReader.Create(manifestResourceStream))
                {
                    doc = XDocument.Load(xmlReader);
                }
            }

            return doc;
        }

        /// <summary>
        /// Returns at once. The work runs on an unawaited task, so changes may be handled out of
        /// order and concurrently. A value that is not a boxed bool makes the casts below throw;
        /// that is caught, logged and reported as non-critical.
        /// </summary>
        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            var t = Task.Factory.StartNew(() =>
            {
                try
                {
                    Logger.Write(string.Format("GO 6470: OnParameterValueChanged - {0} = {1}", parameterName, value != null ? value.ToString() : "<null>"));

                    switch (parameterId)
                    {
                        case (int)GNPParameters.TONE_GEN:
                           // TONE_GEN carries no stored value here; it only triggers a
                           // re-evaluation.
                           UpdateCanSetCommunicationLink();
                            break;

                        case (int)GNPParameters.EXTERNAL_BUSY:
                            isLineBusy = (bool)value;
                            UpdateCanSetCommunicationLink();
                            break;

                        case (int)GNPParameters.OUT_OF_RANGE:
                            this.isOutOfRange = (bool)value;
                            // Raises a Settings change so bound settings views refresh when range
                            // changes.
                            this.NotifyPropertyChanged("Settings"); 
                            UpdateCanSetCommunicationLink();
                            break;

                        case (int)GNPParameters.PSEUDO_OFF_HOOK:
                            bool communicationLink = (bool)value;
                            // Compares against the cached value through the getter. The field is
                            // updated and the rule re-evaluated only on a change, but
                            // CommunicationLink is notified either way.
                            if (this.CommunicationLink != communicationLink)
                            {
                                this.communicationLink = communicationLink;
                                UpdateCanSetCommunicationLink();
                            }

                            this.NotifyPropertyChanged("CommunicationLink");
                            break;

                        // A detect indication is treated as undocked and a docked indication as
                        // docked, with no device read.
                        case (int)GNPParameters.CRADLE_DETECT_INDICATION:
                            this.IsHeadsetDocked = false;
                            break;

                        case (int)GNPParameters.CRADLE_DOCKED_INDICATION:
                            this.IsHeadsetDocked = true;
                            break;

                        // ACCUMULATED_RX_SNR changes trigger a full battery re-read from the
                        // device.
                        case (int)GNPParameters.ACCUMULATED_RX_SNR:
                            UpdateBatteryStatus();
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Write("GO 6470: OnParameterValueChanged exception: " + e.Message);
                    ReportExceptionFromWorkerThread(e, false);
                }
            });
        }

        /// <summary>
        /// The link cannot be set while out of range, or while the line is busy and the link is
        /// off. Example: busy and link on gives true; busy and link off gives false; out of range
        /// always gives false.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            if ((this.isLineBusy && !this.CommunicationLink) || this.isOutOfRange)
            {
                this.CanSetCommunicationLink = false;
            }
            else
            {
                this.CanSetCommunicationLink = true;
            }

            Logger.Write(string.Format("GO 6470: CanSetCommunicationLink {0}", this.CanSetCommunicationLink));
        }

        /// <summary>
        /// If the device has already been disposed, this logs and returns. If a later read fails,
        /// fields read earlier keep their new values and no notification is raised.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            try
            {
                lock (this.deviceAccessLock)
                {
                    if (this.device == null)
                    {
                        Logger.Write("GO 6470: UpdateBatteryStatus - Device disposed");
                        return;
                    }

                    // Each of these reads goes to the device, so holding the lock covers all
                    // three.
                    this.BatteryStatus.PercentageLevel = this.device.GetIntegerParameter((int)GNPParameters.BATTERY_CAPACITY);
                    this.BatteryStatus.Charging = this.device.GetBooleanParameter((int)GNPParameters.BATTERY_CHARGING);
                    this.BatteryStatus.BatteryLow = this.device.GetBooleanParameter((int)GNPParameters.BATTERY_LOW);

                    Logger.Write(string.Format("GO 6470: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}", this.BatteryStatus.PercentageLevel, this.BatteryStatus.Charging, this.BatteryStatus.BatteryLow));

                    this.NotifyPropertyChanged("BatteryStatus");
                }
            }
            catch (System.Exception e)
            {
                Logger.Write("GO 6470: UpdateBatteryStatus exception: " + e.Message);
            }
        }

        /// <summary>
        /// Each section has its own try, so one failing read does not stop later sections. Without
        /// a device each section throws and is caught, and the STM section is skipped by its null
        /// check.
        /// </summary>
        private List<string> GetPanicLogData()
        {
            List<string> panicLogData = new List<string>();

            try
            {
                // Only this section adds a placeholder line on failure; the other sections just
                // log or stay silent.
                panicLogData.Add(string.Format("Headset (GNP address 4) FW version: {0}", this.device.GetStringParameter((int)GNPParameters.GNP4_FW_VERSION)));
            }
            catch (Exception e)
            {
                Logger.Write("GO 6470: GetPanicLogData exception: " + e);
                panicLogData.Add("Headset (GNP address 4) FW version not available");
            }

            try
            {
                panicLogData.Add(string.Format("Display (STM) processor (GNP address 2) FW version: {0}", this.device.GetStringParameter((int)GNPParameters.GNP2_FW_VERSION)));
                panicLogData.Add(string.Format("Language pack version: {0}", this.device.GetStringParameter((int)GNPParameters.LANGUAGE_PACK_VERSION)));
                panicLogData.Add(string.Format("Graphics version: {0}", this.device.GetStringParameter((int)GNPParameters.GRAPHICS_VERSION)));
            }
            catch (Exception e)
            {
                Logger.Write("GO 6470: GetPanicLogData exception: " + e);
            }

            // A failed headset serial read adds nothing and is not logged.
            try
            {
                panicLogData.Add(string.Format("Headset serial number: {0}", this.device.GetStringParameter((int)GNPParameters.HEADSET_SERIAL_NUMBER)));
            }
            catch (Exception)
            {
            }

            try
            {
                panicLogData.Add("");

                // Expected layout: an Int32 count at offset 0, then five Int32 codes at offsets 4
                // to 20, read in machine byte order. An array shorter than 24 bytes throws and is
                // caught, leaving only the blank line for that section.
                var baseErrorArray = this.device.GetByteArrayParameter((int)GNPParameters.BASE_BLUECORE_ERROR_LOG);
                var baseErrorLoggingCount = BitConverter.ToInt32(baseErrorArray, 0);
                if (baseErrorLoggingCount == 0)
                {
                    panicLogData.Add("No base Bluecore error codes");
                }
                else
                {
                    panicLogData.Add("Base Bluecore error codes:");
                    panicLogData.Add("--------------------------");

                    // Always prints five slots, whatever the count. For example, a count of 2
                    // still lists five codes and then "Total ... 2". X08 prints -1 as 0xFFFFFFFF.
                    for (int i = 1; i <= 5; i++)
                    {
                        int errorCode = BitConverter.ToInt32(baseErrorArray, i * 4);
                        panicLogData.Add(string.Format("{0}: 0x{1:X08}", i, errorCode));
                    }

                    panicLogData.Add("Total base Bluecore error codes: " + baseErrorLoggingCount);
                }
            }
            catch (Exception e)
            {
                Logger.Write("GO6470: GetPanicLogData exception: " + e);
            }

            try
            {
                panicLogData.Add("");

                // Same layout and handling as the base log above.
                var headsetErrorArray = this.device.GetByteArrayParameter((int)GNPParameters.HEADSET_BLUECORE_ERROR_LOG);
                var headsetErrorLoggingCount = BitConverter.ToInt32(headsetErrorArray, 0);
                if (headsetErrorLoggingCount == 0)
                {
                    panicLogData.Add("No headset error codes");
                }
                else
                {
                    panicLogData.Add("Headset error codes:");
                    panicLogData.Add("--------------------");

                    // Always prints five slots, as in the base section.
                    for (int i = 1; i <= 5; i++)
                    {
                        int errorCode = BitConverter.ToInt32(headsetErrorArray, i * 4);
                        panicLogData.Add(string.Format("{0}: 0x{1:X08}", i, errorCode));
                    }

                    panicLogData.Add("Total headset error codes: " + headsetErrorLoggingCount);
                }
            }
            catch (Exception e)
            {
                Logger.Write("GO6470: GetPanicLogData exception: " + e);
            }

            // STM is read only when the device reports that parameter as supported, so older
            // firmware omits this section entirely.
            if (this.device != null && this.device.IsParameterSupported((int)GNPParameters.STM_ERROR_LOG))
            {
                try
                {
                    panicLogData.Add("");

                    // Same layout and handling as the two logs above.
                    var stmErrorArray = this.device.GetByteArrayParameter((int)GNPParameters.STM_ERROR_LOG);
                    var stmErrorLoggingCount = BitConverter.ToInt32(stmErrorArray, 0);
                    if (stmErrorLoggingCount == 0)
                    {
                        panicLogData.Add("No display processor (STM) error codes");
                    }
                    else
                    {
                        panicLogData.Add("Display processor (STM) error codes:");
                        panicLogData.Add("------------------------------------");

                        for (int i = 1; i <= 5; i++)
                        {
                            int errorCode = BitConverter.ToInt32(stmErrorArray, i * 4);
                            panicLogData.Add(string.Format("{0}: 0x{1:X08}", i, errorCode));
                        }

                        panicLogData.Add("Total display processor (STM) error codes: " + stmErrorLoggingCount);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("GO6470: GetPanicLogData exception: " + e);
                }
            }

            // Adds a trailing blank line after all sections, even if every section failed.
            panicLogData.Add("");

            return panicLogData;
        }

        #endregion Private methods
    }
}
