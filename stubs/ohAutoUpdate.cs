/*
 * Stand-in for ohAutoUpdate, the application update service: reads an application feed (XML, at
 * an address the caller gives, http(s) or file) for a release newer than the running one, and
 * downloads its installer with progress. Feed:
 *   <releases>
 *     <release name="Konfig" version="1.2.3" quality="stable" family="Blueberry"
 *              history="history/1.2.3.html" uri="Konfig-1.2.3.exe" />
 *   </releases>
 * quality is development, nightly, beta or stable (missing: undefined); history and uri may be
 * relative to the feed address; a release of another (non-empty) family is a family upgrade.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using CyreTro.Xen;

namespace ohAutoUpdate
{
    public class AutoUpdateInfo
    {
        public AutoUpdateInfo(string aName, string aVersion, EReleaseQuality aQuality, string aFamily, bool aIsCompatibilityFamilyUpgrade, Uri aHistory, Uri aUri)
        {
            Name = aName; Version = aVersion; Quality = aQuality; Family = aFamily;
            IsCompatibilityFamilyUpgrade = aIsCompatibilityFamilyUpgrade; History = aHistory; Uri = aUri;
        }

        public string Name { get; }
        public string Version { get; }
        public EReleaseQuality Quality { get; }
        public string Family { get; }
        public bool IsCompatibilityFamilyUpgrade { get; }
        public Uri History { get; }   // release history page
        public Uri Uri { get; }       // installer
    }

    public class EventArgsUpdateFound : EventArgs
    {
        public EventArgsUpdateFound(AutoUpdateInfo aInfo) { Info = aInfo; }
        public AutoUpdateInfo Info { get; }   // null when up to date
    }

    public static class VersionSupport
    {
        // Dotted numeric versions compared part by part ("1.10" > "1.9"); missing parts count as 0,
        // parts that are not numbers compare as text.
        public static int Compare(string aA, string aB)
        {
            string[] a = Parts(aA), b = Parts(aB);
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                string x = i < a.Length ? a[i] : "0", y = i < b.Length ? b[i] : "0";
                long nx, ny;
                int c = long.TryParse(x, out nx) && long.TryParse(y, out ny) ? nx.CompareTo(ny) : string.CompareOrdinal(x, y);
                if (c != 0)
                    return c;
            }
            return 0;
        }

        // "4.050.01.1234" gives "4.50.1.1234" with aIncludeBuild, "4.50.1" without: numeric parts
        // lose their leading zeros and, without aIncludeBuild, parts past the third are dropped.
        public static string SoftwareVersionPretty(string aVersion, bool aIncludeBuild)
        {
            if (string.IsNullOrEmpty(aVersion))
                return aVersion ?? string.Empty;
            var parts = Parts(aVersion).Select(p => { long n; return long.TryParse(p, out n) ? n.ToString(CultureInfo.InvariantCulture) : p; });
            return string.Join(".", aIncludeBuild ? parts : parts.Take(3));
        }

        static string[] Parts(string aVersion) => (aVersion ?? "").Trim().Split(new[] { '.', '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public class AutoUpdate
    {
        public AutoUpdate(string aName, string aVersion, string aFamily, Uri aFeed, EReleaseQuality aQuality = EReleaseQuality.eReleaseQualityStable)
        {
            Name = aName; Version = aVersion; Family = aFamily; Feed = aFeed; Quality = aQuality;
        }

        public string Name { get; }
        public string Version { get; }
        public string Family { get; }
        public Uri Feed { get; set; }
        // Lowest release quality accepted: beta accepts beta and stable.
        public EReleaseQuality Quality { get; set; }

        // The newest acceptable release of this application newer than the running version, or
        // null when up to date; feed errors throw (WebException, XmlException).
        public AutoUpdateInfo CheckForUpdate()
        {
            string xml;
            using (var client = new WebClient())
                xml = client.DownloadString(Feed);
            return XDocument.Parse(xml).Descendants("release")
                .Select(r => new AutoUpdateInfo((string)r.Attribute("name") ?? Name, (string)r.Attribute("version"), ParseQuality((string)r.Attribute("quality")),
                    (string)r.Attribute("family") ?? "", !string.IsNullOrEmpty((string)r.Attribute("family")) && (string)r.Attribute("family") != Family,
                    Resolve((string)r.Attribute("history")), Resolve((string)r.Attribute("uri"))))
                .Where(i => i.Name == Name && i.Version != null && i.Uri != null && i.Quality >= Quality && VersionSupport.Compare(i.Version, Version) > 0)
                .OrderByDescending(i => i.Version, Comparer<string>.Create(VersionSupport.Compare))
                .FirstOrDefault();
        }

        // Downloads the installer to aPath, reporting percent done; aComplete gets null on success,
        // else the error. Disposing the result cancels the download.
        public IDisposable Download(AutoUpdateInfo aInfo, string aPath, Action<uint> aProgress, Action<Exception> aComplete)
        {
            var client = new WebClient();
            client.DownloadProgressChanged += (s, e) => aProgress((uint)Math.Max(0, Math.Min(100, e.ProgressPercentage)));
            client.DownloadFileCompleted += (s, e) =>
            {
                client.Dispose();
                aComplete(e.Cancelled ? new OperationCanceledException() : e.Error);
            };
            client.DownloadFileAsync(aInfo.Uri, aPath);
            return new Cancel(client);
        }

        // Starts the downloaded installer; false when it could not be started.
        public static bool Install(string aPath, string aArguments = "")
        {
            try
            {
                // A download carries no execute permission off Windows.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    Process.Start("chmod", "+x \"" + aPath + "\"").WaitForExit();
                return Process.Start(new ProcessStartInfo(aPath, aArguments) { UseShellExecute = true }) != null;
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException || e is System.IO.FileNotFoundException) { return false; }
        }

        Uri Resolve(string aUri) => string.IsNullOrEmpty(aUri) ? null : new Uri(Feed, aUri);

        static EReleaseQuality ParseQuality(string aQuality)
        {
            switch ((aQuality ?? "").ToLowerInvariant())
            {
                case "development": return EReleaseQuality.eReleaseQualityDevelopment;
                case "nightly": return EReleaseQuality.eReleaseQualityNightly;
                case "beta": return EReleaseQuality.eReleaseQualityBeta;
                case "stable": return EReleaseQuality.eReleaseQualityStable;
                default: return EReleaseQuality.eReleaseQualityUndefined;
            }
        }

        sealed class Cancel : IDisposable
        {
            readonly WebClient iClient;
            public Cancel(WebClient aClient) { iClient = aClient; }
            public void Dispose() { iClient.CancelAsync(); }
        }
    }
}
