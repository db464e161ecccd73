using PelleNex;

namespace Fenlario.CallManager.InfrastructureLayer
{
    /// <summary>
    /// Enumerator that defines the device configuration type
    /// </summary> 
    public enum DeviceConfigurationType
    {
        /// <summary>
        /// Members are matched by name in the setter and getter switches, so their order and
        /// implicit values only matter to code that stores them as numbers.
        /// </summary>
        ProductName,
        ProductId,
        FirmwareVersion,
        SPCallStatus,
        HPCallStatus,
        MPCallStatus,
        TargetForeground,
        IsSoftphoneAvailable,
        IsHardPhoneAvailable,
        IsMobilePhoneAvailable,
        AudioStatus,
        BatteryStatus,
        ConferenceStatus,
        IsMPConnected,
        IsBridgingSupported,
        IsDocked,
        IsMute,
        IsParkingSupported,
        IsPCPseudoCallSupported,
        IsRecordingSupported,
        IsSoundModeSupported,
        SupportedLanguageCode,
        SystemState,
        VolumeStatus,
        SoftPhoneCallerID,
        HardPhoneCallerID,
        MobilePhoneCallerID,
        IsCharging,
        DockedType,
        TargetPlugStatus,
        SoundMode,
        EHookType,
        CurrentLanguageCode,
        IsRecording,
        IsAudioOpen,
        IsBatteryLow,
        IsSPConnected,
        IsHPConnected,
        IsRecordingEnabled,
        IsPseudoCall,
        IsSetupMode,
    }
    /// <summary>
    /// Class that holds the configuration data of an attached device
    /// </summary> 
    internal class DeviceConfigurationData
    {
        /// <summary>
        /// Constructor to create the device configuration instance
        /// </summary>
        public DeviceConfigurationData()
        {

        }

        /// <summary>
        /// Reference to fenlario device attached
        /// </summary> 
        public Device AttachedFenlarioDevice
        {
            // Set by StoreAttachedDevice after the entry exists; it stays null until then.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device type
        /// </summary> 
        public string ProductName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device product id
        /// </summary> 
        public string ProductId
        {
            // GetAttachedDeviceWithPid compares this text against a "GN" plus four hex digit form
            // of the pid.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device firmware version
        /// </summary> 
        public string FirmwareVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Softphone call status
        /// </summary> 
        public CallStatus SPCallStatus
        {
            // Starts at Idle, the zero value of CallStatus, until a status is stored.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Hardphone call status
        /// </summary> 
        public CallStatus HPCallStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Mobilephone call status
        /// </summary> 
        public CallStatus MPCallStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets target for foreground
        /// </summary> 
        public TargetType TargetForeground
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the softphone availability
        /// </summary> 
        public bool IsSoftphoneAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the hardphone availability
        /// </summary> 
        public bool IsHardPhoneAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the mobile phone availability
        /// </summary> 
        public bool IsMobilePhoneAvailable
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device supported language code
        /// </summary> 
        public int SupportedLanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device system state
        /// </summary> 
        public int SystemState
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device connected state for the mobile phone
        /// </summary>
        public bool IsMPConnected
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device volume state
        /// </summary> 
        public int VolumeStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device mute state
        /// </summary> 
        public bool IsMute
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device docked state
        /// </summary> 
        public bool IsDocked
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device battery status
        /// </summary> 
        public int BatteryStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device audio state
        /// </summary> 
        public int AudioStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the device conference status
        /// </summary> 
        public bool ConferenceStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device recording supported
        /// </summary> 
        public bool IsRecordingSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device sound mode is supported
        /// </summary> 
        public bool IsSoundModeSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device sound bridging is supported
        /// </summary> 
        public bool IsBridgingSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device call can be parked
        /// </summary> 
        public bool IsParkingSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device supports pseudo call
        /// </summary> 
        public bool IsPCPseudoCallSupported
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets softphone caller id
        /// </summary> 
        public string SoftPhoneCallerID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets hardphone caller id
        /// </summary> 
        public string HardPhoneCallerID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets mobile phone caller id
        /// </summary> 
        public string MobilePhoneCallerID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device is charging
        /// </summary> 
        public bool IsCharging
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the docked type
        /// </summary> 
        public int DockedType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the target plug status
        /// </summary> 
        public int TargetPlugStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the outbound sound mode
        /// </summary> 
        public int SoundMode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the ehook type
        /// </summary> 
        public int EHookType
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the current language code
        /// </summary> 
        public int CurrentLanguageCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether recording is on
        /// </summary> 
        public bool IsRecording
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device audio is open
        /// </summary> 
        public bool IsAudioOpen
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether battery is low
        /// </summary> 
        public bool IsBatteryLow
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether softphone is connected
        /// </summary> 
        public bool IsSPConnected
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether hardphone is connected
        /// </summary> 
        public bool IsHPConnected
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether recording is enabled state
        /// </summary> 
        public bool IsRecordingEnabled
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether pseudocall is on
        /// </summary> 
        public bool IsPseudoCall
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets whether device in setup mode
        /// </summary> 
        public bool IsSetupMode
        {
            get;
            set;
        }
    }
}
