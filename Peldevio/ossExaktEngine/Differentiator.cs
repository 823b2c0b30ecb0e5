namespace Peldevio.ossExaktEngine
{
    public class Differentiator : IFunction
    {
        private IFunction iFunction;

        public Differentiator(IFunction aFunction)
        {
            double[] x = new double[aFunction.ValueCount];

            // calc using centered difference, except first and last point
            // this therefore requires ValueCount-2 calcs
            for (int i = 1; i < x.Length - 1; i++)
            {
                x[i] = 0.5 * (aFunction.ValueFromIndex(i + 1) - aFunction.ValueFromIndex(i - 1)) / aFunction.Xstep;
            }

            // calc first and last point by linear extrapolation, to obtain continuity
            x[0] = 2 * x[1] - x[2];
            x[x.Length - 1] = 2 * x[x.Length - 2] - x[x.Length - 3];

            // put result into a linear interpolator
            iFunction = new LinearInterpolator(x, aFunction.Xmin, aFunction.Xstep);
        }

        public double Xmin
        {
            get { return iFunction.Xmin; }
        }

        public double Xstep
        {
            get { return iFunction.Xstep; }
        }

        public int ValueCount
        {
            get { return iFunction.ValueCount; }
        }

        public double ValueFromIndex(double aIndex)
        {
            return iFunction.ValueFromIndex(aIndex);
        }

        public double ValueFromX(double aX)
        {
            return iFunction.ValueFromX(aX);
        }

        public double[] Zeros
        {
            get { return iFunction.Zeros; }
        }

        public double[] Xvalues(double aY)
        {
            return iFunction.Xvalues(aY);
        }
    }
}
