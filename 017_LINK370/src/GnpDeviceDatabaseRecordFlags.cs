/*
 * Flag set for device database records, naming only None.
 */
using System;

namespace LINK370
{
    [Flags]
    internal enum GnpDeviceDatabaseRecordFlags
    {
        None = 0x00,
    }
}
