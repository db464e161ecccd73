/*
 * Usage kinds None, Button, Value and ValueArr, numbered from zero.
 */
namespace PelleNex
{
    internal enum UsageType
    {
        None,
        Button,
        Value,
        ValueArr
    }
}
