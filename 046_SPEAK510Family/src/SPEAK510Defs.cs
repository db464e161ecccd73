namespace SPEAK510Family
{
    /// <summary>
    /// Parameter and command ids of the settings; they are the ids of Resources/DeviceParameters.xml. The first commit
    /// gives no values: 4 is the common audio device name, 2404 the telephony control, 4009 voice guidance (as 014 and
    /// 035), 5050 the part number, 10005 the target softphone; the Bluetooth name and the clear-pairing-list command
    /// take 045 SPEAK 450's ids (a command is sent with the id of the parameter whose support shows it).
    /// </summary>
    internal static class SPEAK510Defs
    {
        public const int PROPRIETARY_EUR_ED_NAME_PARAM_UID = 4;
        public const int DEFAULT_SOFTPHONE_ID_PARAM_UID = 2404;
        public const int VOICE_CONTROL_PARAM_UID = 4009;
        public const int PAIRING_ENTRY_DELETE_PARAM_UID = 4502;
        public const int PAIRING_ENTRY_DELETE_CMD_UID = PAIRING_ENTRY_DELETE_PARAM_UID;
        public const int LOCAL_NAME_UV_PARAM_UID = 4505;
        public const int SKU_PARAM_UID = 5050;
        public const int TARGET_SOFTPHONE_GUID_PARAM_UID = 10005;
    }
}
