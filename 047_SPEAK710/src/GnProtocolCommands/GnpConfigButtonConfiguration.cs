/*
 * Reads and writes the Smart button's configuration index with one blocking exchange per call. The
 * byte is passed through without interpretation; its meaning lies with the choices the caller maps
 * it to.
 */
using GnProtocol;

namespace SPEAK710.GnProtocolCommands
{
    /// <summary>
    /// The Smart button's function, an index into the button configuration's choices: command 0x13, sub-command 0x0D.
    /// </summary>
    public static class GnpConfigButtonConfiguration
    {
        public static byte Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x0D },
            });

            // Data[0] echoes the sub-command, so the value is at Data[1].
            return responsePacket.Data[1];
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            // The value is sent as given, without a range check, and the reply is not used.
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x0D, value },
            });
        }
    }
}
