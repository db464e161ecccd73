using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Ends the configuration mode that GnpDeviceGetConfigModePermission granted: command 0x0D, sub-command 0x12.
    /// </summary>
    public static class GnpDeviceEndConfigMode
    {
        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x0D,
                Data = new byte[] { 0x12 },
            });
        }
    }
}
