using System;
using System.Collections.Generic;
using System.Linq;

namespace SPEAK710.Helpers
{
    public static class ListExtensions
    {
        /// <summary>
        /// A new list holding a clone of each element.
        /// </summary>
        public static List<T> Clone<T>(this List<T> list) where T : ICloneable
        {
            return list.Select(item => (T)item.Clone()).ToList();
        }
    }
}
