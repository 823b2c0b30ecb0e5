/*
 * Builds one bell filter that offsets the level change from moving a speaker between an ideal and
 * a final distance to its rear and side walls. Power models each position's level in dB from its
 * rear, side and diagonal wall distances using sin(x)/x terms, with analytic first and second
 * derivatives. The constructor samples the ideal-minus-final derivative differences and hands them
 * to ExtremaFinder. It keeps the extremum with the largest difference, scales it, and takes the
 * filter's Q from where the scaled curve crosses a target level.
 */
using System;
using System.Collections.Generic;
using Peldevio.ossExaktEngine;

namespace Peldevio.ossExaktOptimisation
{
    public class OptimiserBoundaryException : Exception
    {
        /// <summary>
        /// The message holds the four wall distances passed to the OptimiserBoundary constructor
        /// that failed.
        /// </summary>
        public OptimiserBoundaryException(double aIdealSpeakerToRearWall, double aIdealSpeakerToSideWall, double aFinalSpeakerToRearWall, double aFinalSpeakerToSideWall)
            : base(String.Format("params: {0} {1} {2} {3}", aIdealSpeakerToRearWall, aIdealSpeakerToSideWall, aFinalSpeakerToRearWall, aFinalSpeakerToSideWall))
        {
        }
    }

    public class OptimiserBoundary
    {
        public class Power
        {
            private double iC1;
            private double iC2;
            private double iC3;

            public Power(double aSpeakerToRearWall, double aSpeakerToSideWall)
            {
                // Each coefficient is 4π·d/c, so multiplying it by a frequency gives the sin(x)/x
                // argument; the third uses the diagonal distance, e.g. rear 3 and side 4 give 5.
                iC1 = 4.0 * Math.PI * aSpeakerToRearWall / RoomConstants.SpeedOfSound;
                iC2 = 4.0 * Math.PI * aSpeakerToSideWall / RoomConstants.SpeedOfSound;
                iC3 = 4.0 * Math.PI * Math.Sqrt(aSpeakerToRearWall * aSpeakerToRearWall + aSpeakerToSideWall * aSpeakerToSideWall) / RoomConstants.SpeedOfSound;
            }

            public double Value(double aFrequency)
            {
                // Power = 10*log((1+fn(iC1*f)+fn(iC2*f)+fn(iC3*f))) when fn is sin(x)/x
                double term1 = SphBessel(iC1 * aFrequency);
                double term2 = SphBessel(iC2 * aFrequency);
                double term3 = SphBessel(iC3 * aFrequency);
                // Dividing by ln(10) turns the natural log into log10; at f = 0 every term is 1,
                // so the result is 10·log10(4) ≈ 6.02 dB.
                return Math.Log(1 + term1 + term2 + term3) * 10 / Math.Log(10);
            }

            public double Deriv1(double aFrequency)
            {
                //d/df(Power) = 10*(iC1*fn1(iC1*f) + iC2*fn1(iC2*f) + iC3*fn1(iC3*f))/(Ln(10)*(1+fn(iC1*f)+fn(iC2*f)+fn(iC3*f))) when fn is sinx/x
                // and fn1 is d/dx(fn)
                double term1 = SphBessel(iC1 * aFrequency);
                double term2 = SphBessel(iC2 * aFrequency);
                double term3 = SphBessel(iC3 * aFrequency);

                double term1d = SphBesselDeriv1(iC1 * aFrequency);
                double term2d = SphBesselDeriv1(iC2 * aFrequency);
                double term3d = SphBesselDeriv1(iC3 * aFrequency);

                // Each term's derivative is multiplied by its coefficient by the chain rule, and
                // dividing by Value's sum gives the derivative of the log.
                return (iC1 * term1d + iC2 * term2d + iC3 * term3d) / (1 + term1 + term2 + term3) * 10 / Math.Log(10);
            }

            public double Deriv2(double aFrequency)
            {
                //d2/df2(Power) = 10*(numerator2*denominator - numerator1^2)/(Ln(10)*denominator^2) when fn is sinx/x
                double x1 = iC1 * aFrequency;
                double x2 = iC2 * aFrequency;
                double x3 = iC3 * aFrequency;

                double term1 = SphBessel(x1);
                double term2 = SphBessel(x2);
                double term3 = SphBessel(x3);
                double denom = 1 + term1 + term2 + term3;

                double term1d = SphBesselDeriv1(x1);
                double term2d = SphBesselDeriv1(x2);
                double term3d = SphBesselDeriv1(x3);
                double numn = iC1 * term1d + iC2 * term2d + iC3 * term3d;

                double term1d2 = SphBesselDeriv2(x1);
                double term2d2 = SphBesselDeriv2(x2);
                double term3d2 = SphBesselDeriv2(x3);
                double numn2 = iC1 * iC1 * term1d2 + iC2 * iC2 * term2d2 + iC3 * iC3 * term3d2;

                // Quotient rule on numn/denom, with the same dB factor as Value and Deriv1.
                return (numn2 * denom - numn * numn) / (denom * denom) * 10 / Math.Log(10);
            }

            private double SphBessel(double aValue)
            {
                // Limit of sin(x)/x as x goes to 0, which avoids 0/0.
                if (aValue == 0) return 1.0;
                return Math.Sin(aValue) / aValue;
            }

            private double SphBesselDeriv1(double aValue)
            {
                // Limit at 0 is 0 because sin(x)/x is even.
                if (aValue == 0) return 0.0;
                return Math.Cos(aValue) / aValue - Math.Sin(aValue) / (aValue * aValue);
            }

