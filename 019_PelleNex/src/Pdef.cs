using System;

namespace PelleNex
{
    /// <summary>
    /// Byte offsets and code values of the device packet format; the index constants give each
    /// field's fixed position in a frame.
    /// </summary>
    class Pdef
    {
        /// <summary>
        /// Upper bound on a frame's length in bytes.
        /// </summary>
        public const int PROTOCOL_MAX_LENGTH = 63;
        /// <summary>
        /// Highest packet id value used.
        /// </summary>
        public const byte MAX_PACKET_ID = 250;

        public const int TO_ADDR_INDEX = 0;		/* To address */
        public const int FROM_ADDR_INDEX = 1;		/* From address, sender */
        public const int PACKET_ID_INDEX = 2;	/* Packet number/id */
        public const int ATT_LENGTH_INDEX = 3;	/* Attribute length */
        public const int MAIN_CMD_INDEX = 4;	/* Main command */
        public const int SUB_CMD_INDEX = 5;		/* Sub command */
	    /// <summary>
	    /// On a NACK reply this byte holds the NACK status instead of payload.
	    /// </summary>
	    public const int DATA_START_INDEX = 6;	/* Start of extra data/NACK status */
        /// <summary>
        /// String payloads begin one byte after DATA_START_INDEX.
        /// </summary>
        public const int STRING_START_INDEX = 7;	/* Start of sting data */
      
        /* Command request in attribute */
        public const int READ_ATTRIB = 0b01000000;
        /// <summary>
        /// READ and WRITE use the top two bits separately; REPLY sets both, so test both bits to
        /// tell a reply from a read or write.
        /// </summary>
        public const int WRITE_ATTRIB = 0b10000000;

        /* Command attributes */
        public const int REPLY_ATTRIB = 0b11000000;

        /* NACK/OK main/sub commands */
        public const int NACK_UNKNOWN_CMD = 252;
        /// <summary>
        /// NACK and ACK codes sit at the top of the byte range, 252 to 255.
        /// </summary>
        public const int NACK_ILLEGAL_ADDR_CMD = 253;
        public const int NACK_CMD = 254;
        public const int ACK_CMD = 255;

        /* NACK sub commands */
        public const int NACK_NO_SUB_CMD = 0;
        /// <summary>
        /// NACK sub codes count down from 255, from 255 to 244.
        /// </summary>
        public const int NACK_UNKNOWN_SUB_CMD = 255;
        public const int NACK_NO_MORE_DATA_SUB_CMD = 254;
        public const int NACK_ACCESS_DENIED_SUB_CMD = 253;
        public const int NACK_NO_SPACE_SUB_CMD = 252;
        public const int NACK_OUT_OF_SEQ_SUB_CMD =	251;		
        public const int NACK_ILLEGAL_PARAM_SUB_CMD = 250;
        public const int NACK_REPLY_ERROR_SUB_CMD = 249;
        public const int NACK_INTERNAL_ERROR_SUB_CMD = 248;
        public const int NACK_FILE_NOT_FOUND_SUB_CMD = 247;
        public const int NACK_UNKNOWN_MAIN_CMD = 246;
        public const int NACK_ILLEGAL_ADDR_SUB_CMD	 =	245;
        public const int NACK_TRANSMIT_FAILED_SUB_CMD =	244;

        /* Dock status */
        public const  int STATUS_USB_ONLINE_BIT = 1;	/* Controller is connected to host */
        /// <summary>
        /// Dock status values are single bits, combined with OR; 1 | 8 = 9 means online and muted.
        /// </summary>
        public const int STATUS_USB_OFFHOOK_BIT = 2;	/* In call */
        public const int STATUS_USB_BUSY_BIT = 4;	/* Ringing */
        public const int STATUS_USB_MUTED_BIT = 8;	/* Mute */
        public const int STATUS_USB_SPEAKER_PHONE_BIT = 16;	/* Speaker phone status */
        public const int STATUS_USB_PSEUDO_OFFHOOK_BIT = 32;	/* Normally 0, some softphones might need this, Mostly this bit needs to be updated periodically */

        /* Headset status */
        public const byte BATTERY_CHARGING_BIT = 1;	/* Headset status is charging = 1, not charging = 0. */
        public const byte BATTERY_LOW_BIT = 2;	/* Headset status is battery low = 1, battery normal = 0. */
    }
}
