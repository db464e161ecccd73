using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceApi
{
    /// <summary>
    /// Display names for values read from devices. Never returns null; unknown values get a
    /// numbered name. The region, DECT region and hook switch numbering is this library's choice.
    /// </summary>
    public static class Utilities
    {
        private static readonly Dictionary<int, string> regions = new Dictionary<int, string>
        {
            { 0, "Global" }, { 1, "Europe" }, { 2, "North America" }, { 3, "Asia Pacific" }, { 4, "China" }, { 5, "Japan" }
        };

        private static readonly Dictionary<int, string> dectRegions = new Dictionary<int, string>
        {
            { 0, "EU" }, { 1, "US" }, { 2, "Australia" }, { 3, "Latin America" }, { 4, "Japan" }, { 5, "Taiwan" }, { 6, "Korea" }
        };

        private static readonly Dictionary<int, string> ehookProtocols = new Dictionary<int, string>
        {
            { 0, "Off" }, { 1, "DHSG" }, { 2, "MSH" }
        };

        /// <summary>
        /// bytes[0] is the value pack level, bytes[1] the service pack level: {3, 1} gives "VP3 SP1",
        /// {3, 0} gives "VP3"; null, short or all-zero input gives "".
        /// </summary>
        public static string GetValueAndServicePackString(byte[] valueAndServicePack)
        {
            if (valueAndServicePack == null || valueAndServicePack.Length < 2)
                return string.Empty;
            var parts = new List<string>();
            if (valueAndServicePack[0] != 0)
                parts.Add("VP" + valueAndServicePack[0]);
            if (valueAndServicePack[1] != 0)
                parts.Add("SP" + valueAndServicePack[1]);
            return string.Join(" ", parts);
        }

        /// <summary>Language ids are Windows language ids (LCID), e.g. 0x0409 gives "English (United States)".</summary>
        public static string GetLanguageName(int languageId)
        {
            try
            {
                return new CultureInfo(languageId).EnglishName;
            }
            catch (ArgumentException)
            {
                return "Language " + languageId;
            }
        }

        public static string GetRegionName(int regionId)
        {
            return Lookup(regions, regionId, "Region ");
        }

        public static string GetDectRegionName(int dectRegionId)
        {
            return Lookup(dectRegions, dectRegionId, "DECT region ");
        }

        public static string GetRingtoneName(int ringtoneId)
        {
            return "Ringtone " + ringtoneId;
        }

        public static string GetEhookProtocolName(int ehookProtocolId)
        {
            return Lookup(ehookProtocols, ehookProtocolId, "Hook switch protocol ");
        }

        private static string Lookup(Dictionary<int, string> names, int id, string unknownPrefix)
        {
            string name;
            return names.TryGetValue(id, out name) ? name : unknownPrefix + id;
        }
    }
}
