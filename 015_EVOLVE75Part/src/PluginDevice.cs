/*
 * Adapts one headset to the host's device-plugin contracts in one of four modes, chosen by the
 * identifier type passed to the constructor: offline, USB firmware-update mode, direct USB HID, or
 * a child device reached through a parent USB device. In the two live modes the constructor opens
 * a HID device and wraps it in a GN protocol channel. It then reads identity, firmware version and
 * battery, and builds a settings object that shares the same channel and destination address.
 * Incoming protocol events are queued onto a work queue and handled under devicePluginLock, the
 * same lock the device-touching public members take. A null usbHidDevice means the instance was
 * never connected or has been disposed, and each locked member checks it first and returns early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autofac;
using BatteryStatusFeatureInterface;
using ChildDeviceIdentifierEx;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DeviceFamilyFactoryPartInterface;
using DiagnosticsDataFeatureInterface;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using GnProtocol;
using GnProtocolCommands = EVOLVE75_Part.GnProtocolCommands;
using UsbHidDeviceIdentifierEx;
using UsbHidDeviceInterface;
using UsbDeviceInfo;

namespace EVOLVE75_Part
{
    public class PluginDevice : IDevicePlugin, IBatteryStatusFeature, ICustomNameFeature, IFirmwareUpdateFeature,
        IFirmwareUpdateOtaFeature, IDiagnosticsDataFeature
    {
        /// <summary>
        /// Serializes the device-touching public members, the queued event handlers and the battery
        /// refresh. Monitor locks are reentrant, so UpdateBatteryStatus can run from a queued
        /// handler that already holds this lock.
        /// </summary>
        private readonly object devicePluginLock = new object();

        // Images and product name
        private const string EVOLVE75_IMAGE = "pack://application:,,,/EVOLVE75_Part;component/Resources/EVOLVE75_380x380.png";
        private const string EVOLVE75_THUMBNAIL = "pack://application:,,,/EVOLVE75_Part;component/Resources/EVOLVE75_80x80.png";
        private const string EVOLVE75_PRODUCT_NAME = "Fenlario EVOLVE 75";
        /// <summary>
        /// Both the regular and the over-the-air update check URIs are built from this one
        /// constant.
        /// </summary>
        private const string FIRMWARE_UPDATE_CHECK_URL = "https://updates.example/firmwareinfo_097A.xml";
        /// <summary>
        /// Number of leading characters of the identity string kept as the serial number; see
        /// GetRealSerialNumber.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        /// <summary>
        /// A battery read is parsed only when exactly this many bytes come back; any other length
        /// leaves the status at its default values.
        /// </summary>
        private const int BATTERY_STATUS_LENGTH = 5;

        /// <summary>
        /// Null in update mode. The offline constructor resolves an offline implementation, and the
        /// live constructors resolve one that talks over gnProtocol.
        /// </summary>
        private readonly Settings.ISettingsBase settings;
        /// <summary>
        /// Null in offline and update modes and after Dispose; the guards in the locked members
        /// treat null here as no open device.
        /// </summary>
        private IUsbHidDevice usbHidDevice;
        private IGnProtocol gnProtocol;
        /// <summary>
        /// Set once the first headset battery event is parsed. From then on UpdateBatteryStatus
        /// uses the cached fields below instead of reading the device.
        /// </summary>
        private bool batteryStatusEventReceived;
        /// <summary>
        /// Null in offline and update modes, which is why Dispose stops it with a null-conditional
        /// call.
        /// </summary>
        private readonly Helpers.IWorkQueue workQueue;
        private readonly Helpers.ILogger logger;
        private int batteryPct;
        /// <summary>
        /// Address sent with every protocol command and handed to the settings object: 8 for the
        /// direct USB instance, 4 for the child instance.
        /// </summary>
        private byte gnpDestinationAddress;
        private bool batteryCharging;
        private bool batteryLow;
        private string audioName;
        private string customName;
        private Guid softphoneInFocus;

        #region Properties

        #region IDevicePlugin and IDeviceFeature Property Implementations

        /// <summary>
        /// Raises a change notification only when the value actually differs, so the constructors'
        /// empty-string assignments notify at most once.
        /// </summary>
        public string AudioName
        {
            get
            {
                return audioName;
            }
            set
            {
                if (audioName != value)
                {
                    audioName = value;
                    NotifyPropertyChanged("AudioName");
                }
            }
        }

        /// <summary>
        /// Write-only and forwarded to settings under the lock. The value is silently dropped when
        /// no device is open, so in offline mode the list is never stored.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (devicePluginLock)
                {
                    if (usbHidDevice == null)
                    {
                        logger.Write("EVOLVE 75: AvailableSoftphones - Device disposed");
                        return;
                    }

                    settings.AvailableSoftphones = value;
                }
            }
        }

        /// <summary>
        /// Created only by the two live constructors and mutated in place by UpdateBatteryStatus,
        /// so listeners keep one instance; it stays null in offline and update modes.
        /// </summary>
        public BatteryStatus BatteryStatus { get; }

        /// <summary>
        /// Set only by the update-mode constructor.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; }

        public string CustomName
        {
            get { return customName; }
            internal set
            {
                if (customName != value)
                {
                    customName = value;
                    NotifyPropertyChanged("CustomName");
                }
            }
        }

        public Uri FirmwareUpdateCheckUrl => new Uri(FIRMWARE_UPDATE_CHECK_URL);

        public Uri FirmwareUpdateOtaCheckUrl => new Uri(FIRMWARE_UPDATE_CHECK_URL);

        public Version FirmwareVersion { get; }

        public Uri FullSizeImageUri => new Uri(EVOLVE75_IMAGE);

        public Uri ThumbnailImageUri => new Uri(EVOLVE75_THUMBNAIL);

        public string ProductName => EVOLVE75_PRODUCT_NAME;

        /// <summary>
        /// Becomes true only in UpdateSettingsFromDevice, when the settings report a non-empty
        /// audio name.
        /// </summary>
        public bool HasAudioName { get; private set; }

        public DeviceIdentifier Id { get; }

        public bool IsBluetoothConnected { get; }

        public bool IsBusy { get; }

        public bool IsInFirmwareUpdateMode { get; }

        public bool IsUsbConnected { get; }

        /// <summary>
        /// Write-only; unlike the other setters it checks settings rather than the device and takes
        /// no lock, so it is also stored in offline mode.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set
            {
                if (settings != null)
                {
                    settings.ProtectedParameterIds = value;
                }
            }
        }

        /// <summary>
        /// The live constructors set this only if the identity read passes GetRealSerialNumber, and
        /// the offline constructor copies it from the identifier.
        /// </summary>
        public string SerialNumber { get; }

        public IDevicePluginSettings Settings => settings;

        public Guid SoftphoneInFocus
        {
            get { return softphoneInFocus; }
            set
            {
                if (softphoneInFocus != value)
                {
                    softphoneInFocus = value;
                    NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
        }

        public bool SupportsBluetoothConnection => true;

        public bool SupportsFirmwareUpdateCheckUrl => true;

        public bool SupportsFirmwareUpdateOtaCheckUrl => true;

        public bool SupportsFirmwareVersion => true;

        /// <summary>
        /// False whenever settings is null, as in update mode.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues => settings?.SupportsResetSettingsToDefaultValues ?? false;

        public bool SupportsSerialNumber { get; }

        /// <summary>
        /// True only while a HID device is open, so it turns false after Dispose.
        /// </summary>
        public bool SupportsSoftphoneIntegration => usbHidDevice != null;

        public bool SupportsUsbConnection => true;

        /// <summary>
        /// Each read sends a request to the device under the lock; see GetPanicLogData.
        /// </summary>
        public List<string> DiagnosticsData => GetPanicLogData();

        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with the exception and a critical flag.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructors

        #region Offline
        /// <summary>
        /// Constructor for offline device
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            // Offline mode opens nothing: identity comes from the identifier, and usbHidDevice and
            // workQueue stay null. Each guarded member is therefore a no-op here, and Dispose only
            // logs.
            Id = id;
            logger = IocContainer.Container.Resolve<Helpers.ILogger>();
            logger.Write("EVOLVE 75: Creating offline device factory");
            SerialNumber = id.SerialNumber;
            FirmwareVersion = id.FirmwareVersion;
            AudioName = string.Empty;
            CustomName = string.Empty;
            SoftphoneInFocus = Guid.Empty;
            // Resolved last; the setters above do not touch settings, so their order does not
            // matter.
            settings = IocContainer.Container.Resolve<Settings.ISettingsOffline>();
        }
        #endregion


        #region USB device in update mode
        /// <summary>
        /// Constructor for USB device in update mode
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            // Update mode resolves neither a HID device nor settings, so only the identifier and
            // the flags set here describe the device.
            Id = id;
            logger = IocContainer.Container.Resolve<Helpers.ILogger>();
            logger.Write("EVOLVE 75: Creating device instance in update mode");
            AudioName = string.Empty;
            IsUsbConnected = true;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
        }
        #endregion

        #region USB device
        /// <summary>
        /// Constructor for USB device 
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;
            gnpDestinationAddress = 8;
            logger = IocContainer.Container.Resolve<Helpers.ILogger>();
            logger.Write("EVOLVE 75: Creating USB device instance");
            // Started before any protocol traffic, so a running queue exists once the event
            // handler is hooked at the end of the constructor.
            this.workQueue = IocContainer.Container.Resolve<Helpers.IWorkQueue>();
            this.workQueue.Start();
            IsUsbConnected = true;
            CustomName = string.Empty;
            SoftphoneInFocus = Guid.Empty;
            BatteryStatus = new BatteryStatus();
            // The descriptor is filled with each top-level collection of the identifier and handed
            // to the container to build the HID device; it is disposed when the using block ends.
            using (var usbHidDeviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId))
            {
                foreach (var topLevelCollection in id.TopLevelCollections)
                {
                    var topLevelCollectionInfo = new UsbHidDeviceInterfaceInfo
                    {
                        VendorId = topLevelCollection.VendorId,
                        ProductId = topLevelCollection.ProductId,
                        DevicePath = topLevelCollection.DevicePath,
                        FirmwareVersion = topLevelCollection.FirmwareVersion,
                        MainUsagePage = topLevelCollection.MainUsagePage,
                        MainUsagePageName = topLevelCollection.MainUsagePageName,
                        Name = topLevelCollection.Name,
                        SerialNumber = topLevelCollection.SerialNumber,
                        ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                        ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId
                    };
                    usbHidDeviceInfo.AddTopLevelCollection(topLevelCollectionInfo);
                }
                usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), usbHidDeviceInfo));
            }

            gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            // Sent before any read; the child constructor does not send it.
            GnProtocolCommands.GnpDeviceAttachEvent.SendEvent(gnProtocol, gnpDestinationAddress);
            var serialNumber = GnProtocolCommands.GnpIdentId.Read(gnProtocol, gnpDestinationAddress);
            // A missing, short or uniform identity leaves SupportsSerialNumber false and
            // SerialNumber null.
            var realSerialNumber = GetRealSerialNumber(serialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }

            FirmwareVersion = GnProtocolCommands.GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);
            // The settings object receives this instance's identifier, HID device, protocol
            // channel and address, so its reads and writes travel over the same connection.
            settings = IocContainer.Container.Resolve<Settings.ISettingsEvolve75>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), usbHidDevice), new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            // No battery event has been parsed yet, so this call reads the battery from the
            // device. The event handler is hooked only after this, so packets arriving during
            // construction are not handled.
            UpdateBatteryStatus();
            // Hook event handling
            gnProtocol.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
        }
        #endregion

        #region Child device
        /// <summary>
        /// Constructor for child device 
        /// </summary>
        public PluginDevice(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id)
        {
            this.Id = id;
            // The child reached through the parent device uses address 4 for each command.
            gnpDestinationAddress = 4;
            logger = IocContainer.Container.Resolve<Helpers.ILogger>();
            logger.Write("EVOLVE 75: Creating child device instance connected via " + id.ParentDeviceName);

            this.workQueue = IocContainer.Container.Resolve<Helpers.IWorkQueue>();
            this.workQueue.Start();
            AudioName = string.Empty;
            CustomName = string.Empty;
            SoftphoneInFocus = Guid.Empty;
            BatteryStatus = new BatteryStatus();
            IsBluetoothConnected = true;

            // Built from the parent device's identity and top-level collections, because the child
            // is reached through the parent's HID interface.
            using (var usbHidDeviceInfo = new UsbHidDeviceInfo(id.ParentDeviceVendorId, id.ParentDeviceProductId, id.ParentDeviceName, id.ParentDeviceFirmwareVersion, id.ParentDeviceSerialNumber, id.ParentDeviceInstanceId))
            {
                foreach (var topLevelCollection in id.ParentDeviceTopLevelCollections)
                {
                    var topLevelCollectionInfo = new UsbHidDeviceInterfaceInfo
                    {
                        VendorId = topLevelCollection.VendorId,
                        ProductId = topLevelCollection.ProductId,
                        DevicePath = topLevelCollection.DevicePath,
                        FirmwareVersion = topLevelCollection.FirmwareVersion,
                        MainUsagePage = topLevelCollection.MainUsagePage,
                        MainUsagePageName = topLevelCollection.MainUsagePageName,
                        Name = topLevelCollection.Name,
                        SerialNumber = topLevelCollection.SerialNumber,
                        ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                        ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId
                    };
                    usbHidDeviceInfo.AddTopLevelCollection(topLevelCollectionInfo);
                }
                usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), usbHidDeviceInfo));
            }

            gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));
            // Unlike the USB constructor, no attach event is sent before the identity is read.
            var serialNumber = GnProtocolCommands.GnpIdentId.Read(gnProtocol, gnpDestinationAddress);
            var realSerialNumber = GetRealSerialNumber(serialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SupportsSerialNumber = true;
                SerialNumber = realSerialNumber;
            }
            FirmwareVersion = GnProtocolCommands.GnpIdentVersion.Read(gnProtocol, gnpDestinationAddress);
            settings = IocContainer.Container.Resolve<Settings.ISettingsEvolve75>(new TypedParameter(typeof(DeviceIdentifier), Id),
                new TypedParameter(typeof(IUsbHidDevice), usbHidDevice), new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));
            UpdateBatteryStatus();
            // Hook event handling
            gnProtocol.GnProtocolEventPacketReceived += OnGnProtocolEventPacketReceived;
        }
        #endregion

        #endregion

        #region Event Handlers

        /// <summary>
        /// Event handling for incomming GNP events
        /// </summary>
        private void OnGnProtocolEventPacketReceived(object sender, GnProtocolPacketInputEventArgs args)
        {
            // Runs on whatever thread raises the protocol event, and only logs and queues. Parsing
            // happens later on the work queue under the lock, after checking that the device is
            // still open.
            logger.Write("EVOLVE 75: OnGnProtocolEventPacketReceived");
            Action action = delegate
            {
                lock (devicePluginLock)
                {
                    if (usbHidDevice == null)
                    {
                        logger.Write("EVOLVE 75: OnGnProtocolEventPacketReceived - Device disposed");
                        return;
                    }


                    var command = args.Packet.Command;
                    switch (command)
                    {
                        case 18: // Battery control status
                            // A return here ends only the queued action, not the handler.
                            if (args.Packet.Data == null || args.Packet.Data.Length == 0)
                            {
                                return;
                            }
                            var type = args.Packet.Data[0];
                            switch (type)
                            {
                                case 2: // Headset battery
                                    // Example: data {2, 3, 40} gives 40 percent, charging from bit
                                    // 0 of byte 1 and low from bit 1. Packets with fewer than
                                    // three bytes are ignored.
                                    if (args.Packet.Data.Length < 3)
                                    {
                                        break;
                                    }
                                    // Parse and send battery event.
                                    batteryStatusEventReceived = true;
                                    batteryPct = args.Packet.Data[2];
                                    batteryCharging = (args.Packet.Data[1] & 1) != 0;
                                    batteryLow = (args.Packet.Data[1] & 2) != 0;
                                    // Calls back into the locked refresh, which now takes the
                                    // cached fields because the flag was set above.
                                    UpdateBatteryStatus();
                                    break;
                            }
                            break;
                        case 2: // Ring tone switching
                            if (args.Packet.Data == null || args.Packet.Data.Length == 0)
                            {
                                return;
                            }
                            // Update settings
                            type = args.Packet.Data[0];
                            switch (type)
                            {
                                case 28: // Pairing and mobile phone names
                                    // Byte 2 holds the name length and the text starts at byte 3,
                                    // so that many bytes must follow the header. With 8 bytes in
                                    // total, a length of 5 passes and a length of 6 is rejected.
                                    if (args.Packet.Data.Length < 3 || args.Packet.Data.Length - 3 < args.Packet.Data[2])
                                    {
                                        break;
                                    }
                                    var deviceData = System.Text.Encoding.UTF8.GetString(args.Packet.Data, 3, args.Packet.Data[2]);
                                    // Byte 1 is passed to the settings object together with the
                                    // decoded UTF-8 text.
                                    settings.UpdatePairedMobilePhoneNames(deviceData, args.Packet.Data[1]);
                                    NotifyPropertyChanged("Settings");
                                    break;
                            }
                            break;
                    }
                }
            };
            // The packet arguments are captured by the queued action and read only when it runs.
            this.workQueue.AddWork(action);
        }
        #endregion

        #region IDevicePlugin and IDeviceFeature Method Implementations

        /// <summary>
        /// Writes pending settings through the settings object. It then copies back the Bluetooth
        /// name and softphone focus, so the plugin's own properties match and raise their change
        /// events.
        /// </summary>
        public void ApplySettings()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: ApplySettings - Device disposed");
                    return;
                }

                settings.ApplySettings();
                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Stops the queue, then unhooks the handler before disposing the channel so it no longer
        /// routes packets here, then closes the HID device. Nulling the fields is what makes every
        /// later guard return early. The channel and device steps check for null, so repeating them
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            logger.Write("EVOLVE 75: Dispose()");
            lock (devicePluginLock)
            {
                workQueue?.Stop();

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
        /// Returns false rather than failing once the device is gone.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: HasUnsavedChanges - Device disposed");
                    return false;
                }
                return settings.HasUnsavedChanges();
            }
        }

        /// <summary>
        /// Forwards the action id to the settings object and announces that Settings may have
        /// changed.
        /// </summary>
        public void Invoke(Guid id)
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: Invoke - Device disposed");
                    return;
                }

                settings.Invoke(id);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Goes straight to the device over the protocol channel rather than through settings, so
        /// no Settings change is raised.
        /// </summary>
        public void ResetDevicePassword()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: ResetDevicePassword - Device disposed");
                    return;
                }
                GnProtocolCommands.GnpConfigLoginPassword.Clear(gnProtocol,gnpDestinationAddress);
            }
        }
      
        /// <summary>
        /// Resets through the settings object, then resyncs the name and softphone focus just as
        /// ApplySettings does.
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: ResetSettingsToDefaultValues - Device disposed");
                    return;
                }

                settings.ResetSettingsToDefaultValues();
                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: SetSetting - Device disposed");
                    return;
                }

                // Logs the id and the string form of the new value before handing it on.
                logger.Write($"EVOLVE 75: Setting: {id} changed to {newValue}");
                settings.SetSetting(id, newValue);
                NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// The only place that refreshes AudioName and HasAudioName, after the settings object has
        /// reread the device.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            lock (devicePluginLock)
            {
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: UpdateSettingsFromDevice - Device disposed");
                    return;
                }

                settings.UpdateSettingsFromDevice();
                AudioName = settings.AudioName;
                HasAudioName = !String.IsNullOrEmpty(settings.AudioName);
                CustomName = settings.BluetoothName;
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("Settings");
            }
        }

        #endregion

        #region Helpers

        internal void NotifyPropertyChanged(string propertyName)
        {
            // Raised synchronously on the caller's thread, so handlers called from locked members
            // run while devicePluginLock is still held.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns the leading part of the serial number, or an empty string if it is too short or made of one repeated character
        /// </summary>
        private string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            // Example with a length of 12: "AB1234567890XY" gives "AB1234567890", an identity of
            // 10 characters gives empty, and twelve identical characters give empty.
            var realSerialNumber = string.Empty;
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var candidate = serialNumber.Substring(0, realSerialNumberLength);
                // One distinct character means every character of the candidate is the same, which
                // is treated as having no serial number.
                if (candidate.Distinct().Count() != 1)
                {
                    realSerialNumber = candidate;
                }
            }
            return realSerialNumber;
        }

        /// <summary>
        /// Sends command 19 with a one-byte payload to this instance's address and waits for the
        /// reply. The first reply byte is skipped, and the rest are read as 32-bit integers in the
        /// machine's byte order.
        /// </summary>
        private List<string> GetPanicLogData()
        {
            lock (devicePluginLock)
            {
                var lines = new List<string>();
                if (usbHidDevice == null)
                {
                    logger.Write("EVOLVE 75: GetPanicLogData - Device disposed");
                    return lines;
                }

                try
                {
                    var request = new GnpPacket
                    {
                        DestinationAddress = gnpDestinationAddress,
                        Type = GnpPacket.PacketType.Request,
                        Command = 19,
                        Data = new byte[] { 16 }
                    };
                    var response = gnProtocol.SendGnProtocolPacketAndWaitForResponse(request);
                    var bytes = response.Data.Skip(1).ToArray();
                    var errorCount = BitConverter.ToInt32(bytes, 0);
                    // The first integer is the error count; a count of zero yields a single
                    // summary line.
                    if (errorCount == 0)
                    {
                        lines.Add("No speakerphone error codes");
                    }
                    else
                    {
                        lines.Add("");
                        lines.Add("No speakerphone error codes");
                        lines.Add("--------------------------");
                        // Five integers are read at offsets 0, 4, 8, 12 and 16, so index 0 repeats
                        // the count. A reply shorter than 20 bytes after the skipped byte throws
                        // and is caught below, keeping the lines already added.
                        for (var index = 0; index < 5; index++)
                        {
                            var errorCode = BitConverter.ToInt32(bytes, index * 4);
                            lines.Add($"{index}:0x{errorCode:X08}");
                        }
                        lines.Add("Total error codes:" + errorCount);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a short reply or an exception from the send, is logged
                    // and swallowed, and the caller still gets the lines built so far.
                    logger.Write("EVOLVE 75: GetPanicData exception" + ex.Message);
                }

                // Each call that reaches the device ends the list with an empty line; the disposed
                // path returns without it.
                lines.Add("");
                return lines;
            }
        }

        /// <summary>
        /// Uses the cached event values once any battery event has been parsed, otherwise reads the
        /// battery from the device. The result is copied into the existing BatteryStatus object
        /// rather than replacing it.
        /// </summary>
        private void UpdateBatteryStatus()
        {
            lock (devicePluginLock)
            {
                try
                {
                    // A scratch status keeps its default values when the device read is missing or
                    // has the wrong length.
                    var status = new BatteryStatus();
                    if (usbHidDevice == null)
                    {
                        logger.Write("EVOLVE 75: UpdateBatteryStatus - Device disposed");
                        return;
                    }

                    if (batteryStatusEventReceived)
                    {
                        logger.Write("EVOLVE 75: UpdateBatteryStatus on battery status event - UsbDevice - Single values");
                        status.PercentageLevel = batteryPct;
                        status.Charging = batteryCharging;
                        status.BatteryLow = batteryLow;
                    }
                    else
                    {
                        logger.Write("EVOLVE 75: UpdateBatteryStatus - UsbDevice - Array values");
                        var batteryData = GnProtocolCommands.GnpStatusHsBattery.Read(gnProtocol, gnpDestinationAddress);
                        if (batteryData != null && batteryData.Length == BATTERY_STATUS_LENGTH)
                        {
                            // Byte 2 is the percentage and byte 1 carries charging in bit 0 and
                            // low in bit 1, the same layout as the battery event.
                            status.PercentageLevel = batteryData[2];
                            status.Charging = (batteryData[1] & 1) != 0;
                            status.BatteryLow = (batteryData[1] & 2) != 0;
                        }
                    }

                    BatteryStatus.PercentageLevel = status.PercentageLevel;
                    BatteryStatus.Charging = status.Charging;
                    BatteryStatus.BatteryLow = status.BatteryLow;
                    logger.Write($"EVOLVE 75: UpdateBatteryStatus - Level: {BatteryStatus.PercentageLevel} Charging: {BatteryStatus.Charging} Low: {BatteryStatus.BatteryLow}");
                    // A level of zero, including the default left by a failed read, updates the
                    // object but raises no notification.
                    if (BatteryStatus.PercentageLevel > 0)
                    {
                        NotifyPropertyChanged("BatteryStatus");
                    }
                }
                catch (Exception ex)
                {
                    logger.Write("EVOLVE 75: UpdateBatteryStatus exception: " + ex.Message);
                    // Reported as non-critical, so subscribers can tell this failure apart from
                    // critical ones.
                    ReportExceptionFromWorkerThread(ex, false);
                }
            }
        }

        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            // Raising with no subscribers does nothing, and the method returns true in every case.
            ExceptionFromWorkerThread?.Invoke(this, exception, critical);
            return true;
        }

        #endregion
    }
}
