/*
 * Base for clamping filters of type T to their limits and describing those limits as JSON.
 */
using System;
using System.Linq;

using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public abstract class ExaktFilterClamper<T>
    {
        protected double Clamp(double aValue, double aMin, double aMax)
        {
            // aMax is applied last, so it wins if aMin exceeds it; 5 with limits 0..3 gives 3.
            return Math.Min(Math.Max(aValue, aMin), aMax);
        }

        public abstract T Clamp(T aFilter);
        public abstract JsonObject Json { get; }
    }
}
