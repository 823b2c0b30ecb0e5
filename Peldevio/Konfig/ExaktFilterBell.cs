/*
 * Turns bell filters into JSON through the shared ExaktFilter builder with the type tag "bell",
 * and reads them back from a JSON token. Each of the three values is read as a string and
 * converted to a double.
 */
using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class ExaktFilterBell
    {
        private const string kType = "bell";

        public static JsonObject ToJson(string aName, FilterBell aFilter, FilterBell aDefaultFilter, ExaktFilterClamper<FilterBell> aClamper)
        {
            return ExaktFilter<FilterBell>.ToJson(aName, kType, aFilter, aDefaultFilter, aClamper, FilterJson);
        }

        /// <summary>
        /// These key names must match the ones FromJson reads.
        /// </summary>
        private static JsonObject FilterJson(FilterBell aFilter)
        {
            JsonObject ret = new JsonObject();

            ret.Add("FrequencyHz", new JsonValueDouble(aFilter.FrequencyHz));
            ret.Add("GainDb", new JsonValueDouble(aFilter.GainDb));
            ret.Add("Q", new JsonValueDouble(aFilter.Q));

            return ret;
        }

        /// <summary>
        /// Convert JSON Value to FilterBell
        /// </summary>
        /// <param name="aJson"></param>
        /// <returns>FilterBell created from the JSON</returns>
        public static FilterBell FromJson(JToken aJson)
        {
            // Only the three filter values are read back. The name, type, defaults and clamper
            // entries that ToJson adds are ignored.
            FilterBell ret = new FilterBell();
            ret.FrequencyHz = DoubleConverter.ToDouble(aJson["FrequencyHz"].Value<string>());
            ret.GainDb = DoubleConverter.ToDouble(aJson["GainDb"].Value<string>());
            ret.Q = DoubleConverter.ToDouble(aJson["Q"].Value<string>());
            return ret;
        }
    }
}
