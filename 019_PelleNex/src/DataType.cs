/*
 * Parameter data types; Int32 aliases Integer, while Byte and Int16 take 5 and 6.
 */
namespace PelleNex
{
    public enum DataType
    {
        Void,
        Boolean,
        Integer,
        String,
        Binary,
        Undefined = Void, Int32 = Integer, Byte = 5, Int16 = 6
    }
}
