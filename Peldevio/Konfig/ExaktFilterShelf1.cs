/*
 * Turns first-order shelf filters into JSON with the type tag "shelf1" and reads them back. The
 * JSON frequency is a half-gain frequency, not the stored filter frequency. FilterJson converts
 * outward and FromJson converts back, using a factor that depends on the gain. Whether that factor
 * multiplies or divides depends on whether the filter is a low or a high shelf.
 */
using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;
using System.Linq;

namespace Peldevio.Konfig
{
    public class ExaktFilterShelf1
    {
        private const string kType = "shelf1";

        public static JsonObject ToJson(string aName, FilterShelf1 aFilter, FilterShelf1 aDefaultFilter, ExaktFilterClamper<FilterShelf1> aClamper)
        {
            return ExaktFilter<FilterShelf1>.ToJson(aName, kType, aFilter, aDefaultFilter, aClamper, FilterJson);
        }

        private static JsonObject FilterJson(FilterShelf1 aFilter)
        {
            // The stored FrequencyHz is converted before writing, so JSON readers see the
            // half-gain value.
            double halfGainFrequencyHz = FilterFrequencyToHalfGainFrequency(aFilter.FrequencyHz, aFilter.GainDb, aFilter.LowShelf);

            JsonObject ret = new JsonObject();

            ret.Add("FrequencyHz", new JsonValueDouble(halfGainFrequencyHz));
            ret.Add("GainDb", new JsonValueDouble(aFilter.GainDb));
            ret.Add("LowShelf", new JsonValueBool(aFilter.LowShelf));

            return ret;
        }

        /// <summary>
        /// Convert JSON Value to FilterShelf1
        /// </summary>
        /// <param name="aJson"></param>
        /// <returns>FilterShelf1 created from the JSON</returns>
        public static FilterShelf1 FromJson(JToken aJson)
        {
            double halfGainFrequencyHz = DoubleConverter.ToDouble(aJson["FrequencyHz"].Value<string>());
            double gainDb = DoubleConverter.ToDouble(aJson["GainDb"].Value<string>());
            // LowShelf is read as text and parsed with bool.Parse, which accepts "True" or "False"
            // in any letter case and throws on anything else.
            bool lowShelf = bool.Parse(aJson["LowShelf"].Value<string>());

            // Undoes the conversion in FilterJson, so a value that is written out and read back
            // keeps its filter frequency.
            double filterFrequencyHz = HalfGainFrequencyToFilterFrequency(halfGainFrequencyHz, gainDb, lowShelf);

            return new FilterShelf1()
            {
                FrequencyHz = filterFrequencyHz,
                GainDb = gainDb,
                LowShelf = lowShelf
            };
        }

        /// <summary>
        /// Multiplies the frequency by 10^(-0.025·|gain|) for a low shelf and by 10^(+0.025·|gain|)
        /// for a high shelf. The sign of the gain is ignored. Example: a low shelf at 100 Hz with 8
        /// dB gain gives 100 × 10^-0.2 ≈ 63.1 Hz.
        /// </summary>
        public static double FilterFrequencyToHalfGainFrequency(double aFrequencyHz, double aGainDb, bool aLowShelf)
        {
            if (aLowShelf)
            {
                return aFrequencyHz * Math.Pow(10, -0.025 * Math.Abs(aGainDb));
            }
            else
            {
                return aFrequencyHz * Math.Pow(10, 0.025 * Math.Abs(aGainDb));
            }
        }

        /// <summary>
        /// Exact inverse of FilterFrequencyToHalfGainFrequency for the same gain and shelf type:
        /// 63.1 Hz on an 8 dB low shelf returns to about 100 Hz.
        /// </summary>
        public static double HalfGainFrequencyToFilterFrequency(double aFrequencyHz, double aGainDb, bool aLowShelf)
        {
            if (aLowShelf)
            {
                return aFrequencyHz * Math.Pow(10, 0.025 * Math.Abs(aGainDb));
            }
            else
            {
                return aFrequencyHz * Math.Pow(10, -0.025 * Math.Abs(aGainDb));
            }
        }
    }
}
