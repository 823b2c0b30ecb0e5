/*
 * Holds the most recent compatibility data parsed from a remote feed and tells listeners when it
 * changes. A Feed object fetches the document and reports changes. HandleFeedChanged then parses
 * it with a fresh ExaktCompatabilityFeedReader and, only when parsing succeeds, swaps in the new
 * wrapper under iLock and raises EventChanged. The update-type filter is kept in iUpdateTypes so
 * later parses use it, and SetUpdateTypes also pushes it into the data already loaded.
 * ExaktCompatability returns null until the first successful parse.
 */
using System;

using Peldevio.ossExaktCompatibility;


namespace
Peldevio.Konfig
{
    // this class read the json, and generates a ExaktCompatability via the ExaktCompatabilityFeedReader
    // and creates ExaktCompatabilityWrapper instances, that maintains backwards compatability with the
    // old xml feed generating the wrong 'Uri' information (it did not apply the relative address to the feed uri)

    public class
    ExaktCompatabilityFeed
        : IDisposable
    {
        /// <summary>
        /// This lock is taken around each read or swap of iCompatability and while SetUpdateTypes
        /// changes the filter. Event handlers are always raised after it is released.
        /// </summary>
        private object iLock;
        private ExaktCompatability.EUpdateType iUpdateTypes;
        private ExaktCompatabilityWrapper iCompatability;
        private Feed iFeed;

        // The environment variables KONFIG_EXAKT_FEED and KONFIG_EXAKT_DEV_FEED replace these
        // addresses, e.g. with a local server's.
        public static readonly string kDefaultUpdatesUrl =
            Environment.GetEnvironmentVariable("KONFIG_EXAKT_FEED") ?? "http://static.exaktfeed.example/exaktV2/attributesV3.json";

        public static readonly string kDeveloperUpdatesUrl =
            Environment.GetEnvironmentVariable("KONFIG_EXAKT_DEV_FEED") ?? "http://static.exaktfeed.example/exaktV2/devattributes.json";

        public
        ExaktCompatabilityFeed(
            uint aUpdateInterval,
            ExaktCompatability.EUpdateType aUpdateTypes,
            ICacheStorage aCache
            )
        {
            iLock = new Object();
            iUpdateTypes = aUpdateTypes;
            iCompatability = null;
            iFeed = new Feed("exaktfeed", aUpdateInterval, aCache);
            iFeed.EventChanged += HandleFeedChanged;

            // Stays false until SetUri is called with the default address.
            IsDefaultFeed =
                false;
        }

        public void
        Dispose()
        {
            iFeed.Dispose();
            iFeed.EventChanged -= HandleFeedChanged;
        }

        public IExaktCompatability
        ExaktCompatability
        {
            get
            {
                lock (iLock)
                {
                    return iCompatability;
                }
            }
        }

        public void
        Refresh(
            Action aCallback
            )
        {
            iFeed.Refresh(aCallback);
        }

        public bool
        IsDefaultFeed
        {
            get;
            private set;
        }

        public void
        SetUri(
            string aUri
            )
        {
            // The match is an exact string comparison, so the same address with different case or
            // a trailing slash does not count as the default.
            IsDefaultFeed =
                (aUri == kDefaultUpdatesUrl);

            iFeed.SetUri(aUri);
        }

        public void
        SetUpdateTypes(
            ExaktCompatability.EUpdateType aUpdateTypes
            )
        {
            lock (iLock)
            {
                iUpdateTypes = aUpdateTypes;

                if (iCompatability != null)
                {
                    iCompatability.SetUpdateTypes(aUpdateTypes);
                }
            }

            // The event is raised even when no data has loaded yet, so listeners re-query after a
            // filter change. The delegate is copied first so a concurrent unsubscribe cannot leave
            // it null between the check and the call.
            EventHandler handler = EventChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler EventChanged;

        private void
        HandleFeedChanged(
            object sender,
            EventArgs e
            )
        {
            ExaktCompatabilityWrapper compatability = null;

            try
            {
                // The reader takes the filter as it stands now. A SetUpdateTypes during the parse
                // reaches this data when it is swapped in.
                var reader = new ExaktCompatabilityFeedReader(iUpdateTypes);

                iFeed.Read(reader);

                compatability =
                    reader.ExaktCompatability;
            }

            catch (Exception ex)
            {
                // Parse failures are logged and swallowed, so the previous data stays in place and
                // no event fires.
                UserLog.WriteLine("Error parsing exakt feed: " + ex);
            }

            if (compatability != null)
            {
                lock (iLock)
                {
                    compatability.SetUpdateTypes(iUpdateTypes);
                    iCompatability = compatability;
                }

                EventHandler handler = EventChanged;

                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
