using System.Linq;
using System.Text;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The part number (stock keeping unit): command 0x13, sub-command 0x09; Data[1] is the length, the ASCII text follows.
    /// </summary>
    public static class GnpConfigSkuId
    {
        /// <summary>
        /// Null when the device holds none (length 0).
        /// </summary>
        public static string Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x09 },
            });

            if (responsePacket.Data.Length < 2 || responsePacket.Data[1] == 0)
            {
                return null;
            }

            return Encoding.ASCII.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
        }
    }
}
