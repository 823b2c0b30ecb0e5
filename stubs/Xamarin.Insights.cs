/*
 * Stand-in for Xamarin Insights (analytics): the analytics service is not rebuilt, so tracked
 * events go nowhere.
 */
using System.Collections.Generic;

namespace Xamarin
{
    public static class Insights
    {
        public static void Track(string aIdentifier, Dictionary<string, string> aTable = null) { }
    }
}
