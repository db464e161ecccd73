using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The headset battery: command 0x12, sub-command 0x02. The device sends the same data as an event when it changes.
    /// </summary>
    public static class GnpStatusHsBattery
    {
        /// <summary>
        /// The whole reply data: the echoed sub-command, the flags (bit 0 charging, bit 1 low), the percentage, two reserved bytes.
        /// </summary>
        public static byte[] Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x12,
                Data = new byte[] { 0x02 },
            });

            return responsePacket.Data;
        }
    }
}
