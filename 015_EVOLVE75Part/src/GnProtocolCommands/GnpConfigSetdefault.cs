/*
 * Uses sub-command 0x02 both as a Set that triggers the restore and as a Request that reports
 * whether the defaults apply.
 */
using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Restores the device's default settings: command 0x13, sub-command 0x02; Read tells whether the defaults are in force.
    /// </summary>
    public static class GnpConfigSetdefault
    {
        /// <summary>
        /// Sends only the sub-command, with no value byte, and discards the reply.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x02 },
            });
        }

        public static bool Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x02 },
            });

            // Only exactly 1 counts as true; any other byte, e.g. 2, yields false, unlike the
            // non-zero tests of the on/off commands.
            return responsePacket.Data[1] == 1;
        }
    }
}
