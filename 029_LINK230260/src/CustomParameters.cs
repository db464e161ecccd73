namespace LINK230_260
{
    /// <summary>
    /// The device parameter ids SettingsAdvanced uses. The values are the literals the LINK 265
    /// settings use for the same parameters; the configuration mode pair is the one the BIZ 1500
    /// settings use the same way (5028 read before writing, 5029 sent after). The circle button ids have no
    /// value in any file: they continue the standard/triangle sequences (3650/3651, 3670/3671,
    /// 3673/3674).
    /// </summary>
    internal enum CustomParameters
    {
        STANDARD_EMERGENCY_NUMBER = 7,
        PRODUCT_NAME = 4,
        TAB_FUNCTION_SELECT_STANDARD = 3650,
        TAB_FUNCTION_SELECT_TRIANGLE = 3651,
        TAB_FUNCTION_SELECT_CIRCLE = 3652,
        PRESS_FUNCTION_SELECT_STANDARD = 3670,
        PRESS_FUNCTION_SELECT_TRIANGLE = 3671,
        PRESS_FUNCTION_SELECT_CIRCLE = 3672,
        BOTH_OR_USER = 3673,
        BOTH_OR_USER_TRIANGLE = 3674,
        BOTH_OR_USER_CIRCLE = 3675,
        SAFE_TONE_LEVEL_5_LIMIT = 4016,
        ASSET_TAG = 4021,
        SAFE_TONE = 5004,
        PRODUCT_TONE = 5009,
        PASSWORD = 5016,
        CONFIGURATION_MODE = 5028,
        CONFIGURATION_FINISHED = 5029,
        RESTORE_FACTORY_DEFAULTS = 5048,
        QA_STOCK_KEEPING_UNIT = 5050,
        MUTE_REMINDER_TONE = 5051,
        PREFERRED_SOFTPHONE = 5057,
        LOCAL_RINGTONE = 5061,
        SAFE_TONE_LEVEL_3_LIMIT = 5080,
        VOICE_NUMBER = 5082,
        SPEED_NUMBER = 5083,
        BUTTON_TONE_ON_OFF = 5086,
        TARGET_SOFTPHONE_GUID = 10005
    }
}
