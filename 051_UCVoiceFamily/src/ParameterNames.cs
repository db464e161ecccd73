// Parameter ids used by the plug-in, named as in Resources/DeviceParameters.xml.
namespace UCVoiceFamily
{
    /// <summary>Parameters every family member has: 10005, the softphone the headset's calls go to.</summary>
    internal class BaseParameterNames
    {
        public const int TargetSoftPhoneGuid = 10005;
    }

    /// <summary>Adds 4, the name the headset has as a Windows audio device.</summary>
    internal class ParameterNames : BaseParameterNames
    {
        public const int AudioName = 4;
    }
}
