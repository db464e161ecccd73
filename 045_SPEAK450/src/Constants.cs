// Parameter and command ids used by the plug-in; they are the ids of Resources/DeviceParameters.xml.
namespace SPEAK450
{
    /// <summary>Enums, since Settings casts them to int. 4 is the common audio device name, 5050 the part number, 10005 the target softphone.</summary>
    internal enum Parameter
    {
        WINDOWS_AUDIO_DEVICE_NAME = ParameterIds.AUDIO_NAME,
        NAME_DEVICE = 5050,
        RESET = 4502,
        RINGONBEAT_HEADSET = 4503,
        TELEPHONY_CONTROL_METHOD = 4504,
        BLUETOOTH_DEVICE_NAME = 4505,
        TARGET_SOFTPHONE_GUID = 10005
    }

    /// <summary>A command is sent with the id of the parameter whose support shows it.</summary>
    internal enum Command
    {
        RESET = Parameter.RESET
    }

    /// <summary>Const ints, since PluginDevice uses them as case labels.</summary>
    internal static class ParameterIds
    {
        public const int AUDIO_NAME = 4;
        public const int SERIAL_NUMBER = 3501;
        public const int BATTERY_STATUS_BY_ARRAY = 4999;
        public const int BATTERY_LEVEL_PERCENTAGE = 5000;
        public const int BATTERY_LOW_STATUS = 5001;
        public const int BATTERY_CHARGING_STATUS = 5002;
        public const int BATTERY_STATUS_EVENT = 5003;
    }
}
