/*
 * Parses and formats doubles with the invariant culture, so "1.5" reads and writes the same under
 * any system locale.
 */
using System;
using System.Globalization;

namespace Peldevio.Konfig
{
    public class DoubleConverter
    {
        public static double ToDouble(string aString)
        {
            return Double.Parse(aString, CultureInfo.InvariantCulture);
        }

        public static string ToString(double aDouble)
        {
            return aDouble.ToString(CultureInfo.InvariantCulture);
        }
    }
}
