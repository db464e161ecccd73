namespace LINK370
{
    using AudioLinkFeatureInterface;
    using Autofac;
    using BluetoothDongleFeatureInterface;
    using BluetoothLowEnergyDongleFeatureInterface;
    using BluetoothLowEnergyDongleFeatureInterface.Types;
    using CommunicationLinkFeatureInterface;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using DiagnosticsDataFeatureInterface;
    using FirmwareUpdateFeatureInterface;
    using GnProtocol;
    using LINK370.GnProtocolCommands;
    using LINK370.Helpers;
    using LINK370.Settings;
    using SettingsPersister;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using UsbDeviceInfo;
    using UsbHidDeviceIdentifierEx;
    using UsbHidDeviceInterface;

    /// <summary>
    /// The Link 370 device representation.
    /// </summary>
    public class PluginDevice :
        IDevicePlugin,
        INotifyPropertyChanged,
        IAudioLinkFeature,
        ICommunicationLinkFeature,
        IFirmwareUpdateFeature ,
        IDiagnosticsDataFeature,
        IBluetoothLowEnergyDongleFeature,
        IBluetoothDongleFeature
    {
        /// <summary>
        /// Image of the device (with dimensions suitable for device details).
        /// </summary>
        private const string IMAGE = @"pack://application:,,,/LINK370_Part;component/Resources/LINK370_380x380.png";

        /// <summary>
        /// Image of the device (with dimensions suitable for device list).
        /// </summary>
        private const string THUMBNAIL = @"pack://application:,,,/LINK370_Part;component/Resources/LINK370.png";

        /// <summary>
        /// The name of the device.
        /// </summary>
        private const string PRODUCT_NAME = @"Fenlario LINK 370";

        /// <summary>
        /// Also used as the required length of Bluetooth address strings. Twelve characters must
        /// convert to the 6 address bytes copied into pairing and connection payloads.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;

        /// <summary>
        /// Used as the usage on input page 0xFF30 when the device reports the communication link,
        /// and on output page 0xFF40 when it is set.
        /// </summary>
        private const int LED_PSEUDO_OFF_HOOK = 0xFFFB;

        /// <summary>
        /// Used as the usage on input page 0xFF30 and output page 0xFF40 for the audio link. It
        /// also supplies the sub command byte in DeletePairingListRecord.
        /// </summary>
        private const int USAGE_LED_ONLINE = 0x2A;

        private readonly ISettingsBase settings;

        private IUsbHidDevice usbHidDevice;

        private ITopLevelCollection gnTopLevelCollection;

        private IGnProtocol gnProtocol;

        private IWorkQueue deviceEventQueue;

        private ILogger logger;

        private bool isLineBusy;

        private bool audioLinkOpenedManually;

        private Guid softphoneInFocus;

        private object devicePluginLock = new object();

        /// <summary>
        /// Every GNP request sent by this instance goes to this address, and the same value is
        /// handed to the settings object.
        /// </summary>
        private byte gnpDestinationAddress = 1;

        private bool showCommunicationLinkControl;

        private bool canSetCommunicationLink;

        private bool communicationLink;

        private bool showAudioLinkControl;

        private bool canSetAudioLink;

        private bool audioLink;

        private bool autoPairing;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginDevice"/> class for offline device,
        /// by retrieving the needed device information from the device identifier.
        /// </summary>
        /// <param name="id">
        /// Device identifier used to retrieve the needed device information.
        /// </param>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            // An offline instance has no HID device, queue or scanner. Every method guarded by the
            // disposal check returns early, and Dispose skips the null members.
            this.logger = IocContainer.Container.Resolve<ILogger>();

            this.logger.Write("LINK 370: Creating offline device plugin");

            this.Id = id;
            this.SerialNumber = id.SerialNumber;
            this.FirmwareVersion = id.FirmwareVersion;
            this.AudioName = string.Empty;
            this.SoftphoneInFocus = Guid.Empty;

            this.settings = IocContainer.Container.Resolve<ISettingsOffline>();

            this.logger.Write(string.Format("LINK 370: ProductName {0}, SerialNumber {1}, FirmwareVersion {2}", this.ProductName, this.SerialNumber, this.FirmwareVersion));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginDevice"/> class for device in update mode.
        /// </summary>
        /// <param name="id">Device identifier.</param>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            // An update-mode instance only reports that a firmware update can start. It has no
            // settings, HID device or scanner.
            this.logger = IocContainer.Container.Resolve<ILogger>();

            this.logger.Write("LINK 370: Creating device instance in update mode");

            this.Id = id;
            this.IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;
            this.AudioName = string.Empty;
            this.IsUsbConnected = true;
            this.SoftphoneInFocus = Guid.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginDevice"/> class,
        /// by retrieving the needed device information from the device identifier.
        /// </summary>
        /// <param name="id">Device identifier used to retrieve the needed device information.</param>
        public PluginDevice(UsbHidDeviceIdentifierEx id)
        {
            this.logger = IocContainer.Container.Resolve<ILogger>();

            this.logger.Write("LINK 370: Creating USB device instance");

            this.Id = id;
            this.deviceEventQueue = IocContainer.Container.Resolve<IWorkQueue>();
            this.IsUsbConnected = true;
            this.SoftphoneInFocus = Guid.Empty;

            var deviceInfo = new UsbHidDeviceInfo(
                id.VendorId,
                id.ProductId,
                id.ProductName,
                id.FirmwareVersion,
                id.SerialNumber,
                id.DeviceInstanceId);

            foreach (var tlc in id.TopLevelCollections)
            {
                var tlcInfo = new UsbHidDeviceInterfaceInfo
                {
                    VendorId = tlc.VendorId,
                    ProductId = tlc.ProductId,
                    DevicePath = tlc.DevicePath,
                    FirmwareVersion = tlc.FirmwareVersion,
                    MainUsagePage = tlc.MainUsagePage,
                    MainUsagePageName = tlc.MainUsagePageName,
                    SerialNumber = tlc.SerialNumber,
                    ParentDeviceInstanceId = tlc.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = tlc.ParentParentDeviceInstanceId
                };

                deviceInfo.AddTopLevelCollection(tlcInfo);
            }

            // deviceInfo is disposed whether resolving the HID device succeeds or throws.
            try
            {
                this.usbHidDevice =
                    IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), deviceInfo));
            }
            finally
            {
                deviceInfo.Dispose();
            }

            // The first top-level collection on usage page 0xFF00 carries the button input and
            // output used below. A device without one is rejected with ArgumentException.
            this.gnTopLevelCollection =
                (from x in this.usbHidDevice.TopLevelCollections
                 where x.MainUsagePage == 0xFF00
                 select x).FirstOrDefault();
            if (this.gnTopLevelCollection == null)
            {
                throw new ArgumentException("The HID device has no GN telephony support");
            }

            this.gnTopLevelCollection.ButtonInputReceived += this.OnButtonInputReceived;

            this.gnProtocol =
                IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), this.usbHidDevice));

            // The attach event and the 50 ms pause come before the first identity read. The reads
            // below are the first requests sent to the device.
            GnpDeviceAttachEvent.SendEvent(this.gnProtocol, this.gnpDestinationAddress);
            Thread.Sleep(50);

            // Only the first 12 characters of the identity string are kept. Anything shorter, or a
            // prefix made of a single repeated character, yields an empty result. In that case
            // SerialNumber stays unset and SupportsSerialNumber stays false.
            var readRealSerialNumber = GetRealSerialNumber(GnpIdentId.Read(this.gnProtocol, this.gnpDestinationAddress), SERIAL_NUMBER_LENGTH);
            if (string.IsNullOrEmpty(readRealSerialNumber) == false)
            {
                this.SupportsSerialNumber = true;
                this.SerialNumber = readRealSerialNumber;
            }

            this.FirmwareVersion = GnpIdentVersion.Read(this.gnProtocol, this.gnpDestinationAddress);
            this.AudioName = GnpIdentAudioName.Read(this.gnProtocol, this.gnpDestinationAddress);
            this.HasAudioName = !string.IsNullOrEmpty(this.AudioName);

            // The settings object talks to the same protocol instance and destination address as
            // this class.
            this.settings =
                IocContainer.Container.Resolve<ISettingsLink370>(
                    new TypedParameter(typeof(DeviceIdentifier), id),
                    new TypedParameter(typeof(IUsbHidDevice), this.usbHidDevice),
                    new TypedParameter(typeof(IGnProtocol), this.gnProtocol),
                    new TypedParameter(typeof(byte), this.gnpDestinationAddress));

            // ParentDongleInfo reads SerialNumber, so the scanner must be created after the serial
            // number is read. The scanner shares devicePluginLock and the event queue with this
            // instance, so its work is serialized with the handlers here.
            this.BluetoothDeviceScanner = IocContainer.Container.Resolve<IBluetoothDeviceScannerFeature>(
                                                      new TypedParameter(typeof(IGnProtocol), this.gnProtocol),
                                                      new TypedParameter(typeof(object), this.devicePluginLock),
                                                      new TypedParameter(typeof(IWorkQueue), this.deviceEventQueue),
                                                      new TypedParameter(
                                                          typeof(ParentDongleInfo),
                                                          new ParentDongleInfo { SerialNumber = SerialNumber, Name = ProductName }),
                                                      new TypedParameter(typeof(UsbHidDeviceIdentifierEx), this.Id));

            this.BluetoothDeviceScanner.PairedDeviceConnectionStateChanged += OnPairedDeviceConnectionStateChanged;
            this.BluetoothDeviceScanner.DevicePaired += OnDevicePaired;

            // Both updates must follow the scanner's creation, because
            // UpdateCanSetCommunicationAndAudioLink reads its pairing list. AutoPairing falls back
            // to false if the read fails.
            this.UpdateAutoPairingProperty();
            this.UpdateCanSetCommunicationAndAudioLink();

            // The queue is started only after every field the queued handlers read has been set.
            this.deviceEventQueue.Start();
        }

        /// <summary>
        /// This method is executed when device is paired
        /// </summary>
        /// <param name="sender"> sender </param>
        /// <param name="deviceInfo"> DeviceInfo </param>
        private void OnPairedDeviceConnectionStateChanged(object sender, BluetoothDeviceInfo deviceInfo)
        {
            this.logger.Write("LINK 370: OnPairedDeviceConnectionStateChanged");
            // The handler is queued and runs under devicePluginLock. The disposal check drops
            // events that arrive after Dispose.
            Action handler = () =>
            {
                lock (this.devicePluginLock)
                {
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: OnPairedDeviceConnectionStateChanged - Device disposed");
                        return;
                    }

                    this.UpdateCanSetCommunicationAndAudioLink();

                    this.NotifyPropertyChanged("CommunicationLink");
                    this.NotifyPropertyChanged("AudioLink");
                }
            };

            this.deviceEventQueue.AddWork(handler);
        }

        /// <summary>
        /// This method is executed when device is paired
        /// </summary>
        /// <param name="sender"> sender </param>
        /// <param name="deviceInfo"> DeviceInfo </param>
        private void OnDevicePaired(object sender, BluetoothDeviceInfo deviceInfo)
        {
            this.logger.Write("LINK 370: OnDevicePaired");
            // The same queued and locked pattern as the connection-state handler, and it
            // recomputes the same properties.
            Action handler = () =>
            {
                lock (this.devicePluginLock)
                {
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: OnDevicePaired - Device disposed");
                        return;
                    }

                    this.UpdateCanSetCommunicationAndAudioLink();

                    this.NotifyPropertyChanged("CommunicationLink");
                    this.NotifyPropertyChanged("AudioLink");
                }
            };

            this.deviceEventQueue.AddWork(handler);
        }

        private void OnButtonInputReceived(object sender, HidButtonInputEventArgs e)
        {
            this.logger.Write("LINK 370: OnButtonInputReceived");
            // The handler is queued on the event queue and runs under devicePluginLock. Dispose
            // clears usbHidDevice under the same lock, so the null check drops events that are
            // queued after disposal.
            Action handler = () =>
            {
                lock (this.devicePluginLock)
                {
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: OnButtonInputReceived - Device disposed");
                        return;
                    }

                    var usagePage = e.UsageInfo.UsagePage;
                    // Inputs on any other usage page are ignored.
                    if (usagePage != 0xFF30)
                    {
                        return;
                    }

                    switch (e.UsageInfo.Usage)
                    {
                        case USAGE_LED_ONLINE:
                            bool value = e.Value;
                            // The state changes and is announced only when the reported value
                            // differs from the cached one, so repeated reports raise no extra
                            // notifications.
                            if (this.audioLink != value)
                            {
                                this.audioLink = value;
                                this.UpdateCanSetCommunicationAndAudioLink();

                                this.NotifyPropertyChanged("AudioLink");
                            }

                            break;

                        case LED_PSEUDO_OFF_HOOK:
                            bool value2 = e.Value;
                            if (this.communicationLink != value2)
                            {
                                this.communicationLink = value2;
                                this.UpdateCanSetCommunicationAndAudioLink();

                                this.NotifyPropertyChanged("CommunicationLink");
                            }

                            break;

                        case 0x97:
                            // Only the busy state is stored. When the line becomes free while the
                            // audio link was opened by the user, the audio link output is driven
                            // on again.
                            this.isLineBusy = e.Value;

                            if (!this.isLineBusy && this.audioLinkOpenedManually)
                            {
                                this.SetAudioLinkState(true);
                            }

                            this.UpdateCanSetCommunicationAndAudioLink();

                            break;
                    }
                }
            };

            this.deviceEventQueue.AddWork(handler);
        }

        /// <summary>
        /// Occurs when an exception is thrown on the worker thread. The ChangeHandler will be passed a
        /// Exception, plus a flag indicating if the device is removed from the system because of this
        /// exception.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the unique identifier of the device, used to distinguish devices
        /// from each other.
        /// </summary>
        /// <value>
        /// The device identifier of this Fenlario device.
        /// </value>
        public DeviceIdentifier Id { get; }

        /// <summary>
        /// Gets a value indicating whether the device supports connecting using USB.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device supports connecting using USB; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsUsbConnection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device is connected using USB.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device is connected using USB; otherwise, <c>false</c>.
        /// </value>
        public bool IsUsbConnected { get; }

        /// <summary>
        /// Gets a value indicating whether the device supports connecting using Bluetooth.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device supports connecting using Bluetooth; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsBluetoothConnection
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device is connected using Bluetooth.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device is connected using Bluetooth; otherwise, <c>false</c>.
        /// </value>
        public bool IsBluetoothConnected
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the product name of the device.
        /// </summary>
        /// <value>
        /// The name of device's product name.
        /// </value>
        public string ProductName
        {
            get
            {
                return PRODUCT_NAME;
            }
        }

        /// <summary>
        /// Gets the full-size image containing a visualization of this device type.
        /// </summary>
        /// <value>
        /// The full-size image of the device.
        /// </value>
        public Uri FullSizeImageUri
        {
            get
            {
                return new Uri(IMAGE);
            }
        }

        /// <summary>
        /// Gets the thumbnail image containing a visualization of this device type.
        /// </summary>
        /// <value>
        /// The full-size image of the device.
        /// </value>
        public Uri ThumbnailImageUri
        {
            get
            {
                return new Uri(THUMBNAIL);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device has an audio name. It is needed to
        /// differentiate between device types on the same devices (e.g. Fenlario BIZ 2400 Duo USB MS,
        /// Fenlario BIZ 2400 Mono USB MS or Fenlario BIZ 2400 Mono QD USB MS).
        /// </summary>
        /// <value>
        /// <c>true</c> if the device has audio name; otherwise, <c>false</c>.
        /// </value>
        public bool HasAudioName { get; }

        /// <summary>
        /// Gets the audio name that can be used to disambiguate between different devices of the same type.
        /// If the device has no audio name (e.g. Fenlario SUPREME MS), string.Empty is used instead.
        /// The audio name will follow the "normal" device name (e.g. Fenlario BIZ 2400 USB MS).
        /// </summary>
        /// <value>
        /// Name of the audio.
        /// </value>
        public string AudioName { get; }

        /// <summary>
        /// Gets a value indicating whether the device supports reading firmware version.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device supports reading firmware version; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the firmware version of the device.
        /// </summary>
        /// <value>
        /// The firmware version.
        /// </value>
        public Version FirmwareVersion { get; }

        /// <summary>
        /// Gets a value indicating whether the device supports integration with Softphone.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device supports integration with Softphone; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsSoftphoneIntegration
        {
            get
            {
                // BIZ 2400MS supports both USB and Bluetooth (example of vice versa is USB vs Bluetooth on Link 300 Bluetooth module)
                // but Link 370 does not exist on Bluetooth so we use USB-only ctrl device here, but Softphone pattern still merges USB and Bluetooth devices
                return this.usbHidDevice != null;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device supports reading a serial number.
        /// </summary>
        /// <value>
        /// <c>true</c> if the device supports serial number; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsSerialNumber { get; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string SerialNumber { get; }

        /// <summary>
        /// Gets the device settings.
        /// </summary>
        /// <value>
        /// The device settings.
        /// </value>
        public IDevicePluginSettings Settings
        {
            get { return this.settings; }
        }

        /// <summary>
        /// Disposes of this object. Frees any USB HID connections and stops listening for changes.
        /// </summary>
        public void Dispose()
        {
            // The queue is stopped first so that no queued handler runs against disposed objects.
            // Event handlers are detached before each source is disposed. The offline and
            // update-mode instances reach here with null queue, scanner and device, which these
            // checks skip.
            lock (this.devicePluginLock)
            {
                this.deviceEventQueue?.Stop();

                if (this.BluetoothDeviceScanner != null)
                {
                    this.BluetoothDeviceScanner.PairedDeviceConnectionStateChanged -= OnPairedDeviceConnectionStateChanged;
                    this.BluetoothDeviceScanner.DevicePaired -= OnDevicePaired;
                    this.BluetoothDeviceScanner.Dispose();
                }

                if (this.usbHidDevice != null)
                {
                    this.gnTopLevelCollection.ButtonInputReceived -= this.OnButtonInputReceived;
                    this.usbHidDevice.Dispose();
                    this.usbHidDevice = null;
                }

                if (this.gnProtocol != null)
                {
                    this.gnProtocol.Dispose();
                    this.gnProtocol = null;
                }
            }
        }

        /// <summary>
        /// Updates the settings from device.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: UpdateSettingsFromDevice - Device disposed");
                    return;
                }

                this.settings.UpdateSettingsFromDevice();
                // The setter raises SoftphoneInFocus only when the value differs.
                this.SoftphoneInFocus = this.settings.SoftphoneInFocus;

                // Both controls follow the same setting.
                this.ShowCommunicationLinkControl = this.settings.EnableCommunicationLinkControl;
                this.ShowAudioLinkControl = this.settings.EnableCommunicationLinkControl;

                this.NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Set changes to device settings, stored inside the plugin.
        /// </summary>
        /// <param name="id">The unique identifier for the changed setting.</param>
        /// <param name="newValue">The new value for the setting.</param>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: SetSetting - Device disposed");
                    return;
                }

                this.settings.SetSetting(id, newValue);

                this.NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Applies the changed settings to the device.
        /// </summary>
        public void ApplySettings()
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: ApplySettings - Device disposed");
                    return;
                }

                this.settings.ApplySettings();
                this.SoftphoneInFocus = this.settings.SoftphoneInFocus;
                // Both controls follow the same setting, as in UpdateSettingsFromDevice.
                this.ShowCommunicationLinkControl = this.settings.EnableCommunicationLinkControl;
                this.ShowAudioLinkControl = this.settings.EnableCommunicationLinkControl;

                this.NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Returns true if there are unsaved setting changes.
        /// </summary>
        /// <returns>True if there are unsaved setting changes.</returns>
        public bool HasUnsavedChanges()
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: HasUnsavedChanges - Device disposed");
                    // A disposed device reports no unsaved changes.
                    return false;
                }

                return this.settings.HasUnsavedChanges();
            }
        }

        /// <summary>
        /// Calls the command with the given unique identifier.
        /// </summary>
        /// <param name="id">Unique identifier for the changed setting.</param>
        public void Invoke(Guid id)
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: Invoke - Device disposed");
                    return;
                }

                this.settings.Invoke(id);
                this.NotifyPropertyChanged("Settings");
            }
        }

        /// <summary>
        /// Gets a value indicating whether resetting device settings to default values is supported.
        /// </summary>
        /// <value>
        /// <c>true</c> if resetting device settings to default values is supported; otherwise, <c>false</c>.
        /// </value>
        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return this.settings != null && this.settings.SupportsResetSettingsToDefaultValues;
            }
        }

        /// <summary>
        /// Reset the device settings to default values.
        /// <exception cref="DevicePluginInterface.NotSupportedException"/>
        /// </summary>
        public void ResetSettingsToDefaultValues()
        {
            lock (this.devicePluginLock)
            {
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: ResetSettingsToDefaultValues - Device disposed");
                    return;
                }

                this.settings.ResetSettingsToDefaultValues();
            }
        }

        /// <summary>
        /// Simulate a forgotten password, by clearing the device password.
        /// <exception cref="DevicePluginInterface.NotSupportedException"/>
        /// </summary>
        public void ResetDevicePassword()
        {
            lock (this.devicePluginLock)
            {
                try
                {
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: ResetDevicePassword - Device disposed");
                        return;
                    }

                    // Failures are logged and swallowed, so the caller cannot tell whether the
                    // password was cleared.
                    GnpConfigLoginPassword.Clear(this.gnProtocol, this.gnpDestinationAddress);
                }
                catch (Exception exResetDevicePassword)
                {
                    this.logger.Write("LINK 370: ResetDevicePassword exception:" + exResetDevicePassword.Message);
                }
            }
        }

        /// <summary>
        /// A list of known softphones. Typically used for representation the active softphone settings.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (this.devicePluginLock)
                {
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: AvailableSoftphones - Device disposed");
                        return;
                    }

                    // The list is handed to the settings object. Calls after disposal are ignored.
                    this.settings.AvailableSoftphones = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the unique ID of the softphone that is currently in focus. Device specific buttons
        /// will be redirected to this softphone.
        /// A value of Guid(0...0) means that button events are being rerouted.
        /// </summary>
        public Guid SoftphoneInFocus
        {
            get { return this.softphoneInFocus; }

            set
            {
                // Notifies only on an actual change.
                if (this.softphoneInFocus != value)
                {
                    this.softphoneInFocus = value;
                    this.NotifyPropertyChanged("SoftphoneInFocus");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is busy.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy { get; }

        /// <summary>
        /// Protected settings. Uses the parameter protected mechanism for hiding/promoting MMI entries.
        /// </summary>
        public List<int> ProtectedParameterIds
        {
            set
            {
                if (this.settings != null)
                {
                    this.settings.ProtectedParameterIds = value;
                }
            }
        }

        /// <summary>
        /// Handles general plugin property's changes and refreshes UI.
        /// </summary>
        /// <param name="propertyName">
        /// Changed property name.
        /// </param>
        internal void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied once, so a subscriber removed concurrently does not cause a
            // null invocation.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            var realSerialNumber = string.Empty;

            // Example: a 15-character input gives its first 12 characters. An 11-character input
            // gives string.Empty.
            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                var s = serialNumber.Substring(0, realSerialNumberLength);
                // A prefix of one character repeated twelve times is not accepted as a serial
                // number.
                if (s.Distinct().Count() != 1)
                {
                    realSerialNumber = s;
                }
            }

            return realSerialNumber;
        }

        /// <summary>
        /// Gnp command 0x0D with sub command 0x30.
        /// </summary>
        /// <param name="targetBluetoothAddress">Target's bluetooth Address</param>
        /// <param name="blePairing">BLE - must be true, because target has to be a BLE device</param>
        public void PairAddress(string targetBluetoothAddress, bool blePairing)
        {
            try
            {
                this.logger.Write($"LINK 370: PairAddress - targetBluetoothAddress = {targetBluetoothAddress}");

                // An address that is null, empty or not 12 characters long is logged and ignored
                // without an exception. Exceptions from conversion or sending are logged and
                // rethrown.
                if (!string.IsNullOrEmpty(targetBluetoothAddress) && targetBluetoothAddress.Length == SERIAL_NUMBER_LENGTH)
                {
                    // Payload layout: byte 0 is sub command 0x30, byte 1 is 0x0D for BLE or 0x0C
                    // otherwise, and bytes 2 to 7 are the six converted address bytes in the order
                    // ConversionHelper returns them.
                    var payload = new Byte[8];
                    payload[0] = 0x30;

                    // (other possibility would be 0x0C for dual, but dual is not supported by Link370)
                    payload[1] = blePairing ? (byte)(0x0D) : (byte)(0x0C);

                    var byteArray = ConversionHelper.StringToByteArray(targetBluetoothAddress);

                    if (byteArray != null && byteArray.Length == 6)
                    {
                        Array.Copy(byteArray, 0, payload, 2, 6);

                        var packet = new GnpPacket
                        {
                            Command = 0x0D,
                            DestinationAddress = this.gnpDestinationAddress,
                            Type = GnpPacket.PacketType.Set,
                            Data = payload,
                        };

                        this.logger.Write($"LINK 370: Send PairAddress - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(packet.Data).Replace("-", "")}");

                        // The lock is held only for the send. Payload building and logging happen
                        // outside it.
                        lock (this.devicePluginLock)
                        {
                            if (this.usbHidDevice == null)
                            {
                                this.logger.Write("LINK 370: PairAddress - Device disposed");
                                return;
                            }

                            this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(packet);
                            return;
                        }
                    }

                    this.logger.Write($"LINK 370: PairAddress - invalid serial number length");
                    return;
                }

                this.logger.Write($"LINK 370: PairAddress - invalid data length");
                return;
            }
            catch (Exception pairExc)
            {
                this.logger.Write($"LINK 370: PairAddress Exception = {pairExc.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gnp command 0x0D with sub command 0x2A.
        /// </summary>
        /// <param name="bluetoothAddress">Target's bluetoothAddress</param>
        public void DeletePairingListRecord(string bluetoothAddress)
        {
            try
            {
                this.logger.Write($"LINK 370: DeletePairingListRecord - Bluetooth address = {bluetoothAddress}");

                if (!string.IsNullOrEmpty(bluetoothAddress) && bluetoothAddress.Length == SERIAL_NUMBER_LENGTH)
                {
                    var index = new byte[2];

                    // Walks the pairing list as a chain that starts at index 00 00 and ends when
                    // the next index is FF FF. next is reset to FF FF before every read, so a read
                    // that leaves it untouched ends the walk after that record. Only the first
                    // record whose address string matches exactly is deleted.
                    while (index[0] != 0xFF || index[1] != 0xFF)
                    {
                        var next = new byte[2] { 0xFF, 0xFF };

                        // If the scanner does not expose the internal interface, nothing is read
                        // or deleted and no log line is written.
                        var scanner = this.BluetoothDeviceScanner as IBluetoothDeviceScannerInternal;
                        if (scanner == null)
                        {
                            return;
                        }

                        var record = scanner.ReadPairingListRecord(index, next);

                        if (record != null && bluetoothAddress == record.BluetoothAddress)
                        {
                            this.logger.Write($"LINK 370: DeletePairingListRecord - GNP_DEVICE_DELETE_DB_RECORD - index[0] = {index[0]}, index[1] = {index[1]}");

                            // The first data byte is the sub command, whose value 0x2A comes from
                            // USAGE_LED_ONLINE. It is followed by the two index bytes of the
                            // matching record.
                            GnpPacket packet = new GnpPacket
                            {
                                Command = 0x0D,
                                DestinationAddress = this.gnpDestinationAddress,
                                Type = GnpPacket.PacketType.Set,
                                Data = new byte[3] { USAGE_LED_ONLINE, index[0], index[1] }
                            };

                            this.logger.Write($"LINK 370: Send DeletePairingListRecord - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(packet.Data).Replace("-", "")}");

                            lock (this.devicePluginLock)
                            {
                                if (this.usbHidDevice == null)
                                {
                                    this.logger.Write("LINK 370: DeletePairingListRecord - Device disposed");
                                    return;
                                }

                                this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(packet);
                            }

                            return;
                        }

                        index[0] = next[0];
                        index[1] = next[1];
                    }

                    return;
                }

                this.logger.Write($"LINK 370: DeletePairingListRecord - invalid data length");
                return;
            }
            catch (Exception deleteExc)
            {
                this.logger.Write($"LINK 370: DeletePairingListRecord Exception = {deleteExc.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gnp command 0x0D with sub command 0x24.
        /// </summary>
        /// <param name="bluetoothAddress">BluetoothAddress of the device to be connected to BASE</param>
        /// <param name="bleConnection">BLE - true for BLE, false for HFP and A2DP (BLE is not accessible by API and thus would not be used)</param>
        public void ConnectAddress(string bluetoothAddress, bool bleConnection)
        {
            try
            {
                this.logger.Write($"LINK 370: ConnectAddress - Bluetooth address = {bluetoothAddress}, bleConnection = {bleConnection}");

                if (!string.IsNullOrEmpty(bluetoothAddress) && bluetoothAddress.Length == SERIAL_NUMBER_LENGTH)
                {
                    // Payload layout: byte 0 is sub command 0x24, byte 1 is 1 for BLE or 0
                    // otherwise, and bytes 2 to 7 are the six address bytes.
                    var payload = new Byte[8];
                    payload[0] = 0x24;

                    payload[1] = bleConnection ? (byte)(0x01) : (byte)(0x00);

                    var byteArray = ConversionHelper.StringToByteArray(bluetoothAddress);

                    if (byteArray != null && byteArray.Length == 6)
                    {
                        Array.Copy(byteArray, 0, payload, 2, 6);

                        var packet = new GnpPacket
                        {
                            Command = 0x0D,
                            DestinationAddress = this.gnpDestinationAddress,
                            Type = GnpPacket.PacketType.Set,
                            Data = payload,
                        };

                        this.logger.Write($"LINK 370: ConnectAddress - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(packet.Data).Replace("-", "")}");

                        lock (this.devicePluginLock)
                        {
                            if (this.usbHidDevice == null)
                            {
                                this.logger.Write("LINK 370: ConnectAddress - Device disposed");
                                return;
                            }

                            this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(packet);
                        }

                        return;
                    }

                    this.logger.Write($"LINK 370: ConnectAddress - invalid serial number length");
                    return;
                }

                this.logger.Write($"LINK 370: ConnectAddress - invalid data length");
                return;
            }
            catch (Exception connectExc)
            {
                this.logger.Write($"LINK 370: ConnectAddress Exception = {connectExc.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gnp command 0x0D with sub command 0x25.
        /// </summary>
        /// <param name="bluetoothAddress">BluetoothAddress of the device to be disconnected from BASE</param>
        /// <param name="bleConnection">BLE - true for BLE, false for HFP and A2DP (BLE is not accessible by API and thus would not be used)</param>
        public void DisconnectAddress(string bluetoothAddress, bool bleConnection, byte gnpAddress)
        {
            try
            {
                this.logger.Write($"LINK 370: DisconnectAddress - Bluetooth address = {bluetoothAddress}, bleConnection = {bleConnection}, gnpDestinationAddress = {this.gnpDestinationAddress}");

                if (!string.IsNullOrEmpty(bluetoothAddress) && bluetoothAddress.Length == SERIAL_NUMBER_LENGTH)
                {
                    // Payload layout: byte 0 is sub command 0x25, byte 1 is 1 for BLE or 0
                    // otherwise, and bytes 2 to 7 are the six address bytes. The packet goes to
                    // gnpDestinationAddress.
                    var payload = new Byte[8];
                    payload[0] = 0x25;

                    payload[1] = bleConnection ? (byte)(0x01) : (byte)(0x00);

                    var byteArray = ConversionHelper.StringToByteArray(bluetoothAddress);

                    if (byteArray != null && byteArray.Length == 6)
                    {
                        Array.Copy(byteArray, 0, payload, 2, 6);

                        // The packet always uses gnpDestinationAddress.
                        var packet = new GnpPacket
                        {
                            Command = 0x0D,
                            DestinationAddress = this.gnpDestinationAddress,
                            Type = GnpPacket.PacketType.Set,
                            Data = payload,
                        };

                        this.logger.Write($"LINK 370: DisconnectAddress - Raw - Main cmd = 0x0D, Data (including sub command) = {BitConverter.ToString(packet.Data).Replace("-", "")} , gnpDestinationAddress = {this.gnpDestinationAddress}");

                        lock (this.devicePluginLock)
                        {
                            if (this.usbHidDevice == null)
                            {
                                this.logger.Write("LINK 370: DisconnectAddress - Device disposed");
                                return;
                            }

                            this.gnProtocol.SendGnProtocolPacketAndWaitForResponse(packet);

                            this.logger.Write($"LINK 370: DisconnectAddress - Bluetooth address = {bluetoothAddress} Disconnected");
                        }

                        return;
                    }

                    this.logger.Write($"LINK 370: DisconnectAddress - invalid serial number length");
                    return;
                }

                this.logger.Write($"LINK 370: DisconnectAddress - invalid data length");
                return;
            }
            catch (Exception disconnectExc)
            {
                this.logger.Write($"LINK 370: DisconnectAddress Exception = {disconnectExc.Message}");
                throw;
            }
        }

        public bool SupportsBluetoothDeviceScanner => true;

        public IBluetoothDeviceScannerFeature BluetoothDeviceScanner { get; }

        public bool SupportsPairAddress => true;

        public bool CanPairAddress => true;

        public bool SupportsDeletePairingListRecord => true;

        public bool CanDeletePairingListRecord => true;

        public bool SupportsConnectAddress => true;

        public bool CanConnectAddress => true;

        public bool SupportsDisconnectAddress => true;

        public bool CanDisconnectAddress => true;

        public bool ShowCommunicationLinkControl
        {
            get { return this.showCommunicationLinkControl; }

            internal set
            {
                this.showCommunicationLinkControl = value;
                this.NotifyPropertyChanged("ShowCommunicationLinkControl");
            }
        }

        public bool CanSetCommunicationLink
        {
            get { return this.canSetCommunicationLink; }

            private set
            {
                this.canSetCommunicationLink = value;
                this.NotifyPropertyChanged("CanSetCommunicationLink");
            }
        }

        public bool CommunicationLink
        {
            get { return this.communicationLink; }

            // Only the HID output is written here, and only if the collection has that usage. The
            // cached communicationLink changes when the device reports the new state through
            // button input. Failures are logged, not rethrown.
            set
            {
                try
                {
                    lock (this.devicePluginLock)
                    {
                        if (this.usbHidDevice == null)
                        {
                            this.logger.Write("LINK 370: CommunicationLink - Device disposed");
                            return;
                        }

                        if (this.gnTopLevelCollection.HasUsage(
                            0xFF40,
                            LED_PSEUDO_OFF_HOOK,
                            UsageType.OutputReport,
                            ReportType.Output))
                        {
                            this.gnTopLevelCollection.SetHidButtonOutput(
                                0xFF40,
                                LED_PSEUDO_OFF_HOOK,
                                value);
                        }
                    }
                }
                catch (Exception e)
                {
                    this.logger.Write("LINK 370: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
                }
            }
        }

        public bool ShowAudioLinkControl
        {
            get { return this.showAudioLinkControl; }

            private set
            {
                this.showAudioLinkControl = value;
                this.NotifyPropertyChanged("ShowAudioLinkControl");
            }
        }

        public bool CanSetAudioLink
        {
            get { return this.canSetAudioLink; }

            private set
            {
                this.canSetAudioLink = value;
                this.NotifyPropertyChanged("CanSetAudioLink");
            }
        }

        public bool AudioLink
        {
            get { return this.audioLink; }

            // The cached value and the manual flag are set right after the output is written. A
            // later device report with the same value therefore raises no second notification.
            // Failures are logged, not rethrown.
            set
            {
                try
                {
                    lock (this.devicePluginLock)
                    {
                        if (this.usbHidDevice == null)
                        {
                            this.logger.Write("LINK 370: AudioLink - Device disposed");
                            return;
                        }

                        this.SetAudioLinkState(value);
                        // Remembers a user-opened audio link, so that it can be restored when the
                        // line is no longer busy.
                        this.audioLinkOpenedManually = value;

                        this.audioLink = value;
                        this.NotifyPropertyChanged("AudioLink");
                    }
                }
                catch (Exception e)
                {
                    this.logger.Write("LINK 370: AudioLink exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Callers must hold devicePluginLock and have checked for disposal. If the collection
        /// lacks the usage, the call does nothing.
        /// </summary>
        private void SetAudioLinkState(bool value)
        {
            if (this.gnTopLevelCollection.HasUsage(
                0xFF40,
                USAGE_LED_ONLINE,
                UsageType.OutputReport,
                ReportType.Output))
            {
                this.gnTopLevelCollection.SetHidButtonOutput(
                    0xFF40,
                    USAGE_LED_ONLINE,
                    value);
            }
        }

        #region firmwareupdatefeature
        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }

        /// <summary>
        /// URL used to check for newer firmware updates, where the device is connected via USB.
        /// </summary>
        public Uri FirmwareUpdateCheckUrl { get { return new Uri("https://updates.example/firmwareinfo_0976.xml"); } }

        /// <summary>
        /// Indicates whether a firmware update can be started.
        /// </summary>
        public bool CanStartFirmwareUpdate { get; }

        /// <summary>
        /// Indicates whether the device is currently in firmware update mode.
        /// </summary>
        public bool IsInFirmwareUpdateMode { get; }
        #endregion

        #region diagnosticsdatafeature
        /// <summary>
        /// Gets the diagnostics data.
        /// </summary>
        /// <value>
        /// The diagnostics data.
        /// </value>
        public List<string> DiagnosticsData
        {
            get
            {
                // return nothing, if device is connected via Bluetooth.
                if (this.IsUsbConnected == false)
                {
                    return null;
                }

                return this.GetPanicLogData();
            }
        }

        private List<string> GetPanicLogData()
        {
            List<string> panicData = new List<string>();

            lock (this.devicePluginLock)
            {
                // Check for disposed device before using the device.
                if (this.usbHidDevice == null)
                {
                    this.logger.Write("LINK 370: GetPanicLogData - Device disposed");
                    // A disposed device yields an empty list, without the trailing empty line.
                    return panicData;
                }

                // Read panic data
                try
                {
                    byte[] data = GnpConfigPanic.Read(this.gnProtocol, this.gnpDestinationAddress);
                    // The panic block must hold at least 20 bytes, because five 32-bit values are
                    // read at offsets 0, 4, 8, 12 and 16. A shorter block throws inside this try.
                    // The exception is only logged, and the caller gets the lines added so far
                    // plus the trailing empty line.
                    int total = BitConverter.ToInt32(data, 0);

                    // total is the first 32-bit value of the block. Zero yields a single "No
                    // dongle error codes" line instead of the list.
                    if (total == 0)
                    {
                        panicData.Add("No dongle error codes");
                    }
                    else
                    {
                        panicData.Add(string.Empty);
                        panicData.Add("Dongle error codes:");
                        panicData.Add("--------------------");

                        for (int i = 0; i < 5; ++i)
                        {
                            int code = BitConverter.ToInt32(data, i * 4);
                            // Each code is printed as eight upper-case hex digits. Example: a code
                            // of 255 at position 0 gives "0: 0x000000FF".
                            panicData.Add(string.Format("{0}: 0x{1:X08}", i, code));
                        }

                        panicData.Add("Total error codes: " + total);
                    }
                }
                catch (Exception e)
                {
                    this.logger.Write("LINK 370: GetPanicLogData exception: " + e);
                }

                // The trailing empty line is added after success and after a logged failure alike.
                panicData.Add(string.Empty);
                return panicData;
            }
        }
        #endregion

        private void UpdateCanSetCommunicationAndAudioLink()
        {
            // && binds tighter than ||. Both controls are disabled when the line is busy and no
            // communication link is open, or when no headset in the pairing list is connected. An
            // empty pairing list counts as none connected, because All is true for an empty
            // sequence. Otherwise the communication link can always be set, and the audio link
            // only while the communication link is off. Example: busy line, communication link on,
            // one connected headset gives CanSetCommunicationLink true and CanSetAudioLink false.
            if (this.isLineBusy && !this.CommunicationLink || this.BluetoothDeviceScanner.PairingList.All(d => d.ConnectionInfo.ConnectionState != BluetoothConnectionState.Connected))
            {
                this.CanSetCommunicationLink = false;
                this.CanSetAudioLink = false;
            }
            else
            {
                this.CanSetCommunicationLink = true;
                this.CanSetAudioLink = !this.CommunicationLink;
            }

            this.logger.Write(string.Format("LINK 370: CanSetCommunicationLink {0}", this.CanSetCommunicationLink));
        }

        /// <summary>
        /// Reads whether AutoPairing is enabled.
        /// </summary>
        private void UpdateAutoPairingProperty()
        {
            this.logger.Write("LINK 370: UpdateAutoPairingProperty()");
            try
            {
                // A failed read leaves AutoPairing false. The change is announced even when the
                // value is unchanged.
                this.autoPairing = GnpConfigAutoPairing.Read(this.gnProtocol, this.gnpDestinationAddress);
            }
            catch (Exception)
            {
                this.autoPairing = false;
            }

            this.logger.Write($"LINK 370: AutoPairing = {this.autoPairing}");

            this.NotifyPropertyChanged("AutoPairing");
        }

        public void EnterPairingMode()
        {
            // No default implementation
        }

        public void ClearPairingList()
        {
            this.logger.Write("LINK 370: Entering ClearPairingList()");

            try
            {
                lock (this.devicePluginLock)
                {
                    // Check for disposed device before using the device.
                    if (this.usbHidDevice == null)
                    {
                        this.logger.Write("LINK 370: PairAddress - Device disposed");
                        return;
                    }

                    // Exceptions are logged and rethrown to the caller.
                    GnpBtProdTestPairingListResetCmd.Write(this.gnProtocol, this.gnpDestinationAddress);
                }
            }
            catch (Exception)
            {
                this.logger.Write("LINK 370: Error in ClearPairingList()");
                throw;
            }
        }

        public void BluetoothConnect()
        {
            // No default implementation
        }

        public void BluetoothDisconnect()
        {
            // No default implementation
        }

        public bool SupportsEnterPairingMode => false;

        public bool CanEnterPairingMode => false;

        public bool SupportsClearPairingList => true;

        /// <summary>
        /// True only when the identifier is a UsbHidDeviceIdentifier or a type derived from it.
        /// </summary>
        public bool CanClearPairingList => this.Id is UsbHidDeviceIdentifier;

        public bool SupportsAutoPairing => true;

        public bool CanSetAutoPairing => this.Id is UsbHidDeviceIdentifier;

        public bool AutoPairing
        {
            get
            {
                return this.autoPairing;
            }

            set
            {
                try
                {
                    lock (this.devicePluginLock)
                    {
                        // Check for disposed device before using the device.
                        if (this.usbHidDevice == null)
                        {
                            this.logger.Write("LINK 370: AutoPairing - Device disposed");
                            return;
                        }

                        // The value is read back after the write, so AutoPairing reflects what the
                        // device reports. Unlike the link setters, failures are rethrown.
                        GnpConfigAutoPairing.Write(this.gnProtocol, this.gnpDestinationAddress, value);
                        this.UpdateAutoPairingProperty();
                    }
                }
                catch (Exception e)
                {
                    this.logger.Write("LINK 370: Set ENABLE_AUTO_PAIRING exception: " + e.Message);
                    throw;
                }
            }
        }

        public bool SupportsBluetoothConnect => false;

        public bool CanBluetoothConnect => false;

        public bool SupportsBluetoothDisconnect => false;

        public bool CanBluetoothDisconnect => false;
        public bool SupportsChildDevices { get => false; }
        public bool IsChildConnected { get => false; }

    }
}
