/*
 * Reads and writes the headset's tone preference with command 0x13, sub-command 0x11. Each call
 * sends one packet and blocks until the device replies.
 */
using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The audio preference for all sounds (0 normal, 1 bass, 2 treble): command 0x13, sub-command 0x11.
    /// </summary>
    public static class GnpConfigTone
    {
        public static byte Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x11 },
            });

            // The tone is the reply data byte at index 1. Reply data shorter than two bytes makes
            // this index throw.
            return responsePacket.Data[1];
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte value)
        {
            // A Set packet carries the new value after the sub-command byte. The reply is awaited
            // but its contents are not checked.
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x11, value },
            });
        }
    }
}
