/*
 * Sends a single Set packet with the sub-command as its only data byte and waits for the device's
 * reply, returning nothing from it.
 */
using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// Clears the dongle's pairing list: command 0x0D, sub-command 0x2C.
    /// </summary>
    public static class GnpBtProdTestPairingListResetCmd
    {
        /// <summary>
        /// Any failure comes from SendGnProtocolPacketAndWaitForResponse; nothing is caught here.
        /// </summary>
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x0D,
                Data = new byte[] { 0x2C },
            });
        }
    }
}
