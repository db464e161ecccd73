/*
 * Adapts one speakerphone, in either of two product variants, to the device-plugin host, through
 * one of four constructors: offline from stored identity, USB firmware-update mode, direct USB
 * HID, or a child device reached through a parent's USB HID device. The two live constructors open
 * a HID device and wrap it in a GN protocol object aimed at a fixed destination address. They then
 * read the serial number, build the settings object from all of these, poll the battery once and
 * finally subscribe to protocol events. Incoming events are queued onto a work queue and handled
 * under devicePluginLock, the same lock the public operations take. Dispose nulls usbHidDevice,
 * and every guarded member treats a null device as disposed or absent and returns early.
 */
using Autofac;
using BatteryStatusFeatureInterface;
using ChildDeviceIdentifierEx;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using DiagnosticsDataFeatureInterface;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Helpers;
using SPEAK710.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using GnProtocol;
using UsbDeviceInfo;
using UsbHidDeviceIdentifierEx;
using UsbHidDeviceInterface;
using UsbHidDevice;
using GnProtocolOverUsbHid;

namespace SPEAK710
{
    public class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged, IBatteryStatusFeature, ICustomNameFeature, IFirmwareUpdateFeature, IFirmwareUpdateOtaFeature, IDiagnosticsDataFeature
    {
        #region private fields
        /// <summary>
        /// Pack URIs into the part's resources; the image getters below choose between this pair
        /// and the second pair by isElderixVariant.
        /// </summary>
        private const string SPEAK710_IMAGE = "pack://application:,,,/SPEAK710_Part;component/Resources/SPEAK710_380x380.png";
        private const string SPEAK710_THUMBNAIL = "pack://application:,,,/SPEAK710_Part;component/Resources/SPEAK710_80x80.png";
        private const string SPEAK710_PRODUCT_NAME = "Fenlario SPEAK 710";

        private const string ELDERIX_SPEAK710_IMAGE = "pack://application:,,,/SPEAK710_Part;component/Resources/ELDERIX_SPEAK710_380x380.png";
        private const string ELDERIX_SPEAK710_THUMBNAIL = "pack://application:,,,/SPEAK710_Part;component/Resources/ELDERIX_SPEAK710_80x80.png";
        private const string ELDERIX_SPEAK710_PRODUCT_NAME = "Elderix S720";

        /// <summary>
        /// Number of leading identity characters kept as the serial number; see
        /// GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Exact length a polled battery reply must have before its bytes 1 and 2 are read.
        /// </summary>
        private const int BATTERY_STATUS_LENGTH = 5;
        private readonly ISettingsBase settings;
        private IUsbHidDevice usbHidDevice;
        private IGnProtocol gnProtocol;
        /// <summary>
        /// Set by the first battery event; from then on UpdateBatteryStatus uses the cached fields
        /// below instead of polling the device.
        /// </summary>
        private bool batteryStatusEventReceived;
        /// <summary>
        /// Guards device, protocol and settings access. Queued event work takes it and then calls
        /// UpdateBatteryStatus, which takes it again; Monitor locks are re-entrant, so this does
        /// not deadlock.
        /// </summary>
        private readonly object devicePluginLock = new object();
        /// <summary>
        /// Null for the offline and update-mode constructors; Dispose checks for that.
        /// </summary>
        private readonly IWorkQueue workQueue;
        private readonly ILogger logger;
        private int batteryPct;
        /// <summary>
        /// GN destination for every packet this instance sends; set only by the two live
        /// constructors, otherwise left at zero.
        /// </summary>
        private byte gnpDestinationAddress;
        private bool batteryCharging;
        private bool batteryLow;
        /// <summary>
        /// Fixed in the constructor; drives product name, images and firmware check addresses.
        /// </summary>
        private bool isElderixVariant;
        private string customName;
        private Guid softphoneInFocus;
        #endregion private fields

        #region public properties
        public string AudioName
        {
            get;
        }

