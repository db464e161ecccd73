/*
 * Command attribute values in a byte's top two bits; Undefined equals Event.
 */
namespace PelleNex
{
    internal enum CmdAttribute
    {
        Event = 0x00,
        Read =  0x40,
        Write = 0x80,
        Reply = 0xc0,
        Undefined = Event
    };
}
