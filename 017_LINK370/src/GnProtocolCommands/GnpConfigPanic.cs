using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// The panic log: five 32-bit little-endian values, the first the total count: command 0x13, sub-command 0x10.
    /// </summary>
    public static class GnpConfigPanic
    {
        /// <summary>
        /// The reply's data after the echoed sub-command.
        /// </summary>
        public static byte[] Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x10 },
            });

            return responsePacket.Data.Skip(1).ToArray();
        }
    }
}
