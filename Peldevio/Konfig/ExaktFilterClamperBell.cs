/*
 * Limits a bell filter's frequency, gain and Q to bounds held in protected fields, which
 * subclasses set in their constructors, and publishes those bounds as JSON.
 */
using Peldevio.ossExaktXml;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class ExaktFilterClamperBell : ExaktFilterClamper<FilterBell>
    {
        public override JsonObject Json
        {
            get
            {
                JsonObject ret = new JsonObject();

                ret.Add("minFrequencyHz", new JsonValueDouble(iMinFrequencyHz));
                ret.Add("maxFrequencyHz", new JsonValueDouble(iMaxFrequencyHz));
                ret.Add("minGainDb", new JsonValueDouble(iMinGainDb));
                ret.Add("maxGainDb", new JsonValueDouble(iMaxGainDb));

                // Bounds are published as bandwidth in octaves, not Q. The largest Q is paired
                // with the minimum bandwidth and the smallest Q with the maximum.
                var minBandwidthOcts = BandwidthOctsQConverter.QToBandwidthOcts(iMaxQ);
                var maxBandwidthOcts = BandwidthOctsQConverter.QToBandwidthOcts(iMinQ);
                ret.Add("minBandwidthOcts", new JsonValueDouble(minBandwidthOcts));
                ret.Add("maxBandwidthOcts", new JsonValueDouble(maxBandwidthOcts));

                return ret;
            }
        }

        /// <summary>
        /// Returns a new FilterBell and leaves aFilter unchanged. Each field is limited on its own
        /// by the three-argument Clamp.
        /// </summary>
        public override FilterBell Clamp(FilterBell aFilter)
        {
            FilterBell ret = new FilterBell();

            ret.FrequencyHz = Clamp(aFilter.FrequencyHz, iMinFrequencyHz, iMaxFrequencyHz);
            ret.GainDb = Clamp(aFilter.GainDb, iMinGainDb, iMaxGainDb);
            ret.Q = Clamp(aFilter.Q, iMinQ, iMaxQ);

            return ret;
        }

        /// <summary>
        /// All six bounds stay at zero until a subclass constructor assigns them.
        /// </summary>
        protected double iMinFrequencyHz;
        protected double iMaxFrequencyHz;
        protected double iMinGainDb;
        protected double iMaxGainDb;
        protected double iMinQ;
        protected double iMaxQ;
    }
}
