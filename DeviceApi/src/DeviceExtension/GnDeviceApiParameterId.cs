/*
 * Holds the int ids of the PRO 94x0 family as plain constants, so they can be passed straight to
 * IParameter's int-id methods or used as switch case labels. Most lie between 5004 and 5094.
 * PRODUCT_STRING, FIRMWARE_VERSION and DIRECT_SWITCH_ENABLE lie below that range, and
 * CALL_MANAGEMENT_USB_MODE and TARGET_SOFTPHONE_GUID sit above it at 10004 and 10005.
 */
namespace DeviceApi.DeviceExtension
{
    /// <summary>
    /// Parameter ids of the PRO 94x0 family: the values of the literals SettingsPerformanceAdvancedVP3
    /// gives the same parameters (e.g. FIRMWARE_VERSION is its VALUE_SERVICE_PACK 3500, SESSION_ID its
    /// SET_CONFIGURATION_PASSWORD 5016, RINGTONE_ON_HS_ONLY_ENABLE the first of its two extra ringtone ids).
    /// </summary>
    public static class GnDeviceApiParameterId
    {
        public const int PRODUCT_STRING = 4;
        public const int FIRMWARE_VERSION = 3500;
        public const int DIRECT_SWITCH_ENABLE = 4006;
        public const int COMFORT_ALERT_MODE = 5004;
        public const int DIRECT_WIDEBAND_ENABLE = 5006;
        public const int SWITCH_WIDEBAND_ENABLE = 5008;
        public const int HS_BASS_BOOST = 5009;
        public const int CLICK_TONE_LEVEL = 5010;
        /// <summary>
        /// DIRECT_ and SWITCH_ names come in pairs with adjacent values, e.g. 5013/5014 here and
        /// the matching test ids 5039/5040.
        /// </summary>
        public const int DIRECT_RINGTONE_LEVEL = 5013;
        public const int SWITCH_RINGTONE_LEVEL = 5014;
        public const int SESSION_ID = 5016;
        public const int SWITCH_EHOOK_PROTOCOL_ID = 5019;
        public const int SWITCH_MIC_VOLUME_ADJUSTMENT = 5021;
        public const int ENGLISH_READOUT_ENABLE = 5022;
        public const int OPERATIONAL_MODE = 5028;
        public const int STOP_CONFIGURATION_UPDATE = 5029;
        public const int ENHANCED_RAMBIP_RANGE = 5035;
        public const int SUPPORTED_EHOOKS = 5036;
        public const int DIRECT_RINGTONE_LEVEL_TEST = 5039;
        public const int SWITCH_RINGTONE_LEVEL_TEST = 5040;
        public const int TONE_PLAYBACK_TEST_FIRST = 5042;
        public const int DECT_REGION = 5046;
        public const int RECORDING_ENABLE = 5047;
        public const int SET_FACTORY_DEFAULT = 5048;
        public const int DEVICE_API_SUPPORT = 5050;
        public const int MUTE_REMINDER_TONE_INTERVAL = 5051;
        public const int SWITCH_LINE_ON_UNDOCK_ENABLE = 5054;
        public const int DIRECT_LINE_ON_UNDOCK_ENABLE = 5055;
        /// <summary>
        /// Differs from Constants.PREFERRED_SOFTPHONE_PARAMETER_ID (3620), so code must take the id
        /// set of the device's own family rather than mixing the two classes.
        /// </summary>
        public const int PREFERRED_SOFTPHONE = 5057;
        public const int SWITCH_EHOOK_TYPE_DETECTED = 5058;
        public const int SUPPORTED_SOFTPHONES = 5059;
        public const int ENABLE_CALL_MANAGEMENT_CONFERENCE_DROP = 5060;
        public const int RINGTONE_ON_BASE_AND_HS_ENABLE = 5061;
        public const int RINGTONE_ON_HS_ONLY_ENABLE = 5062;
        public const int TOUCH_SENSORS_CONTROL = 5066;
        public const int ENABLE_ACCEPT_INCOMING_CALL_ON_UNDOCK = 5089;
        public const int DIRECT_COMFORT_NOICE = 5091;
        public const int ENABLE_ACTIVE_CALL_PRIORITY = 5092;
        public const int ENABLE_CALL_MERGING = 5093;
        public const int ENABLE_CALL_MANAGEMENT = 5094;
        public const int CALL_MANAGEMENT_USB_MODE = 10004;
        /// <summary>
        /// Likewise differs from Constants.TARGET_SOFTPHONE_GUID_PARAMETER_ID (3623) and from
        /// IParameter.StringParameter.TARGETSOFTPHONEGUID (9901).
        /// </summary>
        public const int TARGET_SOFTPHONE_GUID = 10005;
    }
}
