/*
 * Reads and writes one byte of radio power through Request and Set packets for the same
 * sub-command, each waiting for the device's reply.
 */
using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// Radio power, 1 (normal) to 3 (lowest): command 0x13, sub-command 0x05.
    /// </summary>
    public static class GnpConfigRfPower
    {
        public static byte Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x05 },
            });

            // Data[0] of the reply echoes the sub-command, so the level is at index 1; a reply
            // shorter than two bytes throws IndexOutOfRangeException.
            return responsePacket.Data[1];
        }

        /// <summary>
        /// The byte is sent unchecked, so values outside 1 to 3 reach the device.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x05, value },
            });
        }
    }
}
