/*
 * Clamps a first-order shelf filter's gain and frequency to the limits held in the protected
 * fields, returning a new filter and leaving the input untouched; Json reports those same limits.
 */
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class ExaktFilterClamperShelf1 : ExaktFilterClamper<Peldevio.ossExaktXml.FilterShelf1>
    {
        protected double iMinFrequencyHz;
        protected double iMaxFrequencyHz;
        protected double iMinGainDb;
        protected double iMaxGainDb;

        public override ossExaktXml.FilterShelf1 Clamp(ossExaktXml.FilterShelf1 aFilter)
        {
            Peldevio.ossExaktXml.FilterShelf1 clampedFilter = new Peldevio.ossExaktXml.FilterShelf1();
            clampedFilter.GainDb = Clamp(aFilter.GainDb, iMinGainDb, iMaxGainDb);

            // Converted using the clamped gain, so the frequency limits apply to the half-gain
            // frequency of the filter actually produced.
            double halfGainFrequency = ExaktFilterShelf1.FilterFrequencyToHalfGainFrequency(aFilter.FrequencyHz, clampedFilter.GainDb, aFilter.LowShelf);

            double clampedHalfGainFrequency = Clamp(halfGainFrequency, iMinFrequencyHz, iMaxFrequencyHz);

            // Only a clamped value is converted back. Otherwise the input frequency is copied as
            // it is, so an in-range frequency avoids a rounding round trip.
            if (halfGainFrequency != clampedHalfGainFrequency)
            {
                clampedFilter.FrequencyHz = ExaktFilterShelf1.HalfGainFrequencyToFilterFrequency(clampedHalfGainFrequency, clampedFilter.GainDb, aFilter.LowShelf);
            }
            else
            {
                clampedFilter.FrequencyHz = aFilter.FrequencyHz;
            }
            clampedFilter.LowShelf = aFilter.LowShelf;

            return (clampedFilter);
        }

        public override JsonObject Json
        {
            get
            {
                JsonObject j = new JsonObject();
                j.Add("minFrequencyHz", new JsonValueDouble(this.iMinFrequencyHz));
                j.Add("maxFrequencyHz", new JsonValueDouble(this.iMaxFrequencyHz));
                j.Add("minGainDb", new JsonValueDouble(this.iMinGainDb));
                j.Add("maxGainDb", new JsonValueDouble(this.iMaxGainDb));
                return j;
            }
        }
    }
}
