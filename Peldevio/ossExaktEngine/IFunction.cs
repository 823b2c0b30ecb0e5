namespace Peldevio.ossExaktEngine
{
    //  Sampled Function object that takes a double and returns a double.
    public interface IFunction
    {
        double Xmin { get; }
        double Xstep { get; }
        int ValueCount { get; }
        double ValueFromIndex(double aIndex);
        double ValueFromX(double aX);

        double[] Zeros { get; }
        double[] Xvalues(double aY);
    }
}
