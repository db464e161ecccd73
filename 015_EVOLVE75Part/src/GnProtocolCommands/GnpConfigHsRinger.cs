using System.Linq;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The ringer of one phone target (0 off, 1 on): command 0x13, sub-command 0x04, the target in the first data byte.
    /// </summary>
    public static class GnpConfigHsRinger
    {
        /// <summary>
        /// The reply's data after the echoed sub-command: the target, then the ringer value.
        /// </summary>
        public static byte[] Read(IGnProtocol gnProtocol, byte gnpDestinationAddress, GnpEhookTarget target)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x04, (byte)target },
            });

            return responsePacket.Data.Skip(1).ToArray();
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, GnpEhookTarget target, byte value)
        {
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x04, (byte)target, value },
            });
        }
    }
}
