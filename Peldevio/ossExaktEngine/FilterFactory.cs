/*
 * Turns filter descriptions from the XML design model into engine IFilter objects. Create picks
 * the engine class by the runtime type of one XML filter and copies its fields into that
 * constructor. The enumerable overload runs each element through Create and wraps the results in a
 * FilterCollection, which multiplies their transfer functions. CreateRollOn, CreateRollOff and
 * CreateEqFilter map type codes from a drive unit or Sos to filters, deriving gains in dB. Unknown
 * XML types raise NotSupportedException and unknown codes raise XmlException.
 */
using Peldevio.ossExaktXml;
using static Peldevio.ossExaktXml.SpeakerDesignV2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
namespace Peldevio.ossExaktEngine
{
    public class FilterFactory
    {
        /// <summary>
        /// The is-tests run in order and the first match wins, so if one listed XML type derives
        /// from another, the earlier branch takes it.
        /// </summary>
        public IFilter Create(Peldevio.ossExaktXml.IFilter aXmlFilter)
        {    
            if (aXmlFilter is Peldevio.ossExaktXml.FilterSallenKey) {
                var sallenKey = aXmlFilter as Peldevio.ossExaktXml.FilterSallenKey;
                return new Peldevio.ossExaktEngine.FilterSallenKey(sallenKey.FrequencyHz, sallenKey.Q, sallenKey.LowPass);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterButterworth) {
                var butterworth = aXmlFilter as Peldevio.ossExaktXml.FilterButterworth;
                return new Peldevio.ossExaktEngine.FilterButterworth(butterworth.Order, butterworth.FrequencyHz, butterworth.LowPass);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterLinkwitzRiley) {
                var linkwitzRiley = aXmlFilter as Peldevio.ossExaktXml.FilterLinkwitzRiley;
                return new Peldevio.ossExaktEngine.FilterLinkwitzRiley(linkwitzRiley.Order, linkwitzRiley.FrequencyHz, linkwitzRiley.LowPass);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterBell) {
                var filterBell = aXmlFilter as Peldevio.ossExaktXml.FilterBell;
                return new Peldevio.ossExaktEngine.FilterBell(filterBell.FrequencyHz, filterBell.Q, filterBell.GainDb);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterShelf1) {
                var filterShelf1 = aXmlFilter as Peldevio.ossExaktXml.FilterShelf1;
                return new Peldevio.ossExaktEngine.FilterShelf1(filterShelf1.FrequencyHz, filterShelf1.GainDb, filterShelf1.LowShelf);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterShelf2) {
                var filterShelf2 = aXmlFilter as Peldevio.ossExaktXml.FilterShelf2;
                return new Peldevio.ossExaktEngine.FilterShelf2(filterShelf2.FrequencyHz, filterShelf2.GainDb, filterShelf2.Q1, filterShelf2.Q2, filterShelf2.LowShelf);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterGain) {
                var filterGain = aXmlFilter as Peldevio.ossExaktXml.FilterGain;
                return new Peldevio.ossExaktEngine.FilterGain(filterGain.GainDb);
            } else if (aXmlFilter is Peldevio.ossExaktXml.FilterMute) {
                return new FilterMute();
            
            }else throw new NotSupportedException();
        }

        /// <summary>
        /// FilterCollection's constructor copies the Select results with AddRange, so every element
        /// is converted here, and the first unsupported one throws before any collection is
        /// returned.
        /// </summary>
        public IFilter Create(IEnumerable<Peldevio.ossExaktXml.IFilter> aXmlFilters)
        {
            return new FilterCollection(aXmlFilters.Select(x => { return Create(x); }));
        }

        /// <summary>
        /// The roll-on side passes false as the pass-side argument, while CreateRollOff passes
        /// true.
        /// </summary>
        public IFilter CreateRollOn(DriveUnit aDriveUnit)
        {
            switch (aDriveUnit.RollOnType)
            {
                case (uint)RollOnTypeEnum.eroNone:
                    {
                        // With no roll-on, a 0 dB gain filter is returned instead of null.
                        return new Peldevio.ossExaktEngine.FilterGain(0);
                    }
                case (uint)RollOnTypeEnum.eroButterworth:
                    {
                        return new Peldevio.ossExaktEngine.FilterButterworth(aDriveUnit.RollOnOrder, aDriveUnit.RollOnFrequencyHz, false);
                    }
                case (uint)RollOnTypeEnum.eroLinkwitzRiley:
                    {
                        return new Peldevio.ossExaktEngine.FilterLinkwitzRiley(aDriveUnit.RollOnOrder, aDriveUnit.RollOnFrequencyHz, false);
                    }
            }
            throw new XmlException();
        }

