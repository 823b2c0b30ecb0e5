/*
 * Tabulates a function on the grid x = Xmin + i·Xstep, from a caller's array or a delegate, and
 * interpolates linearly between samples. Xvalues maps ValueFinder's fractional crossing indices
 * back to x, and the constructors store the zero crossings in Zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.ossExaktEngine
{
    #region LinearInterpolator
    public class LinearInterpolator : IFunction
    {
        public delegate double DFunc(double aValue);

        public double Xmin { get; private set; }
        public double Xstep { get; private set; }
        public int ValueCount { get; private set; }

        private double[] iData;
        public double[] Zeros { get; private set; }

        public LinearInterpolator(double[] aData, double aXmin, double aXstep) 
        {
            Xmin = aXmin;
            Xstep = aXstep;
            ValueCount = aData.Length;

            // The array is kept by reference, so later edits by the caller change interpolated
            // values but not Zeros.
            iData = aData;
            Zeros = Xvalues(0);
        }

        public LinearInterpolator(DFunc aFunc, int aValueCount, double aXmin, double aXstep)
        {
            Xmin = aXmin;
            Xstep = aXstep;
            ValueCount = aValueCount;

            iData = new double[aValueCount];
            for (int i = 0; i < aValueCount; i++) {
                iData[i] = aFunc(Xmin + i * Xstep);
            }

            Zeros = Xvalues(0);
        }

        public double ValueFromIndex(double aIndex)
        {
            // The last index returns directly, so iData[i+1] stays in range. Data {0, 10, 20} at
            // index 1.25 gives i = 1, t = 0.25, so 12.5.
            if (aIndex < 0 || aIndex > iData.Length -1) throw new ArgumentException();

            if (aIndex == 0) return iData[0];
            if (aIndex == iData.Length -1) return iData[iData.Length - 1];

            int i = (int)Math.Truncate(aIndex);
            double t = aIndex - i;

            return iData[i] + (iData[i+1] - iData[i])*t;
        }

        /// <summary>
        /// With Xmin = 100 and Xstep = 10, x = 112.5 maps to index 1.25.
        /// </summary>
        public double ValueFromX(double aX) { return ValueFromIndex((aX - Xmin) / Xstep); }

        public double[] Xvalues(double aY)
        {
            ValueFinder mvf = new ValueFinder(aY, iData);
            double[] rdaX = new double[mvf.Values.Length];
            for (int i = 0; i < mvf.Values.Length; i++) {
                rdaX[i] = Xmin + mvf.Values[i] * Xstep;
            }
            return rdaX;
        }

    }

    #endregion

    #region ValueFinder

    public class ValueFinder
    {
        public double[] Values { get; private set; }

	    public ValueFinder(double aValue, double[] aData)
        {
            if (aData.Length == 0) {
                Values = new double[0];
                return;
            }

            List<double> lstValues = new List<double>();

            // Exact hits record their integer index; a sign flip is placed by interpolation, so
            // {1, 3} searched for 2 gives 0.5.
            int iLastSign = Math.Sign(aData[0] - aValue);
            if (iLastSign == 0) lstValues.Add(0);

            for (int i = 1; i < aData.Length; i++) {
                int iSign = Math.Sign(aData[i] - aValue);
                if (iSign == 0) {
                    lstValues.Add(i);
                } else if (iSign == -iLastSign) {
                    double dIndex = i - 1;
                    dIndex += (aValue - aData[i - 1]) / (aData[i] - aData[i - 1]);
                    lstValues.Add(dIndex);
                }

                // After an exact hit iLastSign is 0, so the next sample cannot count again.
                iLastSign = iSign;
            }

            Values = lstValues.ToArray();
        }
    }
	#endregion
}
