/*
 * Reads and writes the protection level byte on the device at the given address, each call a
 * single exchange that waits for the reply.
 */
using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The audio protection level (0 sound spikes only, 1 also limits the daily exposure): command 0x13, sub-command 0x16.
    /// </summary>
    public static class GnpConfigAudioProtection
    {
        /// <summary>
        /// Sends a Request holding only the sub-command and returns the level unchanged.
        /// </summary>
        public static byte Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x16 },
            });

            // Data[0] is the echoed sub-command, so the level is at index 1; a reply under two
            // bytes throws.
            return responsePacket.Data[1];
        }

        /// <summary>
        /// Sends a Set of sub-command then level; the value is not range-checked and the reply is
        /// not examined.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x16, value },
            });
        }
    }
}
