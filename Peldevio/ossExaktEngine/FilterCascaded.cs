using System;
using System.Collections.Generic;

namespace Peldevio.ossExaktEngine
{
    /// <summary>
    /// A base class of IFilters.  Filters are added to an initially empty list at run-time (see FilterCollection and FilterButterworth).
    /// </summary>
    public class FilterCascaded : IFilter
    {
        protected List<IFilter> iFilters;

        protected FilterCascaded() { iFilters = new List<IFilter>(); }

        /// <summary>
        /// Returns the transfer function composed of the numerator and denominator of all the IFilters aggregated together in this collection.
        /// </summary>
        /// <param name="aFrequency">Angular frequency</param>
        /// <param name="aNumer">Numerator of the transfer function</param>
        /// <param name="aDenom">Denominator of the transfer function</param>
        public void Transfer(double aFrequency, out Complex aNumer, out Complex aDenom)
        {
            aNumer = Complex.One;
            aDenom = Complex.One;
            foreach (var filter in iFilters)
            {
                Complex numer;
                Complex denom;
                filter.Transfer(aFrequency, out numer, out denom);
                aNumer = aNumer * numer;
                aDenom = aDenom * denom;
            }
        }

        /// <summary>
        /// How many poles there are at the origin.
        /// </summary>
        public int AsymptoticOrderZero { get { int total = 0; foreach(IFilter filter in iFilters) { total += filter.AsymptoticOrderZero; } return total; } }

        /// <summary>
        /// The difference between the numbers of zeros and poles at z=Infinity.  If there are any non-zero-order zeros at z=Infinity, this property returns Int32.MinValue.
        /// </summary>
        public int AsymptoticOrderInfinity { get { int total = 0; foreach (IFilter filter in iFilters) { total += filter.AsymptoticOrderInfinity; } return total; } }

        /// <summary>
        /// Processes the IFilter by calling the argument's Process method with itself as an argument: aProcessor.Process(this).  (See the GoF Visitor pattern.)
        /// </summary>
        /// <param name="aProcessor">The IFilterProcessor whose Process method will be called.</param>
        public void Process(IFilterProcessor aProcessor) { aProcessor.Process(this); }

        /// <summary>
        /// Returns an array of all the filters
        /// </summary>
        public IFilter[] Filters { get { return iFilters.ToArray(); } }
    }

    #region FilterCollection

    /// <summary>
    /// A collection of Filters, which aggregates all the filters together.  When used in conjunction with GraphEvaluator, GraphEvaluator will try to find the values
    /// of Filter paraamters to match a desired Transfer function.
    /// </summary>
    public class FilterCollection : FilterCascaded
    {
        /// <summary>
        /// Append an IFilter to the collection.
        /// </summary>
        /// <param name="aFilter"></param>
        public void Add(IFilter aFilter) { iFilters.Add(aFilter); }

        public FilterCollection(){}
        /// <summary>
        /// Build a FilterCollection given an IEnumerable&lt;IFilter&gt;
        /// </summary>
        /// <param name="aFilters">The filters to aggregate together</param>
        public FilterCollection(IEnumerable<IFilter> aFilters) { iFilters.AddRange(aFilters); }

        /// <summary>
        /// Appends multiple IFilters to the collection.
        /// </summary>
        /// <param name="aFilters">The filters to aggregate together</param>
        public void Add(IEnumerable<IFilter> aFilters) { iFilters.AddRange(aFilters); }
    }

    #endregion
}
