namespace DeviceApi.DeviceExtension
{
    /// <summary>
    /// Parameter ids of the PRO 94x0 family. FIRMWARE_VERSION is the common id 4; the others are
    /// this library's choice (4101-4141), to be used by the family's DeviceParameters.xml.
    /// </summary>
    public static class GnDeviceApiParameterId
    {
        public const int FIRMWARE_VERSION = 4;
        public const int PRODUCT_STRING = 4101;
        public const int SESSION_ID = 4102;
        public const int DEVICE_API_SUPPORT = 4103;
        public const int OPERATIONAL_MODE = 4104;
        public const int SET_FACTORY_DEFAULT = 4105;
        public const int STOP_CONFIGURATION_UPDATE = 4106;
        public const int DECT_REGION = 4107;
        public const int CLICK_TONE_LEVEL = 4108;
        public const int COMFORT_ALERT_MODE = 4109;
        public const int MUTE_REMINDER_TONE_INTERVAL = 4110;
        public const int ENGLISH_READOUT_ENABLE = 4111;
        public const int ENHANCED_RAMBIP_RANGE = 4112;
        public const int HS_BASS_BOOST = 4113;
        public const int RECORDING_ENABLE = 4114;
        public const int TOUCH_SENSORS_CONTROL = 4115;
        public const int TONE_PLAYBACK_TEST_FIRST = 4116;
        public const int RINGTONE_ON_BASE_AND_HS_ENABLE = 4117;
        public const int RINGTONE_ON_HS_ONLY_ENABLE = 4118;
        public const int DIRECT_COMFORT_NOICE = 4119;
        public const int DIRECT_LINE_ON_UNDOCK_ENABLE = 4120;
        public const int DIRECT_RINGTONE_LEVEL = 4121;
        public const int DIRECT_RINGTONE_LEVEL_TEST = 4122;
        public const int DIRECT_SWITCH_ENABLE = 4123;
        public const int DIRECT_WIDEBAND_ENABLE = 4124;
        public const int SWITCH_EHOOK_PROTOCOL_ID = 4125;
        public const int SWITCH_EHOOK_TYPE_DETECTED = 4126;
        public const int SWITCH_LINE_ON_UNDOCK_ENABLE = 4127;
        public const int SWITCH_MIC_VOLUME_ADJUSTMENT = 4128;
        public const int SWITCH_RINGTONE_LEVEL = 4129;
        public const int SWITCH_RINGTONE_LEVEL_TEST = 4130;
        public const int SWITCH_WIDEBAND_ENABLE = 4131;
        public const int SUPPORTED_EHOOKS = 4132;
        public const int SUPPORTED_SOFTPHONES = 4133;
        public const int PREFERRED_SOFTPHONE = 4134;
        public const int TARGET_SOFTPHONE_GUID = 4135;
        public const int CALL_MANAGEMENT_USB_MODE = 4136;
        public const int ENABLE_CALL_MANAGEMENT = 4137;
        public const int ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP = 4138;
        public const int ENABLE_CALL_MERGING = 4139;
        public const int ENABLE_ACTIVE_CALL_PRIORITY = 4140;
        public const int ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK = 4141;
    }
}
