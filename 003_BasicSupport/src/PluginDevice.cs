namespace BasicSupport
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// Contains plugin entry point from the integration application as well as device related information.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, IDisposable, INotifyPropertyChanged
    {
        #region Product information

        /// <summary>
        /// The image constants point to resources in the BasicSupport_Part assembly. The 380x380
        /// files feed FullSizeImageUri and the 80x80 files feed ThumbnailImageUri.
        /// </summary>
        private const string LINK44_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/LINK44_380x380.png";
        private const string LINK44_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/LINK44_80x80.png";
        private const string LINK44_PRODUCT_NAME = "Fenlario LINK 44";
        private const string A330_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/A330_380x380.png";
        private const string A330_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/A330_80x80.png";
        private const string A330_PRODUCT_NAME = "Fenlario A330";
        private const string A335_PRODUCT_NAME = "Fenlario A335w";
        private const string BIZ360_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/BIZ360_380x380.png";
        private const string BIZ360_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/BIZ360_80x80.png";
        private const string BIZ360_PRODUCT_NAME = "Fenlario BIZ 360";
        private const string BIZ620_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/BIZ620_380x380.png";
        private const string BIZ620_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/BIZ620_80x80.png";
        private const string BIZ620_PRODUCT_NAME = "Fenlario BIZ 620";
        private const string GN1900_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/GN1900_380x380.png";
        private const string GN1900_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/GN1900_80x80.png";
        private const string GN1900_PRODUCT_NAME = "Fenlario GN1900";
        /// <summary>
        /// The audio names differ from the display names and are kept as separate constants for
        /// that reason.
        /// </summary>
        private const string GN1900_AUDIO_NAME = "GN 1900 USB";
        private const string GN2100_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/GN2100_380x380.png";
        private const string GN2100_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/GN2100_80x80.png";
        private const string GN2100_PRODUCT_NAME = "Fenlario GN2100";
        private const string GN2100_AUDIO_NAME = "GN 2100";
        private const string GN8120_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/GN8120_380x380.png";
        private const string GN8120_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/GN8120_80x80.png";
        private const string GN8120_PRODUCT_NAME = "Fenlario GN8120";
        private const string GN8120_AUDIO_NAME = "GN 8120 USB";
        private const string GN9330_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/GN9330_380x380.png";
        private const string GN9330_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/GN9330_80x80.png";
        private const string GN9330_PRODUCT_NAME = "Fenlario GN9330";
        private const string GN9330_AUDIO_NAME = "GN 9330";
        private const string GN9350_IMAGE = "pack://application:,,,/BasicSupport_Part;component/Resources/GN9350_380x380.png";
        private const string GN9350_THUMBNAIL = "pack://application:,,,/BasicSupport_Part;component/Resources/GN9350_80x80.png";
        private const string GN9350_PRODUCT_NAME = "Fenlario GN9350";
        private const string GN9350_AUDIO_NAME = "GN 9350";

        #endregion

        /// <summary>
        /// This holds the device's settings behind the Settings property, and the settings methods
        /// on this class forward to it.
        /// </summary>
        private readonly SettingsBase settings;

        #region Event handlers

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        #endregion // Event handlers

        #region ID

        /// <summary>
        /// Gets a value representing this specific product within the integration application
        /// running on the current process
        /// </summary>
        public DeviceIdentifier Id { get; private set;  }

        #endregion // ID

        #region Basic device information:

        /// <summary>
        /// Gets the device ProductName - having a device of each
        /// type connected simultaneously shall produce separate unique identifiers.
        /// </summary>
        public string ProductName { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the device supports an AudioName, like the named audio endpoints
        /// exposed by most Fenlario devices - Use 'AudioName' to determine the
        /// correct value. This indicator is used if a client device driver exposes multiple endpoints.
        /// This can also be used to offer a differentiator in the UI. Some products may have engineering samples, in that case
        /// there can be relation between a certain audio endpoint name and a certain HID device. Additional logic is built into the
        /// DeviceFamilyFactory to support this.
        /// </summary>
        public bool HasAudioName { get; private set; }

        /// <summary>
        /// Gets the AudioName - having a device of each type connected simultaneously shall produce separate unique identifiers.
        /// May be null if audioname is not relevant
        /// </summary>
        public string AudioName { get; private set; }

        /// <summary>
        /// Gets a value indicating the ThumbnailImageUri - a device may exist in any number of different colours.      
        /// Image MUST be a png image with 24 bit colour depth and a transparent background.
        /// BitmapCacheOption.OnLoad is used - no caching of bitmap. Each invocation to the setter will lead to constructing a new BitmapImage.
        /// The intended size is 80x80.
        /// </summary>
        public Uri ThumbnailImageUri { get; private set; }

        /// <summary>
        /// Gets a value indicating the FullSizeImageUri  - a device may exist in any number of different colours.      
        /// Image MUST be a png image with 24 bit colour depth and a transparent background.
        /// BitmapCacheOption.OnLoad is used - no caching of bitmap. Each invocation to the setter will lead to constructing a new BitmapImage.
        /// </summary>
        public Uri FullSizeImageUri { get; private set; }

        #region information

        /// <summary>
        /// Gets a value indicating whether this device supports and exposes its FirmwareVersion when asked
        /// </summary>
        public bool SupportsFirmwareVersion { get { return true; } }

        /// <summary>
        /// Gets the FirmwareVersion as a value or 'device not available' if unavailable value, in redandance to GA this should only used if the "IsConnected" is true 
        /// </summary>
        public Version FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this device supports and exposes its SerialNumber when asked
        /// </summary>
        public bool SupportsSerialNumber { get; private set; }

        /// <summary>
        /// Gets the SerialNumber as a value or 'device not available' if unavailable, in redandance to GA this should only used if the "IsConnected" is true 
        /// </summary>
        public string SerialNumber { get; private set; }

        #endregion information

        #region connections:
        /// <summary>
        /// Gets a value indicating whether the device may be integratable to a softphone
        /// </summary>
        public bool SupportsSoftphoneIntegration { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the data and Audio streams of the device can be
        /// physically connected to a computer by USB
        /// </summary>
        public bool SupportsUsbConnection { get { return true; } }

        /// <summary>
        /// Gets a value indicating whether the data and Audio streams of the device is
        /// currently physically connected to a computer by USB
        /// </summary>
        public bool IsUsbConnected { get { return true; } }

        /// <summary>
        /// Gets a value indicating whether the data and Audio streams of the device can be
        /// physically connected to a computer by BT
        /// </summary>
        public bool SupportsBluetoothConnection { get { return false; } }

        /// <summary>
        /// Gets a value indicating whether the data and Audio streams of the device
        /// are currently connected to a computer by Bluetooth
        /// </summary>
        public bool IsBluetoothConnected { get { return false; } }

        #endregion // connections

        #endregion Basic device information

        /// <summary>
        /// Gets an object representing the device product settings
        /// </summary>
        public IDevicePluginSettings Settings { get { return this.settings; } }

        /// <summary>
        /// Gets a value indicating whether the device is busy.
        /// Avoid updating device data if this flag is true.
        /// </summary>
        public bool IsBusy { get; private set; }

        /// <summary>
        /// The change event is raised only after the settings call returns. If that call throws,
        /// listeners are not told about a change.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            this.settings.UpdateSettingsFromDevice();
            this.NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Raises "Settings" for every call, whether or not the value actually changed.
            this.settings.SetSetting(id, newValue);
            this.NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            this.settings.ApplySettings();
            this.NotifyPropertyChanged("Settings");
        }

        public bool HasUnsavedChanges()
        {
            // This only reads state, so unlike the other settings members it raises no change
            // event.
            return this.settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            this.settings.Invoke(id);
            this.NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Sets the available softphones on the current PC.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set 
            {
            }
        }

        /// <summary>
        /// Gets the SoftphoneId that has the current flow within the softphone if it is active
        /// </summary>
        public Guid SoftphoneInFocus
        {
            get 
            { 
                return Guid.Empty; 
            }
        }

        public List<int> ProtectedParameterIds
        {
            set
            {
            }
        }

        public bool SupportsResetSettingsToDefaultValues 
        { 
            get 
            {
                return false;
            } 
        }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        /// <remarks>
        /// <para>ExceptionFromWorkerThread must be called if IDevicePluginSettings class throws an error either
        /// in the initialization  within a constructor.</para>
        /// </remarks>
        /// <param name="id"></param>
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            this.Id = id;

            // Logged before the product ID is checked, so rejected devices still leave a creation
            // entry in the log.
            Logger.Write(string.Format("BasicSupport: Creating device instance for {0}", id.ProductName));

            this.FirmwareVersion = id.FirmwareVersion;
            // This runs before the settings object is created, so an unknown product ID throws
            // before any SettingsGeneric is built for it.
            this.InitializeProductInformations(id.ProductId);

            // The settings field is readonly and is set last. Both constructors must assign it,
            // because every settings member forwards to it without a null check.
            settings = new SettingsGeneric(id);
        }

        public PluginDevice(OfflineDeviceIdentifier id)
        {
            this.Id = id;
            this.FirmwareVersion = id.FirmwareVersion;
            // Only offline identifiers supply a serial number. For USB devices SerialNumber stays
            // null and SupportsSerialNumber stays false.
            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;
            // A missing product ID becomes 0, which matches no case below, so an offline
            // identifier without a product ID is rejected like an unknown one.
            this.InitializeProductInformations(id.ProductId.GetValueOrDefault());

            // Offline devices get SettingsOffline instead of SettingsGeneric, which is built from
            // the live USB identifier.
            settings = new SettingsOffline();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged(string propertyName)
        {
            // Listeners are optional, so the event is raised only when at least one handler is
            // attached.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Fills in the name, audio endpoint name and pictures from the product ID. Any ID without
        /// a case here, 0 included, throws, and the exception escapes the calling constructor, so
        /// no instance exists for an unknown product.
        /// </summary>
        private void InitializeProductInformations(int pid)
        {
            // Defaults for every known product. Only the LINK 44 case turns them off, so a new
            // case keeps audio name and softphone support unless it clears them itself.
            this.HasAudioName = true;
            this.SupportsSoftphoneIntegration = true;

            switch (pid)
            {
                case 2116:
                case 2117:
                    this.FullSizeImageUri = new Uri(PluginDevice.LINK44_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.LINK44_THUMBNAIL);
                    this.ProductName = PluginDevice.LINK44_PRODUCT_NAME;
                    // LINK 44 is the only product without an audio endpoint name, so AudioName
                    // stays null here.
                    this.HasAudioName = false;
                    this.SupportsSoftphoneIntegration = false;
                    return;

                case 41776:
                    this.FullSizeImageUri = new Uri(PluginDevice.A330_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.A330_THUMBNAIL);
                    this.ProductName = PluginDevice.A330_PRODUCT_NAME;
                    // For the A and BIZ products the audio endpoint name is the same as the
                    // display name. The GN products below use separate audio names instead.
                    this.AudioName = this.ProductName;
                    return;

                // The A335w reuses the A330 pictures; only the product name differs.
                case 41781:
                case 41784:
                    this.FullSizeImageUri = new Uri(PluginDevice.A330_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.A330_THUMBNAIL);
                    this.ProductName = PluginDevice.A335_PRODUCT_NAME;
                    this.AudioName = this.ProductName;
                    return;
    
                // Several product IDs can map to one product; all five IDs here show as the same
                // BIZ 360.
                case 864:
                case 865:
                case 866:
                case 867:
                case 868:
                    this.FullSizeImageUri = new Uri(PluginDevice.BIZ360_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.BIZ360_THUMBNAIL);
                    this.ProductName = PluginDevice.BIZ360_PRODUCT_NAME;
                    this.AudioName = this.ProductName;
                    return;
    
                case 2352:
                case 2353:
                    this.FullSizeImageUri = new Uri(PluginDevice.BIZ620_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.BIZ620_THUMBNAIL);
                    this.ProductName = PluginDevice.BIZ620_PRODUCT_NAME;
                    this.AudioName = this.ProductName;
                    return;

                case 6400:
                    this.FullSizeImageUri = new Uri(PluginDevice.GN1900_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.GN1900_THUMBNAIL);
                    this.ProductName = PluginDevice.GN1900_PRODUCT_NAME;
                    this.AudioName = PluginDevice.GN1900_AUDIO_NAME;
                    return;

                case 8448:
                    this.FullSizeImageUri = new Uri(PluginDevice.GN2100_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.GN2100_THUMBNAIL);
                    this.ProductName = PluginDevice.GN2100_PRODUCT_NAME;
                    this.AudioName = PluginDevice.GN2100_AUDIO_NAME;
                    return;

                case 33056:
                    this.FullSizeImageUri = new Uri(PluginDevice.GN8120_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.GN8120_THUMBNAIL);
                    this.ProductName = PluginDevice.GN8120_PRODUCT_NAME;
                    this.AudioName = PluginDevice.GN8120_AUDIO_NAME;
                    return;

                case 37680:
                    this.FullSizeImageUri = new Uri(PluginDevice.GN9330_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.GN9330_THUMBNAIL);
                    this.ProductName = PluginDevice.GN9330_PRODUCT_NAME;
                    this.AudioName = PluginDevice.GN9330_AUDIO_NAME;
                    return;

                case 37712:
                    this.FullSizeImageUri = new Uri(PluginDevice.GN9350_IMAGE);
                    this.ThumbnailImageUri = new Uri(PluginDevice.GN9350_THUMBNAIL);
                    this.ProductName = PluginDevice.GN9350_PRODUCT_NAME;
                    this.AudioName = PluginDevice.GN9350_AUDIO_NAME;
                    return;
    
                default:
                    // The message does not include the rejected ID; the ID appears only in the
                    // creation log entry written by the USB constructor.
                    throw new Exception("BasicSupport: Incorrect ProductId");
            }
        }
    }
}
