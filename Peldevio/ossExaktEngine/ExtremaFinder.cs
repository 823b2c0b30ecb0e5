/*
 * Classifies the stationary points of a function as the constructor runs. It takes the x positions
 * where the first-derivative function is zero and sorts each one by the sign of the
 * second-derivative function there: negative gives a maximum, positive a minimum, and zero an
 * inflection. The results are then read from three arrays.
 */
using System.Collections.Generic;

namespace Peldevio.ossExaktEngine
{
    public class ExtremaFinder
    {
        public ExtremaFinder(IFunction aFirstDeriv, IFunction aSecondDeriv)
        {
            List<double> maxima = new List<double>();
            List<double> minima = new List<double>();
            List<double> inflections = new List<double>();
            double[] zeros = aFirstDeriv.Zeros;
            for (int i = 0; i < zeros.Length; i++)
            {
                double val = aSecondDeriv.ValueFromX(zeros[i]);
                if (val < 0)
                {
                    maxima.Add(zeros[i]);
                }
                else if (val > 0)
                {
                    minima.Add(zeros[i]);
                }
                else
                {
                    // Only an exactly zero second derivative lands here; any tiny nonzero value
                    // still counts as a maximum or minimum.
                    inflections.Add(zeros[i]);
                }
            }
            Maxima = maxima.ToArray();
            Minima = minima.ToArray();
            Inflections = inflections.ToArray();
        }
        public double[] Maxima { get; private set; }
        public double[] Minima { get; private set; }
        public double[] Inflections { get; private set; }
    }
}
