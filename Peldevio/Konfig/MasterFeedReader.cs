/*
 * Reads a JSON master feed from a stream into four feed addresses, each resolved against the
 * master feed's own address. Read parses a small header first and replaces Feeds only when the
 * version is "1". Any failure is logged rather than thrown.
 */
using System;
using System.IO;

using Newtonsoft.Json;


namespace Peldevio.Konfig
{
    public class MasterFeedReader : IFeedReader
    {
        /// <summary>
        /// Empty defaults let AbsoluteUri return empty for unset feeds instead of failing on null.
        /// </summary>
        public MasterFeedReader()
        {
            Feeds = new FeedsV1
            {
                Exakt = string.Empty,
                Assets = string.Empty,
                Device = string.Empty,
                Application = string.Empty
            };
        }

        public FeedsV1 Feeds
        {
            get;
            private set;
        }

        public void Read(Stream aStream, string aUri)
        {
            try
            {
                using (StreamReader reader = new StreamReader(aStream))
                {
                    string json = reader.ReadToEnd();

                    string version = JsonConvert.DeserializeObject<Header>(json).Version;

                    // For any other version Feeds keeps its earlier values, which are still
                    // resolved below.
                    if (version == "1")
                    {
                        Feeds = JsonConvert.DeserializeObject<FeedsV1>(json);
                    }
                }

                // Make uris absolute so don't need to know where they're read from
                Feeds.Application = AbsoluteUri(aUri, Feeds.Application);
                Feeds.Assets = AbsoluteUri(aUri, Feeds.Assets);
                Feeds.Device = AbsoluteUri(aUri, Feeds.Device);
                Feeds.Exakt = AbsoluteUri(aUri, Feeds.Exakt);
            }
            catch (Exception ex)
            {
                // A relative aUri or malformed JSON ends here, and feeds assigned before the
                // failure keep their new values.
                UserLog.WriteLine("Failed to parse master feed: " + ex.ToString());
            }
        }

        private string AbsoluteUri(string aMasterUri, string aFeedUri)
        {
            if (string.IsNullOrEmpty(aFeedUri))
            {
                return string.Empty;
            }

            Uri absoluteUri = new Uri(new Uri(aMasterUri, UriKind.Absolute), aFeedUri);

            return absoluteUri.AbsoluteUri;
        }
    }
}
