/*
 * Pairing option bits, combined with OR. Value 2 is unnamed.
 */
using System;

namespace LINK370
{
    [Flags]
    internal enum GnpPairingFlags
    {
        None = 0,
        Le = 1,
        Connect = 4,
        Relay = 8
    }
}
