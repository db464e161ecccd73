/*
 * Pairs a headset's byte address with its Device and stored parameter values.
 */
using System.Collections.Generic;

namespace PelleNex
{
    internal struct AttachedHeadset
    {
        public byte address;
        public Device headset;
        public List<ParameterValue> parameterValues;
    }
}
