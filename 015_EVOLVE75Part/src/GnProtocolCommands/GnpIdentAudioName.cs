/*
 * Asks the device for its audio name with command 0x02, sub-command 0x15, and decodes the reply
 * text as UTF-8.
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
    public static class GnpIdentAudioName
    {
        /// <summary>
        /// Get audio name command.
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
                Data = new byte[] { 0x15 },
            };

            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(packetToSend);

            // A missing reply or missing reply data yields null instead of an exception.
            if ((responsePacket != null) && (responsePacket.Data != null))
            {
                // Data index 1 holds the text length. A length of zero also returns null, so
                // callers never get an empty string from this method.
                if (responsePacket.Data[1] > 0)
                {
                    // The text starts at index 2. A length byte larger than the remaining data
                    // makes GetString throw.
                    return Encoding.UTF8.GetString(responsePacket.Data, 2, responsePacket.Data[1]);
                }
            }

            return null;
        }
    }
}
