/*
 * Holds integer parameter ids as compile-time constants, grouped by region: audio device and event
 * key ids, LED status ids in the 100 range, telephony key ids mostly in the 200 range and
 * telephony property ids in the 4000 range.
 */
namespace JpcsSdkDeviceService
{
    public static class ParameterIds
    {

#region AudioDevice

        public const int AUDIO_DEVICE_NAME      = 4;

#endregion

#region EventTelephonyKey

        /// <summary>
        /// Only FIRE_ALARM lies in the 300 range; FIRE_ALARM_NUMBER sits below the LED and key
        /// ranges.
        /// </summary>
        public const int FIRE_ALARM_NUMBER = 7;
        public const int FIRE_ALARM        = 303;

#endregion

#region LighStatus

        /// <summary>
        /// The ids are not contiguous: 106 is unused between LED_ON_LINE and LED_RING.
        /// </summary>
        public const int LED_OFF_HOOK         = 101;
        public const int LED_MICROPHONE_MUTE  = 102;
        public const int LED_MUTE_SPEAKER     = 103;
        public const int LED_HOLD             = 104;
        public const int LED_ON_LINE          = 105;
        public const int LED_RING             = 107;
        public const int LED_SPEAKER          = 108;
        public const int LED_PSEUDO_OFF_HOOK  = 109;

#endregion

#region TelephonyKey

        public const int TEL_HOOK_SWITCH      = 201;
        public const int TEL_PHONE_MUTE       = 202;
        public const int TEL_REDIAL           = 204;
        public const int TEL_VOICE_MAIL       = 205;
        public const int TEL_FLASH            = 206;
        public const int TEL_SPEAKER_PHONE    = 207;
        public const int TEL_REJECT_CALL      = 208;
        public const int TEL_ON_LINE          = 209;
        public const int TEL_LINE_BUSY        = 210;
        public const int TEL_RINGER           = 221;
        public const int TEL_OUT_OF_RANGE     = 222;
        /// <summary>
        /// Digit keys run consecutively from 230 to 239, so digit d has id TEL_PHONE_KEY_0 + d; for
        /// example 5 gives 235, and star and pound follow at 240 and 241.
        /// </summary>
        public const int TEL_PHONE_KEY_0      = 230;
        public const int TEL_PHONE_KEY_1      = 231;
        public const int TEL_PHONE_KEY_2      = 232;
        public const int TEL_PHONE_KEY_3      = 233;
        public const int TEL_PHONE_KEY_4      = 234;
        public const int TEL_PHONE_KEY_5      = 235;
        public const int TEL_PHONE_KEY_6      = 236;
        public const int TEL_PHONE_KEY_7      = 237;
        public const int TEL_PHONE_KEY_8      = 238;
        public const int TEL_PHONE_KEY_9      = 239;
        public const int TEL_PHONE_KEY_STAR   = 240;
        public const int TEL_PHONE_KEY_POUND  = 241;
        public const int TEL_SPEED_DIAL       = 242;
        public const int BUT_PHONE_KEY_CLEAR  = 250;
        public const int TEL_PSEUDO_HOOK_SWITCH = 251;

#endregion

#region TelephonyProperties

        public const int CALLER_ID            = 4005;
        public const int BUSY_LIGHT_STATE     = 4015;

#endregion

        /// <summary>
        /// Sits outside every region and above every other id here.
        /// </summary>
        public const int USE_IN_BAND_RINGER   = 10000;
    }
}
