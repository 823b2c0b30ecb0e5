namespace Peldevio.ossExaktEngine
{
    //  Abstract processor of filters to allow implementation-independent 
    //  processing (and deletion) of filter specialisations.
    public interface IFilterProcessor
    {
        void Process(FilterBell aFilter);
        void Process(FilterButterworthOrder1 aFilter);
        void Process(FilterCascaded aFilter);
        void Process(FilterGain aFilter);
        void Process(FilterMute aFilter);
        void Process(FilterSallenKey aFilter);
        void Process(FilterSallenKeyCompensator aFilter);
        void Process(FilterShelf1 aFilter);
        void Process(FilterShelf2 aFilter);
        void Process(FilterRollOnPorted aFilter);
    }
    //-----------------------------------------------------------------------------

    //  Abstract transfer function used within the engine.
    internal delegate Complex DTransferFunction(Complex aS);
    //-----------------------------------------------------------------------------

    //  Abstract filter, capable of evaluating a Transfer function in the complex S frequency 
    //  plane. Represents a transfer function with polynomial Numerator and Denomator.
    public interface IFilter
    {
        // performs an in-place evaluation of both polynomials, so that results may be 
        // combined prior to any division.
        void Transfer(double aFrequency, out Complex aNumer, out Complex aDenom);
        // actually, specifies the asymptotic order of the numerator, assuming the 
        // denominator has asymptotic order 1.
        int AsymptoticOrderZero { get; }
        // gives the asymptotic order of the filter. denominator has asymptotic order of at least 1.
        // asymptotic order of the filter = asymptotic order of the numerator - 1.
        int AsymptoticOrderInfinity { get; }
        // Each filter performs a specialised implementation-independent operation on 
        // itself. It enables us to process multi-type filter structures (e.g., 
        // FilterCascaded(FilterA,FilterCascaded(FilterA,FilterB))), without the need 
        // for messy dynamic casts.
        void Process(IFilterProcessor aProcessor);
    }
}
