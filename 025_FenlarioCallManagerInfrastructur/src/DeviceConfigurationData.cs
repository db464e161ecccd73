using System;
using System.Collections.Generic;
using System.Linq;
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

        // The names the business layer (010) and the view models (039) use for the keys above.
        ModeCallStatus = SPCallStatus, HandsetCallStatus = HPCallStatus, HeadsetCallStatus = MPCallStatus,
        JCM_CNFG_SP_CALL_STATUS = SPCallStatus, JCM_CNFG_HP_CALL_STATUS = HPCallStatus, JCM_CNFG_MCL_CALL_STATUS = MPCallStatus,
        PrimaryDeviceCallStatus = SPCallStatus, SecondaryDeviceCallStatus = HPCallStatus, TertiaryDeviceCallStatus = MPCallStatus,
        PrimaryDeviceStandardCallStatus = SPCallStatus, PrimaryDeviceHighCallStatus = HPCallStatus, PrimaryDeviceMidCallStatus = MPCallStatus,
        FocusState_Phone1State = SPCallStatus, FocusState_Phone2State = HPCallStatus, FocusState_Phone3State = MPCallStatus,
        PCCallStatus = TargetForeground, JCM_CNFG_RINGING_TERMINAL = TargetForeground,
        ModeCallerId = SoftPhoneCallerID, HandsetCallerId = HardPhoneCallerID, HeadsetCallerId = MobilePhoneCallerID,
        JCM_CNFG_SP_CALLER_ID = SoftPhoneCallerID, JCM_CNFG_HP_CALLER_ID = HardPhoneCallerID, JCM_CNFG_MSH_CALLER_ID = MobilePhoneCallerID,
        JCM_CNFG_SP_SERVICE_ENABLE = IsSoftphoneAvailable, JCM_CNFG_HP_SERVICE_ENABLE = IsHardPhoneAvailable,
        JCM_CNFG_MSH_SERVICE_ENABLE = IsMobilePhoneAvailable,
        Battery = BatteryStatus, JCM_CNFG_BATTERY_STATUS = BatteryStatus,
        MuteEnabledDisabled = IsMute, JCM_CNFG_MUTE_STATUS = IsMute,
        DeviceSetUp = IsSetupMode,
        JCM_CNFG_IS_CHARGING = IsCharging,
        // The view models pass it where the battery display takes its low-battery flag.
        JCM_CNFG_WIRELESS_CONNECTED = IsBatteryLow,
        JCM_CNFG_DOCKED_STATUS = DockedType,
        JCM_CNFG_PLUGGED_STATUS = TargetPlugStatus,
        JCM_CNFG_RECORDING_STATE = IsRecording,
        JCM_CNFG_RECORDING_SUPPORTED = IsRecordingSupported,
        JCM_CNFG_AUDIO_LINK_STATUS = IsAudioOpen,
        JCM_CNFG_AUDIO_LINK = AudioStatus,
        JCM_CNFG_MCL_CONFERENCE_STATE = ConferenceStatus,
        JCM_CNFG_SPEAKER_VOLUME = VolumeStatus,
        JCM_CNFG_PARKING_EXIST = IsParkingSupported,
        JCM_CNFG_WIDEBAND_SUPPORTED = IsSoundModeSupported,

        // Keys only the other layers use: kept in DeviceConfigurationData.Values.
        IsWearingCapable = 100, InCallParameterSupported, MuteParameterSupported, CallingParameterSupported,
        ButtonEventsSupported, DeviceCalling, DeviceInCall, HearThroughMonitoringCapable, IsA2DP, ABCMode,
        Callers, BatteryLevelSupported, SerialNumberSupported, GestureEnable, JCM_CNFG_DOCK_UNDOCK_SUPPORTED,
        JCM_CNFG_PRODUCT_SUPPORT_TONE_EFFECT, JCM_CNFG_HAVE_CALL_ON_HOLD,
        DeviceMode, CallTimeSeconds, CallTime, HeadsetMonitorLevel, UCSoftphone, GestureMode, SetIsWearing,
        JCM_CNFG_DOCK_TONE, JCM_CNFG_CALL_CONTROL_SUPPORT_CALL_TRANSFER,
        CallgainParameterSupported,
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
        /// What an unset key of the other layers reads as: the value type (bool for the first
        /// keys, int from DeviceMode on) into which a stored value is converted. A key with a null
        /// default is kept as given.
        /// </summary>
        public static readonly Dictionary<DeviceConfigurationType, object> Defaults =
            Enum.GetValues(typeof(DeviceConfigurationType)).Cast<DeviceConfigurationType>()
                .Where(type => type >= DeviceConfigurationType.IsWearingCapable).Distinct()
                .ToDictionary(type => type, type => type == DeviceConfigurationType.CallgainParameterSupported ? null
                    : type >= DeviceConfigurationType.DeviceMode ? (object)0 : false);

        /// <summary>
        /// The values of the keys in Defaults that were set
        /// </summary>
        public Dictionary<DeviceConfigurationType, object> Values { get; } = new Dictionary<DeviceConfigurationType, object>();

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
            // GetAttachedDeviceWithPid compares this text against a "DRANOZA" plus four hex digit form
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
