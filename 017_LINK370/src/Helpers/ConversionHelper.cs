using System;
using System.Globalization;
using System.Linq;

namespace LINK370.Helpers
{
    public static class ConversionHelper
    {
        /// <summary>
        /// Hex digits to bytes, two digits a byte: "001A7DDA7113" gives 00 1A 7D DA 71 13. Null for
        /// null, an odd length or a non-hex digit.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (hex == null || hex.Length % 2 != 0 || !hex.All(Uri.IsHexDigit))
            {
                return null;
            }

            return Enumerable.Range(0, hex.Length / 2)
                .Select(i => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
