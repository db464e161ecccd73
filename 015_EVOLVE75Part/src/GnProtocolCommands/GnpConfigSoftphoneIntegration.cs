/*
 * Reads and writes the softphone integration byte as a raw value, leaving any value other than 0
 * for the caller to interpret.
 */
using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Softphone integration on the device (0 off): command 0x13, sub-command 0x03.
    /// </summary>
    public static class GnpConfigSoftphoneIntegration
    {
        public static byte Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x03 },
            });

            // Returns the byte after the echoed sub-command unchanged; a reply under two bytes
            // throws.
            return responsePacket.Data[1];
        }

        /// <summary>
        /// Any byte is sent without checking, and the reply is ignored.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x03, value },
            });
        }
    }
}
