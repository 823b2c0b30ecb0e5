/*
 * Gives the inherited shelf clamper a 20–200 Hz frequency range and a −6 to +3 dB gain range.
 */
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class ExaktFilterClamperBass : ExaktFilterClamperShelf1
    {
        public ExaktFilterClamperBass()
        {
            iMinFrequencyHz = 20.0;
            iMaxFrequencyHz = 200.0;
            iMinGainDb = -6.0;
            iMaxGainDb = 3.0;
        }
    }
}
