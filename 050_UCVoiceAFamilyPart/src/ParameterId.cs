// Parameter ids used by the plug-in, named as in Resources/DeviceParameters.xml; the values are the
// ones the sibling families use for the same parameters (051 ParameterNames, 030, 041).
namespace UCVoiceAFamily_Part
{
    internal static class ParameterId
    {
        /// <summary>The name the headset has as a Windows audio device (051's AudioName).</summary>
        public const int PRODUCT_AS_NAME = 4;
        /// <summary>The preferred softphone code: 0 Lync, 7 SDK softphone, 255 standard.</summary>
        public const int PREFERRED_SOFTPHONE = 5057;
        /// <summary>The softphone the headset's calls go to, as a GUID string (051's TargetSoftPhoneGuid).</summary>
        public const int TARGET_SOFTPHONE_GUID = 10005;
    }

    /// <summary>Field counts for Version.ToString: major.minor.build, without the unit-test (revision) part.</summary>
    internal static class FirmwareVersionStringParts
    {
        public const int ExludeUnitTest = 3;
    }
}
