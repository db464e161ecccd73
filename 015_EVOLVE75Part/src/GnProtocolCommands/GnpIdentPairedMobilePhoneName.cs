using System.Text;
using GnProtocol;

namespace EVOLVE75_Part.GnProtocolCommands
{
    /// <summary>
    /// The name of the mobile phone paired at a device index: command 0x02, sub-command 0x1C, the index in the
    /// first data byte. Reply (and the event the device sends when a phone pairs or goes): index, length, UTF-8 name.
    /// </summary>
    public static class GnpIdentPairedMobilePhoneName
    {
        /// <summary>
        /// An empty string when no phone is paired at that index.
        /// </summary>
        public static string Read(IGnProtocol gnProtocol, byte gnpDestinationAddress, byte deviceIndex)
        {
            GnpPacket responsePacket = gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket
            {
                DestinationAddress = gnpDestinationAddress,
                Type = GnpPacket.PacketType.Request,
                Command = 0x02,
                Data = new byte[] { 0x1C, deviceIndex },
            });

            if (responsePacket.Data.Length < 3)
            {
                return string.Empty;
            }

            return Encoding.UTF8.GetString(responsePacket.Data, 3, responsePacket.Data[2]);
        }
    }
}
