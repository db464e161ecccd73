/*
 * Names the Stealth headset's parameters and adds IDeviceBase extension methods that take those
 * names. Each method casts the enum value to its int id and forwards to the matching IParameter
 * method, leaving targetGnpAddress at its default. No method adds checks, conversion or error
 * handling, so whatever the device's method returns or throws reaches the caller unchanged.
 */
namespace DeviceApi.DataProvider.Parameter
{
    /// <summary>
    /// Parameter ids of the Stealth headset (this library's choice, 4201-4209).
    /// </summary>
    public enum ParameterId
    {
        /// <summary>
        /// Only the first member has a value and the rest count up by one, so P_SAFETONE is 4205;
        /// reordering members changes the ids sent to the device.
        /// </summary>
        P_PRODUCT_VARIANT = 4201,
        P_VOICE_LANGUAGE,
        P_PARTNUMBER,
        P_SOUND_CHARACTER,
        P_SAFETONE,
        P_MUTE_TONE,
        P_VOICEOPT,
        P_MOB_AUTO_REJECT,
        P_FACTORY_RESET
    }

    public enum DataDirection { Get, Set }

    /// <summary>
    /// Typed access by ParameterId; every call goes to the device's int-id method.
    /// </summary>
    public static class ParameterExtensions
    {
        public static bool IsParameterSupported(this IDeviceBase device, ParameterId id)
        {
            return device.IsParameterSupported((int)id);
        }

        public static bool GetBooleanParameter(this IDeviceBase device, ParameterId id, DataDirection direction)
        {
            return device.GetBooleanParameter((int)id);
        }

        public static int GetIntegerParameter(this IDeviceBase device, ParameterId id, DataDirection direction)
        {
            return device.GetIntegerParameter((int)id);
        }

        public static string GetStringParameter(this IDeviceBase device, ParameterId id, DataDirection direction)
        {
            return device.GetStringParameter((int)id);
        }

        public static byte[] GetByteArrayParameter(this IDeviceBase device, ParameterId id, DataDirection direction)
        {
            return device.GetByteArrayParameter((int)id);
        }

        public static void SetParameter(this IDeviceBase device, ParameterId id, bool value, DataDirection direction)
        {
            device.SetParameter((int)id, value);
        }

        public static void SetParameter(this IDeviceBase device, ParameterId id, int value, DataDirection direction)
        {
            device.SetParameter((int)id, value);
        }

        /// <summary>
        /// The overload is picked by the value's static type, and there is no string overload here,
        /// so string values go through the int-id IParameter method.
        /// </summary>
        public static void SetParameter(this IDeviceBase device, ParameterId id, byte[] value, DataDirection direction)
        {
            device.SetParameter((int)id, value);
        }
    }
}
