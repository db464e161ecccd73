/*
 * One stored value for a parameter, keyed by its parameter id.
 */
namespace PelleNex
{
    internal struct ParameterValue
    {
        public int parameterId;
        public object value;
    }
}
