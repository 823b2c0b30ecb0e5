/*
 * Stores codes from an array or comma-separated text; == treats a single code against several as a
 * containment test and every other pair as a set comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.ossExaktCompatibility
{
    public class Pcas
    {
        public Pcas(string[] aPcas) 
        {
            this.iPcas = aPcas;
        
        }

        public Pcas(string aPcas) 
        {
            // Splits on commas and trims each piece, so "A, B" becomes ["A","B"].
            this.iPcas = aPcas.Split(',').Select(s => s.Trim()).ToArray();
        }

        public static bool operator ==(Pcas aA, Pcas aB)
        {
            // null equals only null
            if (ReferenceEquals(aA, null) || ReferenceEquals(aB, null))
            {
                return ReferenceEquals(aA, aB);
            }

            if (aA.iPcas.Length == 1 && aB.iPcas.Length > 1)
            {
                return aB.iPcas.Contains(aA.iPcas[0]);
            }

            if (aB.iPcas.Length == 1 && aA.iPcas.Length > 1)
            {
                return aA.iPcas.Contains(aB.iPcas[0]);
            }

            // Order and repeats are ignored, so ["A","B"] matches ["B","A","A"]; two single codes
            // match only when equal.
            return new HashSet<string>(aA.iPcas).SetEquals(aB.iPcas);
        }

        public static bool operator !=(Pcas aA, Pcas aB)
        {
            return !(aA == aB);
        }

        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private string[] iPcas;
    }
}
