/*
 * Write-only: sends a Set packet carrying the sub-command and the value byte, and waits for the
 * reply without reading it.
 */
using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// Power save (0 off, 1 on): command 0x13, sub-command 0x06.
    /// </summary>
    public static class GnpConfigPowersave
    {
        /// <summary>
        /// The value goes out as given; nothing limits it to 0 or 1.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x06, value },
            });
        }
    }
}
