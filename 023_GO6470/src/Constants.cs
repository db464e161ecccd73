namespace GO6470
{
    // The parameter ids the GO 6470 code names without a value. Where a sibling of the same family uses a literal
    // for the same parameter (032's VP3 settings, 025's device parameter ids, 040's GNP constants, 036's PluginDevice
    // for the communication-link test) that value is taken; the others are chosen here. Each id is a parameter of
    // Resources/DeviceParameters.xml.

    /// <summary>Device parameters PluginDevice reads, writes and receives events for.</summary>
    internal enum GNPParameters
    {
        AUDIO_NAME = 4,
        BATTERY_CAPACITY = 5000,
        BATTERY_LOW = 5001,
        BATTERY_CHARGING = 5002,
        PSEUDO_OFF_HOOK_ENABLED = 5017,
        TONE_GEN = 5100,
        PSEUDO_OFF_HOOK = 5101,
        EXTERNAL_BUSY = 5102,
        LED_PSEUDO_OFF_HOOK = 5103,
        OUT_OF_RANGE = 5104,
        CRADLE_DETECT_INDICATION = 5105,
        CRADLE_DOCKED_INDICATION = 5106,
        CRADLE_STATUS = 5107,
        ACCUMULATED_RX_SNR = 5108,
        CHANGE_PASSWORD_NEW = 5109,
        BASE_BLUECORE_ERROR_LOG = 5111,
        HEADSET_BLUECORE_ERROR_LOG = 5112,
        STM_ERROR_LOG = 5113,
        GNP2_FW_VERSION = 5114,
        GNP4_FW_VERSION = 5115,
        LANGUAGE_PACK_VERSION = 5116,
        GRAPHICS_VERSION = 5117,
        HEADSET_SERIAL_NUMBER = 5118,
        FEATURE_LED_PSEUDO_OFF_HOOK = 10004
    }

    /// <summary>Device parameters and commands of the VP3 settings.</summary>
    internal enum ParameterId
    {
        AUDIO_NAME = 4,
        PROD_INFO_B0_B1 = 3500,
        PC_AUDIO_ENABLED = 4006,
        INTELITONE_PROTECT = 5004,
        WIDEBAND = 5006,
        HD_TONE = 5009,
        PASSWORD_USER = 5016,
        SFT_ENABLE = 5017,
        DH_PRESENT = 5018,
        EHOOK_TYPE = 5019,
        DH_CLEAR_SWITCH = 5020,
        DH_MELLOW_LEVEL = 5021,
        VOICE_ANNOUNCEMENTS = 5022,
        ENTERING_CFG_ALLOWED = 5028,
        END_CFG_UPDATE = 5029,
        TX_POWER = 5035,
        PROD_REGION_ID = 5046,
        FULL_FACTORY_RESET_COMMAND = 5048,
        POWER_SAVE_MODE = 5049,
        SKU_NUMBER = 5050,
        HD_TONE_MUTE = 5051,
        PREFERRED_SOFTPHONE = 5057,
        PREFERRED_SOFTPHONES_SUP = 5059,
        SOFT_CTRL = 5066,
        DEVICE_LANGUAGES = 5200,
        EHOOK_TYPES_SUP = 5201,
        EHOOK_DETECTED_TYPE = 5202,
        TAP_VOLUME = 5203,
        TSC_LIGHT = 5204,
        TSC_DIM_DELAY = 5205,
        TSC_LANGUAGE = 5206,
        SFT_RING_VOL = 5207,
        SFT_UNDOCK = 5208,
        DH_RING_VOL = 5209,
        DH_UNDOCK = 5210,
        MH_RING_VOL = 5211,
        BT_ADDRESS = 5212,
        WIZARD_MODE = 5213,
        TAP_TONE_TRIGGER = 5214,
        SFT_RING_COMMAND = 5215,
        DH_RING_COMMAND = 5216,
        MH_RING_COMMAND = 5217,
        BT_BREAK = 5218,
        PC_AUDIO_BTN_ENABLED = 10004,
        TARGET_SOFTPHONE_GUID = 10005
    }

    /// <summary>PREFERRED_SOFTPHONE values (0xFF standard and 0x08 none are literals in SettingsVP3).</summary>
    internal enum PreferredSoftphoneId
    {
        // 032 falls back to the same id (0x07) for a softphone the base does not support.
        GNP_PREFERRED_SOFTPHONE_GS_SDK = 0x07
    }
}
