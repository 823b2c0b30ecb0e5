/*
 * Sets bell bounds around a default filter: frequency within 2 Hz of it, gain no higher than 0 dB,
 * and bandwidth within 10% of its bandwidth.
 */
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class ExaktFilterClamperRoomModes : ExaktFilterClamperBell
    {
        public ExaktFilterClamperRoomModes(FilterBell aDefault)
        {
            iMinFrequencyHz = aDefault.FrequencyHz - 2;
            iMaxFrequencyHz = aDefault.FrequencyHz + 2;
            // Example: a -6 dB default gives a gain floor of -12 dB; a default of zero or above
            // gives -50 dB.
            iMinGainDb = aDefault.GainDb < 0 ? aDefault.GainDb * 2 : -50;
            iMaxGainDb = 0;
            var defaultBandwidthOcts = BandwidthOctsQConverter.QToBandwidthOcts(aDefault.Q);
            iMinQ = BandwidthOctsQConverter.BandwidthOctsToQ(defaultBandwidthOcts * 1.1);
            iMaxQ = BandwidthOctsQConverter.BandwidthOctsToQ(defaultBandwidthOcts * 0.9);
        }
    }
}
