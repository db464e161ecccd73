/*
 * Names the int ids that plug-ins pass to IParameter's get, set and command methods: top-level
 * constants, the nested DeviceParameters class and the GnCustomParameterIds enum, plus byte and
 * element counts for fixed-size values. All are compile-time constants, so a changed value reaches
 * other assemblies only when they are rebuilt.
 */
namespace DeviceApi
{
    /// <summary>
    /// Parameter ids shared by the plug-ins and their DeviceParameters.xml files. The values are
    /// this library's choice; a plug-in's data file must use the same numbers.
    /// </summary>
    public static class Constants
    {
        public const int PRODUCT_NAME_PARAMETER_ID = 3621;
        public const int SKU_NUMBER_PARAMETER_ID = 5050;
        /// <summary>
        /// Shares the value 3500 with GnDeviceApiParameterId.FIRMWARE_VERSION.
        /// </summary>
        public const int FW_VER_ARRAY_PARAMETER_ID = 3500;
        public const int RINGTONE_INFO_ARRAY_PARAMETER_ID = 3622;
        public const int KEYPAD_CLICK_TONE_LEVEL_PARAMETER_ID = 3617;
        public const int INVOKE_KEYPAD_CLICK_CMD_ID = 3616;
        public const int INVOKE_HS_GEN_RINGTONE_LOW_RINGTYPE_PARAMETER_ID = 3613;
        public const int INVOKE_HS_GEN_RINGTONE_MED_RINGTYPE_PARAMETER_ID = 3614;
        public const int INVOKE_HS_GEN_RINGTONE_HIGH_RINGTYPE_PARAMETER_ID = 3615;
        public const int HS_GEN_RINGTONE_VOLUME_LEVEL_PARAMETER_ID = 3611;
        public const int HS_GEN_INCOMING_CALL_RINGTYPE_PARAMETER_ID = 3610;
        public const int HS_TEST_SPKR_PLAY_RINGTYPE_PARAMETER_ID = 3612;
        public const int MUTE_REMINDER_INTERVAL_PARAMETER_ID = 3618;
        public const int TARGET_SOFTPHONE_GUID_PARAMETER_ID = 3623;
        public const int PREFERRED_SOFTPHONE_PARAMETER_ID = 3620;
        public const int CM_UPDATE_ALLOW_PARAMETER_ID = 3601;
        public const int CM_UPDATE_BEGIN_PARAMETER_ID = 3602;
        public const int CM_UPDATE_END_CMD_ID = 3603;

        public static class DeviceParameters
        {
            public const int PARAMETERID_WIRELESS_RANGE = 3710;
            public const int PARAMETERID_CAN_GAIN_CONFIGURATION_MODE = 3711;
            public const int CMDID_LEAVE_CONFIG_MODE = 3712;
        }

        public enum GnCustomParameterIds
        {
            /// <summary>
            /// Only the first member has a value and the rest count up by one, so
            /// ID_Audio_Path_AVRCP is 3721 and ID_Target_Softphone_GUID is 3727; inserting or
            /// reordering members shifts every later id.
            /// </summary>
            ID_Apply_Wireless_Range = 3720,
            ID_Audio_Path_AVRCP,
            ID_Force_Reset,
            ID_Get_Supported_Softphone_Ids,
            ID_Password,
            ID_Preferred_Softphone,
            ID_Show_Communication_Link_Control,
            ID_Target_Softphone_GUID
        }
    }

    /// <summary>Sizes in bytes of fixed-size parameter values.</summary>
    public static class ParameterSize
    {
        public const int Size_16_Byte_Array = 16;
        /// <summary>
        /// Four bytes, the width of a 32-bit unsigned integer.
        /// </summary>
        public const int Size_4_Uint = 4;
    }

    /// <summary>Element counts of fixed-size array parameters.</summary>
    public static class ArraySize
    {
        public const int Size_5_Uint_Array = 5;
    }
}
