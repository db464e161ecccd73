/*
 * Device type bit flags. 0x04 has no name between Le and LinkPerm.
 */
using System;
using BluetoothDongleFeatureInterface;

namespace LINK370
{
    [Flags]
    internal enum GnpDeviceTypeFlags
    {
        None = 0x00,
        BrEdr = 0x01,
        Le = 0x02,
        LinkPerm = 0x08,
        Releay = 0x10,
    }
}
