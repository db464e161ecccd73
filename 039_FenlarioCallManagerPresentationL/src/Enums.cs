namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// State of a phone (target) as the phone state area shows it; its name is the event data
    /// a target raises when pressed.
    /// </summary>
    public enum PhoneStates
    {
        Enabled,
        Disabled,
        ActiveCall,
        OnHold,
        NWayCall,
        Parked
    }

    /// <summary>
    /// Which phone state area is shown.
    /// </summary>
    public enum Targets
    {
        None,
        OneTarget,
        TwoTargets,
        ThreeTargets
    }

    /// <summary>
    /// Number of enabled targets.
    /// </summary>
    public enum TargetsCount
    {
        OnePhoneAttached = 1,
        TwoPhonesAttached = 2,
        ThreePhonesAttached = 3
    }

    public enum ArcType
    {
        Active,
        Bridged,
        InActive,
        UnBridged
    }

    /// <summary>
    /// Sum of the plugged targets: softphone 1, desk phone 2, mobile phone 4.
    /// </summary>
    public enum PluggedPhoneStates
    {
        NoDevicePlugged = 0,
        SPPlugged = 1,
        HPPlugged = 2,
        HPSPPlugged = 3,
        MPPlugged = 4,
        MPSPPlugged = 5,
        MPHPPlugged = 6,
        MPHPSPPlugged = 7
    }

    /// <summary>
    /// The names are the event data the buttons raise.
    /// </summary>
    public enum Button111Type
    {
        OffHook,
        OnHook
    }

    public enum Button120Type
    {
        Muted,
        UnMuted,
        OnHook,
        Separator,
        MSHOnHook
    }

    public enum Button240Type
    {
        Resume,
        UnPark,
        OffHook,
        MSHOffHook
    }

    public enum Button74Type
    {
        Close,
        NavUp,
        NavDown
    }

    public enum DockType
    {
        None,
        Primary,
        Secondary,
        New,
        Incompatible,
        NoDockSupport
    }

    /// <summary>
    /// No option type is named by the code.
    /// </summary>
    public enum OptionsType
    {
    }

    /// <summary>
    /// The device's audio link value (JCM_CNFG_AUDIO_LINK); no value is named by the code.
    /// </summary>
    public enum AudioLinkType
    {
    }

    /// <summary>
    /// Bits of the plugged status tested by the one-target view.
    /// </summary>
    public static class Constants
    {
        public const int MAIN_PHONE_ONE = 1;
        public const int HEADSET_PIGGYBACK_TWO = 2;
        public const int MOBILE_PHONE_FOUR = 4;
    }
}

namespace Fenlario.CallManager.PresentationLayer.Controls
{
}
