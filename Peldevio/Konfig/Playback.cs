/*
 * Plays a local audio file on a player over CyreTro while the HTTP server serves the file. A
 * background thread takes the player out of standby, selects source 0, unmutes, sets volume 50,
 * turns repeat on, empties the playlist, inserts the track with DIDL-Lite metadata and plays it.
 * Progress goes to the status callback. Stop clears iRunning and sends the stop on a second
 * thread, and a change of the server URI restarts playback with a fresh link. iRunning and
 * iDisposed are read under iLock between every blocking call, so Stop or Dispose can cut the start
 * sequence short, and a start thread that a newer Start has replaced ends at its next check.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

using Peldevio;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using TagLib;

namespace Peldevio.Konfig
{
    public class Playback : IDisposable
    {
        private object iLock;
        private IHttpServer iHttpServer;
        private bool iRunning;
        private bool iDisposed;
        private Action<EPlaybackStatus> iActionStatus;
        private CpProxyAvCyretroOrgProduct1 iProductService;
        private CpProxyAvCyretroOrgPlaylist1 iPlaylistService;
        private CpProxyAvCyretroOrgVolume1 iVolumeService;
        private Thread iThreadStartPlayback;
        private Thread iThreadStopPlayback;
        private string iFilename;

        /// <summary>
        /// Volume the start sequence applies, replacing whatever level the player had.
        /// </summary>
        private uint kDefaultVolume = 50;
        /// <summary>
        /// Artwork search patterns, tried in this order. The first pattern with any match wins, so
        /// a file ending in older.jpg is chosen over any other image in the folder.
        /// </summary>
        private readonly string[] kImageFileExtensions = new string[] { "*older.jpg", "*.png", "*.jpg" };

        public Playback(ICpDevice aDevice, IHttpServer aHttpServer, Action<EPlaybackStatus> aActionStatus)
        {
            iLock = new object();
            iHttpServer = aHttpServer;
            iActionStatus = aActionStatus;

            string value;
            // Each assertion requires the device to advertise the service before a proxy for it is
            // created.
            Assert.Check(aDevice.GetAttribute("Upnp.Service.av-cyretro-org.Product", out value));
            Assert.Check(aDevice.GetAttribute("Upnp.Service.av-cyretro-org.Playlist", out value));
            Assert.Check(aDevice.GetAttribute("Upnp.Service.av-cyretro-org.Volume", out value));

            iProductService = new CpProxyAvCyretroOrgProduct1(aDevice);
            iPlaylistService = new CpProxyAvCyretroOrgPlaylist1(aDevice);
            iVolumeService = new CpProxyAvCyretroOrgVolume1(aDevice);

            SetStatus(EPlaybackStatus.Stopped);
        }

        public void Start()
        {
            string sampleTrack = Path.Combine(AppKonfig.Instance.AppPath, "SampleAudio/AudioTrack.flac");
            Start(sampleTrack);
        }
        
        public void Start(string aFilename)
        {
            lock (iLock)
            {
                // Start may only be called while stopped, so Stop must come between two Starts.
                Assert.Check(!iRunning);
                Assert.Check(System.IO.File.Exists(aFilename));
                // The handler is added here and removed in Stop, so URI changes only restart
                // playback that is active.
                iHttpServer.EventUriChanged += EventUriChanged;

                iFilename = aFilename;

                iRunning = true;

                // Initialising is reported synchronously on the caller's thread, before the worker
                // thread starts.
                SetStatus(EPlaybackStatus.Initialising);

                iThreadStartPlayback = new Thread(() =>
                {
                    // Called under iLock.
                    bool Ended() { return iDisposed || !iRunning || iThreadStartPlayback != Thread.CurrentThread; }

                    try
                    {
                        // Each check between the blocking calls below ends the thread without a
                        // status report once Stop or Dispose has run, or a newer Start has
                        // replaced this thread.
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iProductService.SyncSetStandby(false);
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iProductService.SyncSetSourceIndex(0);
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iVolumeService.SyncSetMute(false);
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iVolumeService.SyncSetVolume(kDefaultVolume);

                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iPlaylistService.SyncSetRepeat(true);
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iPlaylistService.SyncDeleteAll();

                        lock (iLock)
                        {
                            if (Ended()) { return;  }
                        }

                        string filename;
                        // The filename is read under the lock because Start, which sets it, can
                        // run again from EventUriChanged.
                        lock (iLock)
                        {
                            filename = iFilename;
                        }

                        uint id;
                        // The player fetches the track through the URI the HTTP server returns for
                        // the file. The metadata is an empty string if tag reading failed.
                        iPlaylistService.SyncInsert(0, iHttpServer.GetUri(filename), GetDidlLiteMetadata(filename), out id);

                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }

                        iPlaylistService.SyncPlay();

                        // Playing is reported only after SyncPlay has returned.
                        SetStatus(EPlaybackStatus.Playing);
                    }
                    catch (Exception e)
                    {
                        // Any failure from the proxies or the metadata path is logged and, while
                        // this start is current, reported as Error; then the thread ends.
                        UserLog.WriteLine("Exception in start playback: " + e.ToString());
                        // A start cut short (its proxies disposed, say) reports nothing either.
                        lock (iLock)
                        {
                            if (Ended()) { return; }
                        }
                        SetStatus(EPlaybackStatus.Error);
                    }
                });
                iThreadStartPlayback.Start();
            }
        }

        public void Stop(Action aCallback)
        {
            lock (iLock)
            {
                Assert.Check(iRunning);
                // Clearing iRunning first makes the start thread stop at its next check.
                iRunning = false;

                iThreadStopPlayback = new Thread(() =>
                {
                    try
                    {
                        lock (iLock)
                        {
                            // Returns without sending a stop if the object was disposed or if
                            // Start has run again meanwhile, as it does in EventUriChanged.
                            if (iDisposed || iRunning) { return; }
                        }

                        iPlaylistService.SyncStop();

                        SetStatus(EPlaybackStatus.Stopped);
                    }
                    catch (Exception e)
                    {
                        UserLog.WriteLine("Exception in stop playback: " + e.ToString());
                        SetStatus(EPlaybackStatus.Error);
                    }

                    // The callback runs on the stop thread after the stop attempt, whether that
                    // attempt succeeded or failed.
                    aCallback();
                });
                iThreadStopPlayback.Start();
                iHttpServer.EventUriChanged -= EventUriChanged;
            }
        }

        public void Dispose()
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    // A second Dispose throws rather than being ignored.
                    throw new ObjectDisposedException("Playback");
                }
                iDisposed = true;
            
                iProductService.Dispose();
                iPlaylistService.Dispose();
                iVolumeService.Dispose();

                // Here Stop clears iRunning and unsubscribes. Its thread then sees iDisposed and
                // returns without touching the proxies disposed above.
                if (iRunning)
                {
                    Stop(() => { });
                }
            }
        }

        private void EventUriChanged(object sender, EventArgs e)
        {
            // Monitor locks are reentrant, so the nested Stop and Start can take iLock again on
            // this thread.
            lock (iLock)
            {
                if (iDisposed || !iRunning) { return; }

                // Stop followed by Start re-runs the whole sequence, so the playlist gets the new
                // URI. The stop thread finds iRunning set again and sends no SyncStop.
                Stop(() => { });
                Start(iFilename);
            }
        }

        private string GetDidlLiteMetadata(string aTrackFilename)
        {
            // Reads title, album and first performer through TagLib, adds the artwork URI and
            // serialises one DIDL-Lite item. Any exception yields an empty string, so the track is
            // inserted without metadata.
            try
            {
                var tagFile = TagLib.File.Create(aTrackFilename);
                var title = tagFile.Tag.Title;
                var album = tagFile.Tag.Album;
                var artistItem = tagFile.Tag.FirstPerformer;

                var artworkFile = FindArtwork(aTrackFilename);
                var artworkUri = artworkFile != null ? iHttpServer.GetUri(artworkFile) : null;

                var didlLite = new DidlLiteXml
                {
                    Item = new DidlLiteXml.ItemXml
                    {
                        Title = title,
                        Class = "object.item.audioItem.musicTrack",
                        Album = album,
                        Artist = new DidlLiteXml.ArtistXml
                        {
                            Role = "Performer",
                            Artist = artistItem,
                        },
                        AlbumArtUri = artworkUri,
                        ArtworkUri = artworkUri,
                    }
                };

                var builder = new StringBuilder();
                var settings = new XmlWriterSettings();
                // With the declaration omitted, the text starts directly at the DIDL-Lite element.
                settings.OmitXmlDeclaration = true;
                using (var writer = XmlWriter.Create(builder, settings))
                {
                    // Binding the dc and upnp prefixes makes elements come out as dc:title,
                    // upnp:class and so on, not with generated prefixes.
                    var namespaces = new XmlSerializerNamespaces();
                    namespaces.Add("dc", "http://purl.org/dc/elements/1.1/");
                    namespaces.Add("upnp", "urn:schemas-upnp-org:metadata-1-0/upnp/");

                    var serialiser = new XmlSerializer(typeof(DidlLiteXml));
                    serialiser.Serialize(writer, didlLite, namespaces);
                }
                return builder.ToString();
            }
            catch (Exception)
            { }

            return String.Empty;
        }

        private string FindArtwork(string aTrackFilename)
        {
            try
            {
                // Searches only the track's own folder, not its subfolders. files[0] is whichever
                // match the file system lists first, and null means no image was found or the
                // search failed.
                foreach (string searchPattern in kImageFileExtensions)
                {
                    string[] files = Directory.GetFiles(Path.GetDirectoryName(aTrackFilename), searchPattern, SearchOption.TopDirectoryOnly);
                    if (files.Length > 0)
                    {
                        return Path.GetFullPath(files[0]);
                    }
                }
                return null;
            }
            catch (Exception)
            { }

            return null;
        }

        /// <summary>
        /// Called from the caller's thread and from both worker threads, so the callback runs on
        /// whichever thread reports the status.
        /// </summary>
        private void SetStatus(EPlaybackStatus aStatus)
        {
            if (iActionStatus != null)
            {
                iActionStatus(aStatus);
            }
        }
    }

    // from upnp.org av transport specification "CP Information" at
    // http://upnp.org/specs/av/UPnP-av-AVTransport-v1-Service.pdf
    [XmlRoot("DIDL-Lite", Namespace = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/")]
    public class DidlLiteXml
    {
        /// <summary>
        /// The item element sits under the DIDL-Lite root.
        /// </summary>
        [XmlElement("item")]
        public ItemXml Item { get; set; }

        /// <summary>
        /// Each property becomes one child element of item, in the dc or upnp namespace named in
        /// its attribute.
        /// </summary>
        public class ItemXml
        {
            [XmlElement("title", Namespace = "http://purl.org/dc/elements/1.1/")]
            public string Title { get; set; }

            [XmlElement("class", Namespace = "urn:schemas-upnp-org:metadata-1-0/upnp/")]
            public string Class { get; set; }

            [XmlElement("albumArtURI", Namespace = "urn:schemas-upnp-org:metadata-1-0/upnp/")]
            public string AlbumArtUri { get; set; }
            [XmlElement("artworkURI", Namespace = "urn:schemas-upnp-org:metadata-1-0/upnp/")]
            public string ArtworkUri { get; set; }

            [XmlElement("artist", Namespace = "urn:schemas-upnp-org:metadata-1-0/upnp/")]
            public ArtistXml Artist { get; set; }

            [XmlElement("album", Namespace = "urn:schemas-upnp-org:metadata-1-0/upnp/")]
            public string Album { get; set; }
        }

        public class ArtistXml
        {
            [XmlAttribute("role")]
            public string Role { get; set; }

            /// <summary>
            /// Together with Role this gives &lt;upnp:artist
            /// role="Performer"&gt;name&lt;/upnp:artist&gt;, with the role as an attribute and the
            /// name as element text.
            /// </summary>
            [XmlText]
            public string Artist { get; set; }
        }
    }
}
