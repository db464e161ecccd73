using GnProtocol;

namespace SPEAK710.GnProtocolCommands
{
    /// <summary>
    /// The battery status: command 0x12, sub-command 0x02. The reply's data is returned whole:
    /// Data[1] flags (bit 0 charging, bit 1 low), Data[2] the level in percent.
    /// </summary>
    public static class GnpStatusHsBattery
    {
        public static byte[] Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x12,
                Data = new byte[] { 0x02 },
            });

            return responsePacket?.Data;
        }
    }
}
