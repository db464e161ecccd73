/*
 * Named integer parameter ids for settings, kept as constants so every user refers to one shared
 * set of values.
 */
namespace LINK370.Settings
{
    public class ParameterIds
    {
        public const int AUTO_AUDIO_LINK = 0xFA6;
        public const int BLUETOOTH_NAME = 0xFA7;
        public const int PREFERRED_SOFTPHONE = 0x13C1;
        public const int ENABLE_LED_PSEUDO_OFF_HOOK_CONTROL = 0x2714;
        public const int TARGET_SOFTPHONE_GUID = 0x2715;
    }
}