            private double SphBesselDeriv2(double aValue)
            {
                // Limit at 0 is −1/3, from the series 1 − x²/6.
                if (aValue == 0) return -1.0 / 3.0;
                double x = aValue;
                double x2 = aValue * aValue;
                double x3 = x2 * x;
                return (2.0 / x3 - 1.0 / x) * Math.Sin(x) - Math.Cos(x) * 2.0 / x2;
            }
        }

        public OptimiserBoundary(double aIdealSpeakerToRearWall,
            double aIdealSpeakerToSideWall,
            double aFinalSpeakerToRearWall,
            double aFinalSpeakerToSideWall)
        {
            // no compensation is needed if the ideal and final positions are the same
            if(aIdealSpeakerToRearWall == aFinalSpeakerToRearWall &&
                aIdealSpeakerToSideWall == aFinalSpeakerToSideWall)
            {
                // Optimiser.OptimiseBoundary reads a null Filter as "no filter".
                Filter = null;
                return;
            }

            // first work out the space around the speaker to its rear and side walls

            // There are 2 wall dimensions - to the rear wall and to the side wall
            Power powerIdeal = new Power(aIdealSpeakerToRearWall, aIdealSpeakerToSideWall);
            Power powerFinal = new Power(aFinalSpeakerToRearWall, aFinalSpeakerToSideWall);

            // Positive where the final position has less power than the ideal one.
            LinearInterpolator.DFunc compensationFunc = f =>
            {
                return powerIdeal.Value(f) - powerFinal.Value(f);
            };

            // The derivative difference is sampled into an interpolator so ExtremaFinder can use
            // its Zeros and ValueFromX.
            LinearInterpolator compensationFunc1 = new LinearInterpolator(f =>
                {
                    return powerIdeal.Deriv1(f) - powerFinal.Deriv1(f);
                }, 100000, 1, 0.01);

            LinearInterpolator compensationFunc2 = new LinearInterpolator(f =>
                    {
                        return powerIdeal.Deriv2(f) - powerFinal.Deriv2(f);
                    }, 100000, 1, 0.01);

            ExtremaFinder extremaFinder = new ExtremaFinder(compensationFunc1, compensationFunc2);
            List<double> extrema = new List<double>();
            // Inflections are dropped; only minima and maxima are candidates.
            extrema.AddRange(extremaFinder.Minima);
            extrema.AddRange(extremaFinder.Maxima);

            if (extrema.Count == 0)
            {
                throw new OptimiserBoundaryException(aIdealSpeakerToRearWall,
                    aIdealSpeakerToSideWall,
                    aFinalSpeakerToRearWall,
                    aFinalSpeakerToSideWall);
            }

            // Keeps the largest absolute difference; on ties the earlier entry wins, and minima
            // come before maxima, because the comparison is strict.
            double extremaAt = extrema[0];
            double extremaValue = compensationFunc(extremaAt);
            foreach (double e in extrema)
            {
                double val = compensationFunc(e);
                if (Math.Abs(val) > Math.Abs(extremaValue))
                {
                    extremaAt = e;
                    extremaValue = val;
                }
            }

            // clamp the extrema value
            double savedValue = extremaValue;
            // Boosts over 6 dB become exactly 3 dB, e.g. 10·(3/10) = 3. Boosts up to 6 dB are
            // halved, e.g. 4 becomes 2. Cuts keep scale 1.
            double scale = 1;
            if (savedValue > 6)
            {
                scale = 3 / savedValue;
            }
            else if (savedValue > 0)
            {
                scale = 0.5;
            }

            // scale the value
            extremaValue *= scale;

            // recalc the compensation function using the scale
            compensationFunc = f =>
            {
                // Scaled like extremaValue, so the crossings are found on the curve the filter
                // will match.
                return scale *(powerIdeal.Value(f) - powerFinal.Value(f));
            };

            // find the crossings at half the maximum value
            double crossingValue = extremaValue > -6 ? 0.5 * extremaValue : -3;

            // Use an interpolator for accuracy
            LinearInterpolator interpolator = new LinearInterpolator(compensationFunc,
                100000,
                0, Math.Truncate(extremaAt + 1)/100000);

            // The target is half the scaled gain, or a fixed −3 dB for cuts deeper than −6 dB. For
            // example, a gain of 2 gives 1 and −10 gives −3.
            double[] crossings = interpolator.Xvalues(crossingValue);

            if (crossings.Length == 0)
            {
                throw new OptimiserBoundaryException(aIdealSpeakerToRearWall,
                    aIdealSpeakerToSideWall,
                    aFinalSpeakerToRearWall,
                    aFinalSpeakerToSideWall);
            }

            // Only the first crossing is used; it becomes the lower band edge.
            double crossing = crossings[0];

            // the first crossing is taken as the lower band edge f1
            // extremaAt is the geometric centre, so f2 = extremaAt*extremaAt/f1
            // so q = f/(f2-f1)
            double f = extremaAt;
            // For example, a centre of 100 and an edge of 50 give f2 = 200 and Q = 100/150 ≈ 0.67.
            double f2 = extremaAt * extremaAt / crossing;
            double q = f / (f2 - crossing);

            // produce a function that represents the compensation filter
            Filter = new FilterBell(extremaAt, q, extremaValue);
        }

        public FilterBell Filter { get; private set; }
    }
}
