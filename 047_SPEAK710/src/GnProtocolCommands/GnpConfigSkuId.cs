using System.Text;
using GnProtocol;

namespace SPEAK710.GnProtocolCommands
{
    /// <summary>
    /// The stock keeping unit (part number): command 0x13, sub-command 0x09; the text is length-prefixed (Data[1] length, text from Data[2]).
    /// </summary>
    public static class GnpConfigSkuId
    {
        public static string Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x09 },
            });

            return Encoding.ASCII.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
        }
    }
}
