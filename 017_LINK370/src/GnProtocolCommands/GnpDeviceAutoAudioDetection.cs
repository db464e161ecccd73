using System.Linq;
using GnProtocol;

namespace LINK370.GnProtocolCommands
{
    /// <summary>
    /// Whether the adapter opens an audio link by itself when the PC plays audio: command 0x0D, sub-command 0x40.
    /// </summary>
    public static class GnpDeviceAutoAudioDetection
    {
        public static bool Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x0D,
                Data = new byte[] { 0x40 },
            });

            // Data[1] is the flag; any non-zero value means on.
            return responsePacket.Data[1] != 0;
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, bool value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x0D,
                Data = new byte[] { 0x40, (byte)(value ? 1 : 0) },
            });
        }
    }
}