        public IFilter CreateRollOff(DriveUnit aDriveUnit)
        {
            switch (aDriveUnit.RollOffType)
            {
                case (uint)RollOffTypeEnum.efoNone:
                    {
                        return new Peldevio.ossExaktEngine.FilterGain(0);
                    }
                case (uint)RollOffTypeEnum.efoButterworth:
                    {
                        return new Peldevio.ossExaktEngine.FilterButterworth(aDriveUnit.RollOffOrder, aDriveUnit.RollOffFrequencyHz, true);
                    }
                case (uint)RollOffTypeEnum.efoLinkwitzRiley:
                    {
                        return new Peldevio.ossExaktEngine.FilterLinkwitzRiley(aDriveUnit.RollOffOrder, aDriveUnit.RollOffFrequencyHz, true);
                    }
            }
            throw new XmlException();
        }

        public IFilter CreateEqFilter(Sos aSos)
        {
            switch(aSos.Type)
            {
                case 0://gain
                    // Linear gain to dB: Gain 2.0 gives 20·log10(2) ≈ 6.02 dB, Gain 0 gives
                    // negative infinity, and a negative Gain gives NaN, as Math.Log10 does.
                    return new Peldevio.ossExaktEngine.FilterGain(20.0 * Math.Log10(aSos.Gain));
                case 1://Low pass
                    return new Peldevio.ossExaktEngine.FilterSallenKey(aSos.F1, aSos.Q1, true);
                case 2://High pass
                    return new Peldevio.ossExaktEngine.FilterSallenKey(aSos.F1, aSos.Q1, false);
                case 4://Low shelf 2
                    {
                        // The shelf gain comes from the frequency ratio, not a stored gain: F1 =
                        // 100, F2 = 200 gives 40·log10(2) ≈ 12.04 dB, and a negative K1 flips it
                        // to −12.04 dB.
                        double dGain = 40*Math.Log10(aSos.F2/aSos.F1);
                        if (aSos.K1 < 0) dGain *= -1;
                        return new Peldevio.ossExaktEngine.FilterShelf2(aSos.F1, dGain, aSos.Q1, aSos.Q2, false);
                    }
                case 5://high shelf 2
                    {
                        // Same magnitude as the low shelf with the opposite base sign, so F1 =
                        // 100, F2 = 200 gives −12.04 dB before the K1 flip.
                        double dGain = -40*Math.Log10(aSos.F2/aSos.F1);
                        if (aSos.K1 < 0) dGain *= -1;
                        return new Peldevio.ossExaktEngine.FilterShelf2(aSos.F1, dGain, aSos.Q1, aSos.Q2, true);
                    }
                case 6://bell
                    {
                        // K1 is squared, so its sign is ignored: K1 = 2 gives 20·log10(4) ≈ 12.04
                        // dB.
                        double dGain = 20.0 * Math.Log10(aSos.K1 * aSos.K1);
                        return new Peldevio.ossExaktEngine.FilterBell(aSos.F1, aSos.Q1, dGain);
                    }
                case 8://LP1
                    // First-order sections reuse the Butterworth class with order 1.
                    return new Peldevio.ossExaktEngine.FilterButterworth(1, aSos.F1, true);
                case 9://HP1
                    return new Peldevio.ossExaktEngine.FilterButterworth(1, aSos.F1, false);
                case 10://Low shelf 1
                    {
                        // First-order shelves use 20 rather than 40: F1 = 100, F2 = 200 gives
                        // −6.02 dB here and +6.02 dB for type 11, each negated when K1 is
                        // negative.
                        double dGain = -20.0 * Math.Log10(aSos.F2 / aSos.F1);
                        if (aSos.K1 < 0) dGain *= -1;
                        return new Peldevio.ossExaktEngine.FilterShelf1(aSos.F1, dGain, true);
                    }
                case 11://high shelf 1
                    {
                        double dGain = 20.0 * Math.Log10(aSos.F2 / aSos.F1);
                        if (aSos.K1 < 0) dGain *= -1;
                        return new Peldevio.ossExaktEngine.FilterShelf1(aSos.F1, dGain, false);
                    }
            }
            throw new XmlException();
        }
    }
}
