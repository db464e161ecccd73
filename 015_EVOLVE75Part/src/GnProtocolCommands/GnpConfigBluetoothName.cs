/*
 * Reads and writes the name as a length-prefixed UTF-8 string inside one packet's data.
 */
using System.Linq;
using System.Text;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The headset's Bluetooth name: command 0x13, sub-command 0x0C; Data[1] is the length, the UTF-8 text follows.
    /// </summary>
    public static class GnpConfigBluetoothName
    {
        public static string Read(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x13,
                Data = new byte[] { 0x0C },
            });

            // The length counts bytes, not characters, e.g. Data {0x0C, 3, …} decodes the three
            // bytes after the length.
            return Encoding.UTF8.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
        }

        public static void Write(IGnProtocol gnProtocol, byte gnpDestinationAddress, string value)
        {
            // A null name is written as an empty one, with length 0.
            var name = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The length is cast to a byte, so a name over 255 UTF-8 bytes gets a wrapped length,
            // e.g. 300 bytes gives 44.
            gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Set,
                Command = 0x13,
                Data = new byte[] { 0x0C, (byte)name.Length }.Concat(name).ToArray(),
            });
        }
    }
}
