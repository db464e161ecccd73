/*
 * Numbers four headset commands (attached, detached, name, other) from zero.
 */
namespace PelleNex
{
    internal enum Command
    {
        HeadsetAttached = 0,
        HeadsetDetached = 1,
        HeadsetName = 2,
        HeadsetOther = 3
    }
}
