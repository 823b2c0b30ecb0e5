/*
 * Stand-in for Xamarin Insights (analytics): tracked events are kept in memory (the last 1000)
 * and handed to an optional sink the program may set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin
{
    public static class Insights
    {
        static readonly List<KeyValuePair<string, Dictionary<string, string>>> iEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();

        public static Action<string, IDictionary<string, string>> Sink { get; set; }

        public static IList<KeyValuePair<string, Dictionary<string, string>>> Events { get { lock (iEvents) return iEvents.ToList(); } }

        public static void Track(string aIdentifier, Dictionary<string, string> aTable = null)
        {
            var table = aTable == null ? new Dictionary<string, string>() : new Dictionary<string, string>(aTable);
            lock (iEvents)
            {
                iEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(aIdentifier, table));
                if (iEvents.Count > 1000)
                    iEvents.RemoveAt(0);
            }
            Sink?.Invoke(aIdentifier, table);
        }
    }
}
