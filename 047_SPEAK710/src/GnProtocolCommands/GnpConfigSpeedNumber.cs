/*
 * Reads and writes the Smart button's speed dial number as ASCII text. Each call is one blocking
 * exchange. Write prefixes the text with its byte count, and Read takes that count from the reply.
 */
using System.Linq;
using System.Text;
using GnProtocol;

namespace SPEAK710.GnProtocolCommands
{
    /// <summary>
    /// The speed dial number of the Smart button: command 0x13, sub-command 0x0A; the text is length-prefixed (Data[1] length, text from Data[2]).
    /// </summary>
    public static class GnpConfigSpeedNumber
    {
        public static string Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x0A },
            });

            // Data[1] is the byte count. For example, Data {0x0A, 2, '1', '2'} gives "12".
            return Encoding.ASCII.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, string value)
        {
            // A null number is sent as empty text with length 0. Encoding.ASCII replaces any
            // non-ASCII character with '?'.
            byte[] text = Encoding.ASCII.GetBytes(value ?? string.Empty);
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x0A, (byte)text.Length }.Concat(text).ToArray(),
            });
        }
    }
}
