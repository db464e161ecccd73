using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Rejecting an incoming mobile call while on another call (0 off, 1 on): command 0x13, sub-command 0x15.
    /// </summary>
    public static class GnpConfigAutoRejectMobileCall
    {
        public static bool Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x15 },
            });

            // Data[1] is the flag; any non-zero value means on.
            return responsePacket.Data[1] != 0;
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, bool value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x15, (byte)(value ? 1 : 0) },
            });
        }
    }
}
