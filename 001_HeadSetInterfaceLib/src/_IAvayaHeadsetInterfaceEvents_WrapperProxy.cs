/*
 * Declares COM event-handler delegates for session-updated and unheld headset events, each
 * receiving the affected connection id as a 16-bit short.
 */
namespace HeadSetInterfaceLib {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// TypeIdentifier lets the runtime treat embedded copies with this scope GUID and name as one
    /// type across assemblies.
    /// </summary>
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IAvayaHeadsetInterfaceEvents_SessionUpdatedEventEventHandler")]
    public delegate void _IAvayaHeadsetInterfaceEvents_SessionUpdatedEventEventHandler([In] short nConnectionId);
    
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IAvayaHeadsetInterfaceEvents_UnheldEventEventHandler")]
    public delegate void _IAvayaHeadsetInterfaceEvents_UnheldEventEventHandler([In] short nConnectionId);
}
