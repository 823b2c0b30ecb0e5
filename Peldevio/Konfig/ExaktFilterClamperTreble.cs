/*
 * Gives the inherited shelf clamper an 8–20 kHz frequency range and a −2 to +2 dB gain range.
 */
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class ExaktFilterClamperTreble : ExaktFilterClamperShelf1
    {
        public ExaktFilterClamperTreble()
        {
            iMinFrequencyHz = 8000.0;
            iMaxFrequencyHz = 20000.0;
            iMinGainDb = -2.0;
            iMaxGainDb = 2.0;
        }
    }
}
