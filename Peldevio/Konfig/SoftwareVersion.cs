/*
 * Compares dotted software versions ("4.50.0", "4.9") part by part as numbers; missing parts count
 * as zero and a part that is not a number compares as text.
 */
using System;
using System.Collections.Generic;

namespace Peldevio
{
    public static class SoftwareVersion
    {
        public static int Compare(string aA, string aB)
        {
            string[] a = (aA ?? string.Empty).Split('.');
            string[] b = (aB ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                string pa = (i < a.Length) ? a[i] : "0";
                string pb = (i < b.Length) ? b[i] : "0";
                uint na, nb;
                int result = (uint.TryParse(pa, out na) && uint.TryParse(pb, out nb)) ? na.CompareTo(nb) : string.CompareOrdinal(pa, pb);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }
    }

    public class SoftwareVersionComparer : IComparer<string>
    {
        public int Compare(string aA, string aB)
        {
            return SoftwareVersion.Compare(aA, aB);
        }
    }
}
