/*
 * Wraps one headset of the PRO 920/930 family as a device plugin, in one of three modes chosen by
 * the constructor: offline from stored identity data, firmware-update mode with no live device, or
 * live over USB HID through a device instance created from a parameter factory. In live mode the
 * constructor reads identity, battery, docking and link state from the device, builds
 * device-backed settings and subscribes to parameter-change events last. Each change event is
 * handled on a background task that updates cached state and raises PropertyChanged.
 * deviceAccessLock guards the device reference between Dispose and battery reads. Diagnostics are
 * read on demand as formatted text lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using BatteryStatusFeatureInterface;
using CommunicationLinkFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceFamilyFactoryPartInterface;
using Device = DeviceApi;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DiagnosticsDataFeatureInterface;

namespace PRO920_930
{
    /// <summary>
    /// Plugin object exposed to the host; most feature members forward to the settings object or to
    /// cached state that the parameter-change handler keeps current.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IBatteryStatusFeature, ICommunicationLinkFeature, IFirmwareUpdateFeature,
                                  IDockableHeadsetFeature, IDiagnosticsDataFeature
    {
        private const string PRO920_930_THUMBNAIL = "pack://application:,,,/PRO920_930_Part;component/Resources/PRO920_930_80x80.png";
        private const string PRO920_930_IMAGE = "pack://application:,,,/PRO920_930_Part;component/Resources/PRO920_930_380x380.png";
        /// <summary>
        /// Manifest resource name of the default parameter XML; DeviceParametersDoc throws
        /// FileNotFoundException if the assembly lacks it.
        /// </summary>
        private const string XML_CONFIG_FILE = "PRO920_930.Resources.DeviceParameters.xml";

        /// <summary>
        /// Created only in live HID mode and owned by this object; Dispose releases it after the
        /// device and then sets it to null.
        /// </summary>
        private ObdeRex.ObdeRexFactory obdeRexFactory;
        /// <summary>
        /// Assigned exactly once by whichever constructor runs: offline settings in offline and
        /// update mode, device-backed settings in live mode.
        /// </summary>
        private readonly SettingsBase settings;
        /// <summary>
        /// Set only by the busy-state event; read by UpdateCanSetCommunicationLink.
        /// </summary>
        private bool isLineBusy;

        private const string PRO920_PRODUCT_NAME = "Contoso PRO 920";
        private const string PRO930_PRODUCT_NAME = "Contoso PRO 930";
        /// <summary>
        /// Number of leading characters GetRealSerialNumber keeps from a reported serial number.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 10;

        /// <summary>
        /// True only when the live device's chip id bytes match the two values checked in the HID
        /// constructor; stays false if that read throws or in other modes.
        /// </summary>
        private bool isPRO920;

        private bool showCommunicationLinkControl;
        private bool canSetCommunicationLink;
        /// <summary>
        /// Updated from off-hook events, not from the CommunicationLink setter, so the property
        /// mirrors what the device reports.
        /// </summary>
        private bool communicationLink;
        private bool isHeadsetDocked;

        /// <summary>
        /// Null in offline and update mode, and after Dispose; members that touch it directly
        /// assume live mode.
        /// </summary>
        internal Device.IDevice device;

        /// <summary>
        /// Held by Dispose and UpdateBatteryStatus so a battery read never runs on a device being
        /// torn down.
        /// </summary>
        internal object deviceAccessLock = new object();

        /// <summary>
        /// Offline mode: takes name, serial and firmware from the stored identifier, creates no
        /// device and uses offline settings.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;

            var usb = id.ProductId;

            ProductName = usb == (int) UsbProductId.PRO920 ? PRO920_PRODUCT_NAME : PRO930_PRODUCT_NAME;

            Logger.Write("PRO920_930: Creating offline device factory");

            SupportsSerialNumber = true;
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            SoftphoneInFocus = Guid.Empty;
            settings = new SettingsOffline();
        }

        /// <summary>
        /// Live or update mode, chosen by the USB product id; only a non-update-mode id creates a
        /// device and subscribes to its events.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;
            SoftphoneInFocus = Guid.Empty;

            // Both update-mode and live devices report that a firmware update can be started.
            CanStartFirmwareUpdate = true;

            if (id.ProductId == (int) UsbProductId.PRO920DFU)
            {
                Logger.Write("PRO920_930: Creating device instance in update mode");

                IsInFirmwareUpdateMode = true;
                // Update mode has no device to query, so the serial comes from the identifier; it
                // is only marked supported when GetRealSerialNumber returns a non-empty value.
                var sn = GetRealSerialNumber(id.SerialNumber);
                if (!string.IsNullOrEmpty(sn))
                {
                    SerialNumber = sn;
                    SupportsSerialNumber = true;
                }

                ProductName = id.ProductId == (int) UsbProductId.PRO920 ? PRO920_PRODUCT_NAME : PRO930_PRODUCT_NAME;

                // No device exists here, so offline settings are used and the device field stays
                // null.
                settings = new SettingsOffline();
            }
            else
            {
                // Initialize the factory

                var defaultSettings = DeviceParametersDoc();
                // Per-user settings file under the roaming application-data folder, passed to the
                // factory beside the embedded defaults.
                var userSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Fenlario\Direct\PRO920_930_DeviceSettings.xml");

                Logger.Write("PRO920_930: Creating HID device factory");

                obdeRexFactory = new ObdeRex.ObdeRexFactory();

                // The factory must be initialized with the defaults and user settings before
                // CreateInstance is called.
                obdeRexFactory.Initialize(defaultSettings, userSettings, false);

                Logger.Write(string.Format("PRO920_930: Creating device instance for {0}", id.DevicePath));

                device = obdeRexFactory.CreateInstance(id.DevicePath);

                // There should be a device but this happens and must be handled.
                if (device == null)
                {
                    // Thrown from the constructor, so no plugin object is produced; the factory
                    // created above is not disposed on this path.
                    throw new Exception("CreateInstance could not create an instance");
                }

                //
                // PRO 920 vs. 930
                //
                try
                {
                    // A failed or unsupported chip id read is swallowed below and leaves the
                    // device treated as a PRO 930.
                    var gndBChipId = device.GetByteArrayParameter((int) DeviceParameterId.Get_USB_GNDbChipID, -1);
                    // Length and both bytes must match; any other array, for example of length 1
                    // or 3, leaves isPRO920 false.
                    if ((gndBChipId.Length == 2) && (gndBChipId[0] == 0x00) && (gndBChipId[1] == 0x0D))
                    {
                        isPRO920 = true;
                    }
                }
                catch (Exception)
                {
                }
                
                ProductName = isPRO920 ? PRO920_PRODUCT_NAME : PRO930_PRODUCT_NAME;

                SupportsFirmwareVersion = true;
                FirmwareVersion = device.FirmwareVersion;

                BatteryStatus = new BatteryStatus();

                // The device's serial is trimmed to its first ten characters, or dropped if too
                // short or if those characters are all alike.
                var s = GetRealSerialNumber(device.SerialNumber);
                if (!string.IsNullOrEmpty(s))
                {
                    SerialNumber = s;
                    SupportsSerialNumber = true;
                }

                try
                {
                    // The audio name is optional; HasAudioName stays false when the parameter is
                    // unsupported or its read throws UnsupportedParameterException.
                    if (device.IsParameterSupported((int)DeviceParameterId.GetSet_USB_GNPProductName))
                    {
                        AudioName = device.GetStringParameter((int) DeviceParameterId.GetSet_USB_GNPProductName, -1);
                        HasAudioName = true;
                    }
                }
                catch (Device.UnsupportedParameterException)
                {
                }

                // Device-backed settings receive this object as well, after the identity
                // properties above have been filled.
                settings = new SettingsVP1(device, this);

                // isLineBusy and communicationLink are still false here, so this first call sets
                // CanSetCommunicationLink to true.
                UpdateCanSetCommunicationLink();

                // The link control is shown only when the device reports pseudo off-hook support;
                // otherwise it stays hidden.
                if (device.IsParameterSupported((int) DeviceParameterId.IsPseudoOffHookSupported))
                {
                    ShowCommunicationLinkControl = device.GetBooleanParameter((int) DeviceParameterId.IsPseudoOffHookSupported, -1);
                }

                try
                {
                    // A failed docking read is logged and treated as undocked rather than aborting
                    // construction.
                    IsHeadsetDocked = device.GetBooleanParameter((int)DeviceParameterId.IsHeadsetDocked, -1);
                }
                catch (Exception e)
                {
                    Logger.Write("PRO920_930: IsHeadsetDocked exception: " + e.Message);
                    IsHeadsetDocked = false;
                }

                // BatteryStatus was created earlier in this constructor, so this fills its level,
                // charging and low flags from the device.
                UpdateBatteryStatus();

                // Register for plugin notification events
                device.ParameterValueChanged += OnParameterValueChanged;
            }
        }

        #region IDevicePlugin Members

        #region IBatteryStatusFeature Members

        /// <summary>
        /// Null in offline and update mode; only the live constructor creates it.
        /// </summary>
        public BatteryStatus BatteryStatus { get; private set; }

        #endregion

        #region IBusyChanged Members

        public bool IsBusy { get; private set; }

        #endregion

        #region ICommunicationLinkFeature Members

        /// <summary>
        /// Each set raises PropertyChanged even when the value is unchanged.
        /// </summary>
        public bool ShowCommunicationLinkControl
        {
            get { return showCommunicationLinkControl; }

            internal set
            {
                showCommunicationLinkControl = value;
                NotifyPropertyChanged("ShowCommunicationLinkControl");
            }
        }

        public bool CanSetCommunicationLink
        {
            get { return canSetCommunicationLink; }

            private set
            {
                canSetCommunicationLink = value;
                NotifyPropertyChanged("CanSetCommunicationLink");
            }
        }

        /// <summary>
        /// The getter returns the state last reported by off-hook events; the setter only writes
        /// the LED pseudo off-hook parameter and logs failures, leaving the cached value for a
        /// later event to change.
        /// </summary>
        public bool CommunicationLink
        {
            get { return communicationLink; }

            set
            {
                try
                {
                    device.SetParameter((int) DeviceParameterId.Set_LED_PseudoOffHook, value, -1);
                }
                catch (Exception e)
                {
                    Logger.Write("PRO920_930: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
                }
            }
        }

        #endregion

        #region IConnectionFeature Members

        public bool SupportsBluetoothConnection
        {
            get { return false; }
        }

        public bool IsBluetoothConnected
        {
            get { return false; }
        }

        public bool SupportsUsbConnection
        {
            get { return true; }
        }

        public bool IsUsbConnected
        {
            get { return true; }
        }

        #endregion

        #region IDeviceFeature Members

        /// <summary>
        /// Settings-related members forward to the settings object chosen by the constructor; those
        /// that change settings then raise PropertyChanged for Settings.
        /// </summary>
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
        /// Write-only; handed straight to the settings object.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set { settings.ProtectedParameterIds = value; }
        }

        /// <summary>
        /// Writes a new array sized for the 16-byte password parameter; does nothing without a
        /// device, as in offline or update mode.
        /// </summary>
        public void ResetDevicePassword()
        {
            if (device != null)
            {
                var empty = new byte[Device.ParameterSize.Size_16_Byte_Array];
                device.SetParameter((int) DeviceParameterId.GetSet_PresenterPassword, empty, -1);
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return settings.SupportsResetSettingsToDefaultValues; }
        }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        public IDevicePluginSettings Settings
        {
            get { return settings; }
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);

            NotifyPropertyChanged("Settings");
        }

        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();

            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            settings.ApplySettings();
        }

        #endregion

        #region IDevice Members

        /// <summary>
        /// Set by either constructor to the identifier it received, offline or HID.
        /// </summary>
        public DeviceIdentifier Id { get; private set; }

        /// <summary>
        /// Product name of the device
        /// </summary>
        public string ProductName { get; private set; }

        public bool HasAudioName { get; private set; }

        public string AudioName { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get { return true; }
        }

        public Uri FirmwareUpdateCheckUrl
        {
            get { return new Uri("https://firmware.example/firmwareinfo_PRO9x0_PID1015.xml"); }
        }

        /// <summary>
        /// Can be null if it is not supported
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get { return new Uri(PRO920_930_THUMBNAIL); }

        }

        /// <summary>
        /// Can be null if it is not supported
        /// </summary>
        public Uri FullSizeImageUri
        {
            get { return new Uri(PRO920_930_IMAGE); }
        }

        #endregion

        #region SoftphoneIntegrationFeatureInterface.ISoftphoneIntegrationFeature Members

        public bool SupportsSoftphoneIntegration
        {
            // Requires a live device and is false for a PRO 920, so offline, update-mode and PRO
            // 920 instances never offer it.
            get { return device != null && !isPRO920; }
        }

        /// <summary>
        /// GUID of softphone currently in focus, Guid.Empty if no softphone is in focus.
        /// UI use this to display any status related to the feature.
        /// </summary>
        public Guid SoftphoneInFocus { get; internal set; }

        /// <summary>
        /// Write-only; the list is passed to the settings object.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { settings.AvailableSoftphones = value; }
        }

        #endregion

        #region ICanStartFirmwareUpdate Members

        public bool CanStartFirmwareUpdate { get; private set; }

        #endregion

        #region IIsInFirmwareUpdateMode Members

        /// <summary>
        /// True only for instances built from the update-mode USB product id.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; private set; }

        #endregion

        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread, which the parameter-change handler uses
        /// because its exceptions occur on a background task.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        #region IDockableHeadsetFeature Members

        /// <summary>
        /// Set from the constructor's initial read and from hookswitch and not-ready events, each
        /// raising PropertyChanged.
        /// </summary>
        public bool IsHeadsetDocked
        {
            get { return isHeadsetDocked; }

            private set
            {
                isHeadsetDocked = value;
                NotifyPropertyChanged("IsHeadsetDocked");
            }
        }
        
        #endregion

        #region IDiagnosticsDataFeature Members

        /// <summary>
        /// Reads the device on every access; see GetPanicLogData.
        /// </summary>
        public List<string> DiagnosticsData
        {
            get { return GetPanicLogData(); }
        }

        #endregion

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases the device under the lock, then the factory; each step swallows its exceptions
        /// and nulls its field in finally, so later calls see null even if disposal threw.
        /// </summary>
        public void Dispose()
        {
            Logger.Write("PRO920_930: device dispose");

            lock (deviceAccessLock)
            {
                try
                {
                    if (device != null)
                    {
                        // Unsubscribing before disposing stops new change events from reaching
                        // this object during teardown.
                        device.ParameterValueChanged -= OnParameterValueChanged;

                        device.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // UpdateBatteryStatus checks for null under the same lock and returns early
                    // once this runs.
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

        #endregion

        /// <summary>
        /// Raises PropertyChanged on the calling thread, which for event-driven updates is a
        /// background task thread.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            // Raise the PropertyChanged event, passing the name of the property whose value has changed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Device event callback; the work is moved to a task so the device's callback returns
        /// without waiting for logging or property notification.
        /// </summary>
        private void OnParameterValueChanged(Device.IParameter sender, int parameterId, string parameterName, object value)
        {
            Task.Factory.StartNew(
                () =>
                    {
                        try
                        {
                            Logger.Write(String.Format("PRO920_930: OnParameterValueChanged - {0} = {1}", parameterName, value != null ? value.ToString() : "<null>"));

                            switch (parameterId)
                            {
                                case (int) DeviceParameterId.GetSet_Is_PseudoOffHook:                      
                                    UpdateCanSetCommunicationLink();
                                    break;
                                case (int)DeviceParameterId.GetSet_Is_Busy:
                                    // The value is cast directly to bool; a value of another type
                                    // throws InvalidCastException, which the catch below logs and
                                    // reports.
                                    isLineBusy = (bool)value;
                                    UpdateCanSetCommunicationLink();
                                    break;
                                case (int)DeviceParameterId.GetSet_Is_OffHook :
                                    bool newValue = (bool)value;
                                    // Only a change updates the cache and link permission, but
                                    // PropertyChanged for CommunicationLink is raised on every
                                    // off-hook event.
                                    if (CommunicationLink != newValue)
                                    {
                                        communicationLink = newValue;
                                        UpdateCanSetCommunicationLink();
                                    }
                                    NotifyPropertyChanged("CommunicationLink");
                                    break;
                                // A filtered voltage change triggers a full re-read of level,
                                // charging and low flags rather than using the event value.
                                case (int)DeviceParameterId.VoltageFilteredBatteryLevel:
                                    UpdateBatteryStatus();
                                    break;
                                // Docked state is driven by two separate events: hookswitch on
                                // sets it true, headset not ready sets it false.
                                case (int)DeviceParameterId.IsHookswitchOn:
                                    IsHeadsetDocked = true;
                                    break;
                                case (int)DeviceParameterId.IsHeadsetNotReady:
                                    IsHeadsetDocked = false;                                    
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Write("PRO920_930: OnParameterValueChanged exception: " + e.Message);
                            // Reported as non-critical, so listeners learn of the failure without
                            // it ending the task with an unobserved exception.
                            ReportExceptionFromWorkerThread(e, false /* not critical */);
                        }
                    });
        }

        /// <summary>
        /// Blocks changing the link only while the line is busy and this device is not holding it:
        /// busy and not off-hook gives false; busy and off-hook, or not busy, gives true.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            if (isLineBusy && !CommunicationLink)
            {
                CanSetCommunicationLink = false;
            }
            else
            {
                CanSetCommunicationLink = true;
            }
            Logger.Write(String.Format("PRO920_930: CanSetCommunicationLink {0}", CanSetCommunicationLink));
        }

        /// <summary>
        /// Updates the existing BatteryStatus object in place and then raises PropertyChanged once;
        /// a failed read is logged and leaves the earlier values.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            lock (deviceAccessLock)
            {
                if (device == null)
                {
                    Logger.Write("PRO920_930: UpdateBatteryStatus - Device disposed");
                    return;
                }

                try
                {
                    // The three reads are not atomic; if a later read throws, the fields read
                    // before it keep their new values and no notification is raised.
                    BatteryStatus.PercentageLevel = device.GetIntegerParameter((int) DeviceParameterId.GetSet_BatteryLevelPercentage, -1);
                    BatteryStatus.Charging = device.GetBooleanParameter((int) DeviceParameterId.GetSet_IsBatteryCharging, -1);
                    BatteryStatus.BatteryLow = device.GetBooleanParameter((int)DeviceParameterId.GetSet_IsBatteryLow, -1);

                    Logger.Write(String.Format("PRO920_930: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}", BatteryStatus.PercentageLevel, BatteryStatus.Charging, BatteryStatus.BatteryLow));
                    
                    NotifyPropertyChanged("BatteryStatus");
                }
                catch (Exception e)
                {
                    Logger.Write("PRO920_930: UpdateBatteryStatus exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Loads the embedded default parameter XML as an XDocument for factory initialization; a
        /// missing resource raises FileNotFoundException.
        /// </summary>
        private static XDocument DeviceParametersDoc()
        {
            XDocument xDocument;

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(XML_CONFIG_FILE))
            {
                Logger.Write("PRO920_930 : " + Assembly.GetExecutingAssembly().GetName());

                if (stream == null)
                {
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");
                }

                // The reader and stream are disposed when their using blocks end, after the
                // document has been fully loaded.
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    xDocument = XDocument.Load(reader);
                }
            }

            return xDocument;
        }

        /// <summary>
        /// Raises ExceptionFromWorkerThread if anyone listens and always returns true, telling
        /// callers the exception has been reported.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
            {
                ExceptionFromWorkerThread(this, exception, critical);
            }

            return true; // Caller must not call ReportException
        }

        /// <summary>
        /// Builds human-readable diagnostics lines; each read has its own try block, so one failing
        /// read leaves the others in the list.
        /// </summary>
        private List<string> GetPanicLogData()
        {
            var diag = new List<string>();
          
            //Diagnostics read only
            try
            {
                // If this read throws, a placeholder line is added; the two reads after it add
                // nothing on failure and are only logged.
                diag.Add(string.Format("Headset (GNP address 4) FW version: {0}", device.GetStringParameter((int)DeviceParameterId.GNPAddr_4_FirmwareVersion, -1)));
            }
            catch (Exception e)
            {
                Logger.Write("PRO920_930: GetPanicLogData exception: " + e);

                diag.Add("Headset (GNP address 4) FW version not available");
            }

            try
            {
                diag.Add(string.Format("USB controller (GNP address 2) FW version: {0}", device.GetStringParameter((int) DeviceParameterId.GNPAddr_2_FirmwareVersion, -1)));
            }
            catch (Exception e)
            {
                Logger.Write("PRO920_930: GetPanicLogData exception: " + e);
            }

            try
            {
                diag.Add(string.Format("Headset serial number: {0}", device.GetStringParameter((int)DeviceParameterId.GNPAddr_4_SerialNumber, -1)));
            }
            catch (Exception)
            {
                Logger.Write("PRO920_930: Exception ignored");
            }

            try
            {
                diag.Add("");

                // Each error list has a 32-bit count at offset 0 followed by 32-bit entries.
                var baseErrorCodes = device.GetByteArrayParameter((int) DeviceParameterId.GNPAddr_2_ErrorList, -1);
                int baseCount = BitConverter.ToInt32(baseErrorCodes, 0);

                // A zero count prints one summary line; a non-zero count prints every slot, not
                // only as many as the count says.
                if (baseCount == 0)
                {
                    diag.Add("No base error codes");
                }
                else
                {
                    diag.Add("Base error codes:");
                    diag.Add("-----------------");

                    // Entry i is read at offset i times the element size, so i starting at 1 skips
                    // the count; for example i = 1 reads the element right after the count.
                    for (var i = 1; i <= Device.ArraySize.Size_5_Uint_Array; i++)
                    {
                        var ecode = BitConverter.ToInt32(baseErrorCodes, i*Device.ParameterSize.Size_4_Uint);
                        diag.Add(string.Format("{0}: 0x{1:X08}", i, ecode));
                    }

                    diag.Add("Total base error codes: " + baseCount);
                }
            }
            catch (Exception e)
            {
                Logger.Write("PRO920_930: GetPanicLogData exception: " + e);
            }

            try
            {
                diag.Add("");

                var headsetErrorCodes = device.GetByteArrayParameter((int) DeviceParameterId.GNPAddr_4_ErrorList, -1);
                int headsetCount = BitConverter.ToInt32(headsetErrorCodes, 0);

                if (headsetCount == 0)
                {
                    diag.Add("No headset error codes");
                }
                else
                {
                    diag.Add("Headset error codes:");
                    diag.Add("--------------------");

                    for (var i = 1; i <= Device.ArraySize.Size_5_Uint_Array; i++)
                    {
                        var ecode = BitConverter.ToInt32(headsetErrorCodes, i * Device.ParameterSize.Size_4_Uint);
                        diag.Add(string.Format("{0}: 0x{1:X08}", i, ecode));
                    }

                    diag.Add("Total headset error codes: " + headsetCount);
                }
            }
            catch (Exception e)
            {
                Logger.Write("PRO920_930: GetPanicLogData exception: " + e);
            }

            // The USB controller list is read only when the device supports that parameter, and
            // its section is skipped otherwise.
            if (device != null && device.IsParameterSupported((int)DeviceParameterId.TopLevel_USB_ErrorList))
            {
                try
                {
                    diag.Add("");

                    var usbControllerErrorCodes = device.GetByteArrayParameter((int)DeviceParameterId.TopLevel_USB_ErrorList, -1);
                    int usbControllerCount = BitConverter.ToInt32(usbControllerErrorCodes, 0);

                    if (usbControllerCount == 0)
                    {
                        diag.Add("No USB controller error codes");
                    }
                    else
                    {
                        diag.Add("USB controller error codes:");
                        diag.Add("---------------------------");

                        for (var i = 1; i <= Device.ArraySize.Size_5_Uint_Array; i++)
                        {
                            var ecode = BitConverter.ToInt32(usbControllerErrorCodes, i * Device.ParameterSize.Size_4_Uint);
                            diag.Add(string.Format("{0}: 0x{1:X08}", i, ecode));
                        }

                        diag.Add("Total USB controller error codes: " + usbControllerCount);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("PRO920_930: GetPanicLogData exception: " + e);
                }
            }

            // Ends the list with a blank line, so even with every read failing the result holds at
            // least the placeholder and blank lines.
            diag.Add("");

            return diag;
        }

        /// <summary>
        /// Keeps the first ten characters as the serial; returns empty when the input is null,
        /// empty or shorter than ten, or when those ten characters are all the same.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber)
        {
            var result = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && (serialNumber.Length >= SERIAL_NUMBER_LENGTH))
            {
                var firstPart = serialNumber.Substring(0, SERIAL_NUMBER_LENGTH);
                // All-alike prefixes are rejected: "AAAAAAAAAA99" gives one distinct character and
                // so empty, while "AB12345678XY" gives "AB12345678".
                if (firstPart.Distinct().Count() == 1)
                {
                    result = string.Empty;
                }
                else
                {
                    result = firstPart;
                }
            }

            return result;
        }
    }
}
