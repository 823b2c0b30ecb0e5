/*
 * Converts between a filter's Q and its bandwidth in octaves with two inverse formulas: one octave
 * gives Q = √2, and Q = √2 gives one octave back.
 */
using System;

namespace Peldevio.Konfig
{
    public class BandwidthOctsQConverter
    {
        public static double QToBandwidthOcts(double aQ)
        {
            double d = 0.5 / (aQ * aQ);
            return Math.Log(1.0 + d + Math.Sqrt(2.0 * d + d * d)) / Math.Log(2.0);
        }

        public static double BandwidthOctsToQ(double aBandwidthOcts)
        {
            double x2 = Math.Pow(2.0, aBandwidthOcts);
            return Math.Sqrt(x2) / (x2 - 1.0);
        }
    }
}