        /// <summary>
        /// Write-only; forwarded to settings only while a HID device is open, so offline and
        /// update-mode instances silently drop the value.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (devicePluginLock)
                {
                    if (usbHidDevice == null)
                    {
                        logger.Write("SPEAK 710: AvailableSoftphones - Device disposed");
                        return;
                    }

                    settings.AvailableSoftphones = value;
                }
            }
        }

        /// <summary>
        /// The live constructors create this instance once, and UpdateBatteryStatus copies new
        /// values into it rather than replacing it. It stays null in offline and update-mode
        /// instances.
        /// </summary>
        public BatteryStatusFeatureInterface.BatteryStatus BatteryStatus
        {
            get;
        }

        public bool CanStartFirmwareUpdate
        {
            get;
        }

        public string CustomName
        {
            get
            {
                return customName;
            }

            // Raises the change event only when the value actually differs.
            internal set
            {
                if (customName != value)
                {
                    customName = value;
                    NotifyPropertyChanged("CustomName");
                }
            }
        }

        /// <summary>
        /// Picks one of two fixed addresses by variant; FirmwareUpdateOtaCheckUrl below returns the
        /// same pair.
        /// </summary>
        public Uri FirmwareUpdateCheckUrl
        {
            get
            {
                if (isElderixVariant == false)
                {
                    return new Uri("https://www.vendor.example/firmwareinfo_0982.xml");
                }

                return new Uri("https://www.vendor.example/firmwareinfo_0983.xml");
            }
        }

        public Uri FirmwareUpdateOtaCheckUrl
        {
            get
            {
                if (isElderixVariant == false)
                {
                    return new Uri("https://www.vendor.example/firmwareinfo_0982.xml");
                }

                return new Uri("https://www.vendor.example/firmwareinfo_0983.xml");
            }
        }
        /// <summary>
        /// Comes from the identifier when offline and from settings for live devices. It is never
        /// assigned in update mode, so it stays null there.
        /// </summary>
        public Version FirmwareVersion
        {
            get;
        }

        public Uri FullSizeImageUri
        {
            get
            {
                if (isElderixVariant == false)
                {
                    return new Uri(SPEAK710_IMAGE);
                }

                return new Uri(ELDERIX_SPEAK710_IMAGE);
            }
        }

        public Uri ThumbnailImageUri
        {
            get
            {
                if (isElderixVariant == false)
                {
                    return new Uri(SPEAK710_THUMBNAIL);
                }

                return new Uri(ELDERIX_SPEAK710_THUMBNAIL);
            }
        }
        public string ProductName
        {
            get
            {
                if (isElderixVariant == false)
                {
                    return SPEAK710_PRODUCT_NAME;
                }

                return ELDERIX_SPEAK710_PRODUCT_NAME;
            }
        }

        /// <summary>
        /// Assigned only by the direct USB constructor; false everywhere else.
        /// </summary>
        public bool HasAudioName { get; }

        public DeviceIdentifier Id { get; }

        public bool IsBluetoothConnected { get; }

        public bool IsBusy { get; }

        public bool IsInFirmwareUpdateMode { get; }

        public bool IsUsbConnected { get; }

        /// <summary>
        /// Same rule as AvailableSoftphones: ignored unless a HID device is open.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set
            {
                lock (devicePluginLock)
                {
                    if (usbHidDevice == null)
                    {
                        logger.Write("SPEAK 710: ProtectedParameterIds - Device disposed");
                        return;
                    }

                    settings.ProtectedParameterIds = value;
                }
            }
        }

        /// <summary>
        /// Stays null in the USB and child constructors when GetRealSerialNumber rejects the device
        /// identity.
        /// </summary>
        public string SerialNumber { get; }

        /// <summary>
        /// Null in update mode, where no settings object is created.
        /// </summary>
        public IDevicePluginSettings Settings
        {
            get
            {
                return settings;
            }
        }
        public Guid SoftphoneInFocus
        {
            get
            {
                return softphoneInFocus;
            }

            set
            {
                if (softphoneInFocus != value)
                {
                    softphoneInFocus = value;
                    NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
        }

        public bool SupportsBluetoothConnection
        {
            get
            {
                return true;
            }
        }

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Example: 1.28.0 or 1.30.2 give true, and 1.27.9 gives false. A null FirmwareVersion, as
        /// in update mode, compares lower than any Version and also gives false.
        /// </summary>
        public bool SupportsFirmwareUpdateOtaCheckUrl
        {
            get
            {
                return (FirmwareVersion >= new Version("1.28.0"));
            }
        }

        public bool SupportsFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// False in update mode, where settings is null.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return settings != null && settings.SupportsResetSettingsToDefaultValues;
            }
        }

        /// <summary>
        /// True only when the live constructor accepted the identity read from the device.
        /// </summary>
        public bool SupportsSerialNumber { get; }

        /// <summary>
        /// True only while a HID device is open, so it is false offline, in update mode and after
        /// Dispose.
        /// </summary>
        public bool SupportsSoftphoneIntegration
        {
            get
            {
                return usbHidDevice != null;
            }
        }

        public bool SupportsUsbConnection
        {
            get
            {
                return true;
            }
        }

        #endregion public properties

        #region public events
        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with the exception and a critical flag.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        #endregion public events

        #region construction
        /// <summary>
        /// Builds a device from stored identity only. No work queue, HID device or protocol exist,
        /// so every lock-guarded member returns early. The variant comes from the product id when
        /// known, otherwise from SubType, and stays false when both are null.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;

            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("SPEAK 710: Creating offline device factory");

            if (id.ProductId != null)
            {
                isElderixVariant = ((id.ProductId == 0x247C) || (id.ProductId == 0x247D));
            }
            else if (id.SubType != null)
            {
                isElderixVariant = (id.SubType == (int)SubTypes.DeviceExternal);
            }

            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;
            settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// Holds only identity and mode flags. Settings, BatteryStatus, the work queue and
        /// FirmwareVersion stay unset.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;

            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("SPEAK 710: Creating device instance in update mode");

            isElderixVariant = ((id.ProductId == 0x247C) || (id.ProductId == 0x247D));

            AudioName = string.Empty;
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
        }

        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;
            // Destination for the directly connected device; the child constructor uses 0x04
            // instead.
            gnpDestinationAddress = 0x08;

            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("SPEAK 710: Creating USB device instance");

            isElderixVariant = ((id.ProductId == 0x247C) || (id.ProductId == 0x247D));

            // Started before the event subscription at the end, so queued work has a running
            // queue.
            workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            workQueue.Start();

            IsUsbConnected = true;
            SoftphoneInFocus = Guid.Empty;

            BatteryStatus = new BatteryStatusFeatureInterface.BatteryStatus();

            
            // Copies the identifier and each of its top-level collections into the info type the
            // HID device factory takes.
            var usbHidDeviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId);

            foreach (var tlc in id.TopLevelCollections)
            {
                var utlc = new UsbHidDeviceInterfaceInfo();
                utlc.VendorId = tlc.VendorId;
                utlc.ProductId = tlc.ProductId;
                utlc.DevicePath = tlc.DevicePath;
                utlc.FirmwareVersion = tlc.FirmwareVersion;
                utlc.MainUsagePage = tlc.MainUsagePage;
                utlc.MainUsagePageName = tlc.MainUsagePageName;
                utlc.Name = tlc.Name;
                utlc.SerialNumber = tlc.SerialNumber;
                utlc.ParentDeviceInstanceId = tlc.ParentDeviceInstanceId;
                utlc.ParentParentDeviceInstanceId = tlc.ParentParentDeviceInstanceId;

                usbHidDeviceInfo.AddTopLevelCollection(utlc);
            }

            // The info object is disposed as soon as the HID device has been resolved from it.
            using (usbHidDeviceInfo)
            {
                usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), usbHidDeviceInfo));
            }

            gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

            // The attach event goes out before the first read; the child constructor sends none.
            GnpDeviceAttachEvent.SendEvent(gnProtocol, gnpDestinationAddress);
            var serialNumber = GnpIdentId.Read(gnProtocol, gnpDestinationAddress);

            // An identity shorter than 12 characters, or one made of a single repeated character,
            // leaves SupportsSerialNumber false and SerialNumber null.
            var realSerialNumber = GetRealSerialNumber(serialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            // Built after the protocol because it needs the identifier, HID device, protocol and
            // destination address; FirmwareVersion and AudioName are then read from it.
            settings = IocContainer.Container.Resolve<ISettingsSpeak710>(new TypedParameter(typeof(DeviceIdentifier), Id), new TypedParameter(typeof(IUsbHidDevice), usbHidDevice), new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));

            FirmwareVersion = settings.FirmwareVersion;

            AudioName = settings.AudioName;
            HasAudioName = !string.IsNullOrEmpty(AudioName);

            // Runs before the subscription below, so batteryStatusEventReceived is still false and
            // this call polls the device.
            UpdateBatteryStatus();

            // Subscribed last; no events are handled during construction.
            gnProtocol.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
        }

        /// <summary>
        /// Follows the USB constructor's sequence, with three differences. It goes through the
        /// parent's HID device at destination 0x04, sends no attach event and reads no audio name.
        /// The variant comes from the child subtype.
        /// </summary>
        public PluginDevice(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id)
        {
            Id = id;
            gnpDestinationAddress = 0x04;

            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("SPEAK 710: Creating child device instance connected via " + id.ParentDeviceName);

            // False when the subtype is absent.
            isElderixVariant = (id.ChildDeviceSubType.HasValue == true && id.ChildDeviceSubType.Value == (int)SubTypes.DeviceExternal);

            workQueue = IocContainer.Container.Resolve<IWorkQueue>();
            workQueue.Start();

            AudioName = string.Empty;
            SoftphoneInFocus = Guid.Empty;

            BatteryStatus = new BatteryStatusFeatureInterface.BatteryStatus();

            IsBluetoothConnected = true;

            var usbHidDeviceInfo = new UsbHidDeviceInfo(id.ParentDeviceVendorId, id.ParentDeviceProductId, id.ParentDeviceName, id.ParentDeviceFirmwareVersion, id.ParentDeviceSerialNumber, id.ParentDeviceInstanceId);

            foreach (var tlc in id.ParentDeviceTopLevelCollections)
            {
                var utlc = new UsbHidDeviceInterfaceInfo();
                utlc.VendorId = tlc.VendorId;
                utlc.ProductId = tlc.ProductId;
                utlc.DevicePath = tlc.DevicePath;
                utlc.FirmwareVersion = tlc.FirmwareVersion;
                utlc.MainUsagePage = tlc.MainUsagePage;
                utlc.MainUsagePageName = tlc.MainUsagePageName;
                utlc.Name = tlc.Name;
                utlc.SerialNumber = tlc.SerialNumber;
                utlc.ParentDeviceInstanceId = tlc.ParentDeviceInstanceId;
                utlc.ParentParentDeviceInstanceId = tlc.ParentParentDeviceInstanceId;

                usbHidDeviceInfo.AddTopLevelCollection(utlc);
            }

            using (usbHidDeviceInfo)
            {
                usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), usbHidDeviceInfo));
            }

            gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

            var serialNumber = GnpIdentId.Read(gnProtocol, gnpDestinationAddress);

            var realSerialNumber = GetRealSerialNumber(serialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            settings = IocContainer.Container.Resolve<ISettingsSpeak710>(new TypedParameter(typeof(DeviceIdentifier), Id), new TypedParameter(typeof(IUsbHidDevice), usbHidDevice), new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));

            FirmwareVersion = settings.FirmwareVersion;

            UpdateBatteryStatus();

            gnProtocol.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
        }
        #endregion construction

        #region private event handlers
        /// <summary>
        /// Runs on whatever thread raises protocol events and only enqueues work, so the handling
        /// happens on the work queue under devicePluginLock. Only command 18 with first data byte 2
        /// is acted on. In that case byte 1 holds the charging flag in bit 0 and the low flag in
        /// bit 1, and byte 2 holds the percentage. For data {2, 0x03, 75} the device reports 75%,
        /// charging and low.
        /// </summary>
        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs args)
        {
            logger.Write("SPEAK 710: OnGnProtocolEventPacketReceived");

            var work = new Action(() =>
            {
                lock (devicePluginLock)
                {
                    // Work queued before Dispose may still run; this check makes it a no-op.
                    if (usbHidDevice == null)
                    {
                        logger.Write("SPEAK 710: OnGnProtocolEventPacketReceived - Device disposed");
                        return;
                    }

                    switch (args.Packet.Command)
                    {
                        case 18:
                            if ((args.Packet.Data != null) && (args.Packet.Data.Length > 0))
                            {
                                switch (args.Packet.Data[0])
                                {
                                    case 2:
                                        {
                                            // Latches event mode, so later UpdateBatteryStatus
                                            // calls use these values without polling.
                                            batteryStatusEventReceived = true;
                                            batteryPct = args.Packet.Data[2];
                                            batteryCharging = ((args.Packet.Data[1] & 0x01) != 0);
                                            batteryLow = ((args.Packet.Data[1] & 0x02) != 0);
                                            UpdateBatteryStatus();
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                            break;
                    }
                }
            });

            workQueue.AddWork(work);
        }
        #endregion private event handlers

        #region public methods
        /// <summary>
        /// Pushes settings to the device, then mirrors BluetoothName into CustomName and the
        /// settings' softphone into SoftphoneInFocus. Those two raise their own change events only
        /// when the value differs, while "Settings" is always announced.
        /// </summary>
        public void ApplySettings()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: ApplySettings - Device disposed");
                    return;
                }

                settings.ApplySettings();

                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Stops the queue first so pending work does not run while the protocol is torn down. It
        /// unsubscribes before disposing the protocol, and nulls protocol and device so every guard
        /// sees the instance as disposed. A second call skips both disposals but calls Stop on the
        /// queue again.
        /// </summary>
        public void Dispose()
        {
            logger.Write("SPEAK 710: Dispose()");

            lock (devicePluginLock)
            {
                if (workQueue != null)
                {
                    workQueue.Stop();
                }

                if (gnProtocol != null)
                {
                    gnProtocol.GnProtocolEventPacketReceived -= OnGnProtocolEventPacketReceived;
                    gnProtocol.Dispose();
                    gnProtocol = null;
                }

                if (usbHidDevice != null)
                {
                    usbHidDevice.Dispose();
                    usbHidDevice = null;
                }
            }
        }

        /// <summary>
        /// Reports false once disposed or when no device is open.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: HasUnsavedChanges - Device disposed");
                    return false;
                }

                return settings.HasUnsavedChanges();
            }
        }

        /// <summary>
        /// Lets settings run the action with this id, then announces "Settings" because the action
        /// may have changed values.
        /// </summary>
        public void Invoke(Guid id)
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: Invoke - Device disposed");
                    return;
                }

                settings.Invoke(id);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Sends a password clear to this device's destination address through the open protocol.
        /// </summary>
        public void ResetDevicePassword()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: ResetDevicePassword - Device disposed");
                    return;
                }

                GnpConfigLoginPassword.Clear(gnProtocol, gnpDestinationAddress);
            }
        }

        /// <summary>
        /// Same mirroring as ApplySettings after settings restore their defaults.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: ResetSettingsToDefaultValues - Device disposed");
                    return;
                }

                settings.ResetSettingsToDefaultValues();

                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Logs and forwards one value; whether it reaches the device before ApplySettings is
        /// decided by settings.
        /// </summary>
        public void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: SetSetting - Device disposed");
                    return;
                }

                logger.Write(string.Format("SPEAK 710: Setting: {0} changed to {1}", id, newValue));

                settings.SetSetting(id, newValue);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Reads values back from the device, then mirrors name and softphone as in ApplySettings.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: UpdateSettingsFromDevice - Device disposed");
                    return;
                }

                settings.UpdateSettingsFromDevice();

                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }
        #endregion public methods

        #region diagnostics properties
        /// <summary>
        /// Each read queries the device synchronously through GetPanicLogData.
        /// </summary>
        public List<string> DiagnosticsData
        {
            get
            {
                return GetPanicLogData();
            }
        }
        #endregion diagnostics properties

        #region INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised synchronously on the caller's thread, often while devicePluginLock is held.
        /// </summary>
        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion INotifyPropertyChanged interface

        #region private methods
        /// <summary>
        /// Keeps the first realSerialNumberLength characters unless they are all the same
        /// character. For example, "ABC123456789XY" gives "ABC123456789". "000000000000", null, or
        /// anything shorter than the length gives an empty string.
        /// </summary>
        private string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && (serialNumber.Length >= realSerialNumberLength))
            {
                var r = serialNumber.Substring(0, realSerialNumberLength);
                var numberOfDifferentCharacters = r.Distinct().Count();
                if (numberOfDifferentCharacters != 1)
                {
                    realSerialNumber = r;
                }
            }

            return realSerialNumber;
        }

        /// <summary>
        /// Requests error words from the device with a blocking set/get exchange. It returns a
        /// single line when the count is zero, otherwise a header, five indexed hex words and a
        /// total. A trailing blank line is always added.
        /// </summary>
        private List<string> GetPanicLogData()
        {
            lock (devicePluginLock)
            {
                var lines = new List<string>();

                if (usbHidDevice == null)
                {
                    logger.Write("SPEAK 710: GetPanicLogData - Device disposed");
                    return lines;
                }

                try
                {
                    var req = new GnpPacket();
                    req.DestinationAddress = gnpDestinationAddress;
                    req.Type = GnpPacket.PacketType.SetGetRequest;
                    req.Command = 19;
                    req.Data = new byte[] { 0x10 };

                    var resp = gnProtocol.SendGnProtocolPacketAndWaitForResponse(req);
                    // Drops the first response byte, then reads the count as a 32-bit integer in
                    // the machine's byte order.
                    var actBytes = resp.Data.Skip(1).ToArray();
                    var numberOfBitFlags = BitConverter.ToInt32(actBytes, 0);

                    if (numberOfBitFlags == 0)
                    {
                        lines.Add("No speakerphone error codes");
                    }
                    else
                    {
                        lines.Add("");
                        lines.Add("No speakerphone error codes");
                        lines.Add("--------------------------");

                        // Formats five consecutive 32-bit words as index and eight hex digits; for
                        // example, word 1 holding 16 becomes "1:0x00000010".
                        for (var i = 0; i < 5; i++)
                        {
                            var n = BitConverter.ToInt32(actBytes, i * 4);
                            lines.Add(string.Format("{0}:0x{1:X08}", i, n));
                        }

                        lines.Add("Total error codes:" + numberOfBitFlags);
                    }
                }
                catch (Exception x)
                {
                    // Failures are logged and swallowed; the lines gathered so far are still
                    // returned.
                    logger.Write("SPEAK 710: GetPanicData exception" + x.Message);
                }

                lines.Add("");
                return lines;
            }
        }
        /// <summary>
        /// Builds a fresh status, either from cached event values or by polling the device, and
        /// copies it into the long-lived BatteryStatus. A null reply or one of the wrong length
        /// leaves the fresh object's defaults, and those defaults are then copied over the previous
        /// values.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            lock (devicePluginLock)
            {
                try
                {
                    BatteryStatusFeatureInterface.BatteryStatus batteryStatus = new BatteryStatusFeatureInterface.BatteryStatus();

                    if (usbHidDevice == null)
                    {
                        logger.Write("SPEAK 710: UpdateBatteryStatus - Device disposed");
                        return;
                    }

                    if (batteryStatusEventReceived == true)
                    {
                        logger.Write("SPEAK 710: UpdateBatteryStatus on battery status event - UsbDevice - Single values");
                        batteryStatus.PercentageLevel = batteryPct;
                        batteryStatus.Charging = batteryCharging;
                        batteryStatus.BatteryLow = batteryLow;
                    }
                    else
                    {
                        logger.Write("SPEAK 710: UpdateBatteryStatus - UsbDevice - Array values");

                        var data = GnpStatusHsBattery.Read(gnProtocol, gnpDestinationAddress);
                        if (data != null)
                        {
                            if (data.Length == BATTERY_STATUS_LENGTH)
                            {
                                batteryStatus.PercentageLevel = data[2];
                                batteryStatus.Charging = ((data[1] & 0x01) != 0);
                                batteryStatus.BatteryLow = ((data[1] & 0x02) != 0);
                            }
                        }
                    }

                    // Copied field by field so holders of the BatteryStatus reference see the
                    // update.
                    this.BatteryStatus.PercentageLevel = batteryStatus.PercentageLevel;
                    this.BatteryStatus.Charging = batteryStatus.Charging;
                    this.BatteryStatus.BatteryLow = batteryStatus.BatteryLow;

                    logger.Write($"SPEAK 710: UpdateBatteryStatus - Level: {this.BatteryStatus.PercentageLevel} Charging: {this.BatteryStatus.Charging} Low: {this.BatteryStatus.BatteryLow}");

                    // A level of 0 updates the values without raising a change event.
                    if (this.BatteryStatus.PercentageLevel > 0)
                    {
                        NotifyPropertyChanged("BatteryStatus");
                    }
                }
                catch (Exception x)
                {
                    logger.Write("SPEAK 710: UpdateBatteryStatus exception: " + x.Message);
                    // Reported as non-critical to listeners instead of being rethrown.
                    ReportExceptionFromWorkerThread(x, false);
                }
            }
        }
        #endregion private methods

        #region internal methods
        /// <summary>
        /// Returns true whether or not anyone is subscribed.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
            {
                ExceptionFromWorkerThread(this, exception, critical);
            }

            return true;
        }
        #endregion internal methods
    }
}
