namespace PRO920_930
{
    /// <summary>
    /// USB product ids (vendor 0x0B0E). The first commit names them but gives no value: PRO920 takes the PID the
    /// firmware check URL names (firmwareinfo_PRO9x0_PID1015), which serves the PRO 920 and the PRO 930 (told apart
    /// by the chip id); PRO920DFU, the firmware update mode, is a placeholder used by no other plug-in.
    /// </summary>
    internal enum UsbProductId
    {
        PRO920 = 0x1015,
        PRO920DFU = 0x1016
    }

    // The parameter ids the code names without a value. SettingsVP1's comments give most GNP values; where a
    // sibling of the family uses a literal for the same parameter (023's VP3 settings, 032) it is taken; the others
    // are chosen here. Each id is a parameter of Resources/DeviceParameters.xml.

    /// <summary>Device parameters PluginDevice reads, writes and receives events for.</summary>
    internal enum DeviceParameterId
    {
        GetSet_BatteryLevelPercentage = 5000,
        GetSet_IsBatteryLow = 5001,
        GetSet_IsBatteryCharging = 5002,
        VoltageFilteredBatteryLevel = 5003,
        GetSet_Is_PseudoOffHook = 5100,
        GetSet_Is_OffHook = 5101,
        GetSet_Is_Busy = 5102,
        Set_LED_PseudoOffHook = 5103,
        IsHeadsetNotReady = 5105,
        IsHookswitchOn = 5106,
        IsHeadsetDocked = 5107,
        GetSet_PresenterPassword = 5109,
        GNPAddr_2_ErrorList = 5111,
        GNPAddr_4_ErrorList = 5112,
        TopLevel_USB_ErrorList = 5113,
        GNPAddr_2_FirmwareVersion = 5114,
        GNPAddr_4_FirmwareVersion = 5115,
        GNPAddr_4_SerialNumber = 5118,
        GetSet_USB_GNPProductName = 5119,
        Get_USB_GNDbChipID = 5120,
        // The same parameter as GNP.COMMUNICATION_LINK_CONTROL, which SettingsVP1 writes with the control's visibility.
        IsPseudoOffHookSupported = 10004
    }

    /// <summary>GN protocol parameters and commands of the VP1 settings.</summary>
    internal static class GNP
    {
        public const int SERIAL_NO = 4;
        public const int VALUE_AND_SERVICE_PACK = 3500;
        public const int AUDIO_CONTROL = 4006;
        public const int SAFE_TONE_STATE = 5004;
        public const int PC_WIDEBAND_STATE = 5006;
        public const int DP_WIDEBAND_ENABLED = 5008;
        public const int TONE_SETTING = 5009;
        public const int RINGTONE_LEVEL = 5013;
        public const int PASSWORD = 5016;
        public const int EHOOK_TYPE = 5019;
        public const int EHOOK_MIC_LVL = 5021;
        public const int TARGET_INTERNAL_STATE_MODE = 5028;
        public const int LEAVE_INTERNAL_MODE = 5029;
        public const int RANGE = 5035;
        public const int DECT_REGION = 5046;
        public const int FACTORY_DEFAULT = 5048;
        public const int MFG_ACCESSORY_PART_NUMBER = 5050;
        public const int MUTE_NOTIFICATION_REMINDER_INTERVAL = 5051;
        public const int CRADLE_OFFHOOK_CONTROL = 5054;
        public const int UOVP_VALUE = 5055;
        public const int PREFERRED_SOFTPHONE = 5057;
        public const int PREFERRED_SOFTPHONES = 5059;
        public const int END_CONF_AFTER_EACH_CALL = 5060;
        public const int ENABLE_ALERT_RINGTONE = 5061;
        public const int ENABLE_MAIN_RINGTONE = 5062;
        public const int SLEEP_TIMER_DELAY = 5064;
        public const int CALL_STATUS_MEDIUM_RING_TYPE = 5071;
        public const int ALERT_RINGTONE_TYPE = 5072;
        public const int CALL_SETUP_OUTPUT_DEV_TYPE = 5074;
        public const int SUPPORTED_EHOOKS = 5201;
        public const int ACTIVE_EHOOK_TYPE = 5202;
        public const int PLAY_RINGTONE = 5215;
        public const int HEADSET_VARIANT_ID = 5300;
        public const int SUPPORTED_RING_TONE_TYPES = 5301;
        public const int SECURED_RINGTONE_TYPE = 5302;
        public const int SOFT_SCO_LOW_RING_TYPE = 5303;
        public const int SOFT_SCO_MEDIUM_RING_TYPE = 5304;
        public const int SOFT_SCO_HIGH_RING_TYPE = 5305;
        public const int COMMUNICATION_LINK_CONTROL = 10004;
        public const int TARGET_SOFTPHONE_GUID = 10005;
    }
}
