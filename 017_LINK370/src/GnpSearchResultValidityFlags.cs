/*
 * Validity mask naming each of bits 0 through 7 separately, one byte's worth.
 */
using System;

namespace LINK370
{
    [Flags]
    internal enum GnpSearchResultValidityFlags
    {
        None = 0x00,
        Bit0 = 0x01,
        Bit1 = 0x02,
        Bit2 = 0x04,
        Bit3 = 0x08,
        Bit4 = 0x10,
        Bit5 = 0x20,
        Bit6 = 0x40,
        Bit7 = 0x80,
    }
}
