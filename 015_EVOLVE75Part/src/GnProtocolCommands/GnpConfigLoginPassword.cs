using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The login password, all zeros when none is set: command 0x13, sub-command 0x01.
    /// </summary>
    public static class GnpConfigLoginPassword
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
                Data = new byte[] { 0x01 },
            });

            return responsePacket.Data.Skip(1).ToArray();
        }

        /// <summary>
        /// Clears the password (writes zeros), for a user who forgot it.
        /// </summary>
        public static void Clear(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x01, 0, 0, 0, 0 },
            });
        }
    }
}
