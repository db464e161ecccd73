/*
 * Asks the device for its ID with command 0x02, sub-command 0x01, and returns the reply as ASCII
 * text.
 */
using System;
using System.Text;
using GnProtocol;
using GnProtocolOverUsbHid;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// Wrapper class for useful device operations.
    /// </summary>
    public static class GnpIdentId
    {
        /// <summary>
        /// Get device ID command.
        /// </summary>
        /// <param name="gnProtocol"></param>
        /// <param name="gnDestinationAddress"></param>
        public static string Read(IGnProtocol gnProtocol, byte gnDestinationAddress)
        {
            GnpPacket packetToSend = new GnpPacket()
            {
                Command = 0x02,
                DestinationAddress = gnDestinationAddress,
                Type = GnpPacket.PacketType.Command,
                Data = new byte[]{ 0x01 },
            };

            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(packetToSend);

            // Index 1 holds the length and the text starts at index 2. Unlike the audio name read,
            // a missing reply or missing data throws here, and a zero length gives an empty
            // string.
            return Encoding.ASCII.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
        }
    }
}
