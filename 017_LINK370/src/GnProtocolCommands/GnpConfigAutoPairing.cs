using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// Whether the dongle pairs by itself with a headset that asks: command 0x13, sub-command 0x07.
    /// </summary>
    public static class GnpConfigAutoPairing
    {
        public static bool Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x07 },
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
                Data = new byte[] { 0x07, (byte)(value ? 1 : 0) },
            });
        }
    }
}
