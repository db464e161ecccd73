/*
 * Byte-sized phone targets: the eight named ones take values 0 to 7 in declaration order, 255
 * means none, and Headset equals 0.
 */
namespace EVOLVE75_Part.GnProtocolCommands
{
    public enum GnpEhookTarget : byte
    {
        GNP_PHONE_TARGET_SOFT,
        GNP_PHONE_TARGET_HARD,
        GNP_PHONE_TARGET_MOBILE,
        GNP_PHONE_TARGET_MPHONELOCAL,
        GNP_PHONE_TARGET_SOFT2,
        GNP_PHONE_TARGET_HARD2,
        GNP_PHONE_TARGET_MOBILE2,
        GNP_PHONE_TARGET_MPHONELOCAL2,
        GNP_PHONE_TARGET_NONE = 255,
        Headset = GNP_PHONE_TARGET_SOFT // the slot the ringtone setting reads as target 0
    }
}
