using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Tells the device a host has attached: command 0x0D, sub-command 0x01, no reply.
    /// </summary>
    public static class GnpDeviceAttachEvent
    {
        public static void SendEvent(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.NotificationWithNoResponse,
                Command = 0x0D,
                Data = new byte[] { 0x01 },
            });
        }
    }
}
