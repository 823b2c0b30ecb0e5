/*
 * Holds a double and serialises it as a JSON number with the invariant culture, so 0.5 is always
 * written "0.5".
 */
using System.Globalization;

using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class JsonValueDouble : IJson
    {
        private double iValue;
        
        public JsonValueDouble(double aValue)
        {
            iValue = aValue;
        }

        public string Serialise()
        {
            return iValue.ToString(CultureInfo.InvariantCulture);
        }
    }
}
