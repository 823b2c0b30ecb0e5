/*
 * Fixed bell bounds: 15 Hz to 20 kHz, gain from -50 to +2 dB, and Q from 0.1 to 100.
 */
namespace Peldevio.Konfig
{
    public class ExaktFilterClamperCustom : ExaktFilterClamperBell
    {
        public ExaktFilterClamperCustom()
        {
            iMinFrequencyHz = 15;
            iMaxFrequencyHz = 20e3;
            iMinGainDb = -50;
            iMaxGainDb = 2;
            iMinQ = 0.1;
            iMaxQ = 100;
        }
    }
}
