/*
 * Watches an asset feed and, each time it changes, takes the entry typed "konfig", downloads that
 * asset through the cache along with its MD5, and builds an AssetManager from the result.
 * HandleFeedChanged drives the whole path: it reads the feed with AssetInfoFeedReader, starts the
 * fetch, and a continuation on the fetch task installs the new manager. The current manager and an
 * immutable progress snapshot are shared across threads under one lock. Consumers hear of
 * progress, start, finish and failure through EventUpdateStatusChanged, and of a newly installed
 * manager through EventChanged.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;


namespace Peldevio.Konfig
{
    public class AssetManagerFeed : IDisposable
    {
        /// <summary>
        /// Bytes and TotalBytes come straight from the cache's progress callback, and Exception is
        /// set only when the last download or parse failed.
        /// </summary>
        public interface IUpdateStatus
        {
            bool Updating { get; }
            long Bytes { get; }
            long TotalBytes { get; }
            Exception Exception { get; }
        }

        /// <summary>
        /// Immutable: every state change builds a new instance and swaps it into iUpdateStatus
        /// under the lock, so a reader never mixes values from two moments.
        /// </summary>
        private class UpdateStatusImpl : IUpdateStatus
        {
            public UpdateStatusImpl( bool aUpdating, long aBytes, long aTotalBytes, Exception aException )
            {
                Updating = aUpdating;
                Bytes = aBytes;
                TotalBytes = aTotalBytes;
                Exception = aException;
            }

            public bool Updating { get; private set; }

            public long Bytes { get; private set; }

            public long TotalBytes { get; private set; }

            public Exception Exception { get; private set; }
        }

        private class AssetInfo
        {
            public string Name { get; set; }
            public string Md5 { get; set; }
            public string Type { get; set; }
            public string Uri { get; set; }
        }

        /// <summary>
        /// Read parses the feed as a JSON array of asset entries and keeps the first whose Type
        /// equals kKonfigAsset; with no such entry AssetInfo stays null.
        /// </summary>
        private class AssetInfoFeedReader : IFeedReader
        {
            public AssetInfo AssetInfo { get; private set; }

            public void Read( Stream aStream, string aUri )
            {
                using( StreamReader reader = new StreamReader( aStream ) )
                {
                    var assetInfos = JsonConvert.DeserializeObject< AssetInfo[] >( reader.ReadToEnd() );
                    AssetInfo = assetInfos.FirstOrDefault( a => a.Type == kKonfigAsset );
                }
            }
        }

        private const string kCacheKey = "KonfigAssets";
        // The environment variable KONFIG_ASSET_FEED replaces this address.
        public static readonly string kDefaultUpdatesUrl = Environment.GetEnvironmentVariable( "KONFIG_ASSET_FEED" ) ?? "http://static.assetfeed.example/konfig/assets.json";

        private const string kKonfigAsset = "konfig";

        /// <summary>
        /// Guards iAssetManager and iUpdateStatus, which the fetch's progress and completion
        /// callbacks write and the public properties read.
        /// </summary>
        private object iLock;

        private ICache iCache;
        private ICacheStorage iImageCache;
        private IAssetManager iAssetManager;
        private IUpdateStatus iUpdateStatus;

        private Feed iFeed;

        public AssetManagerFeed( uint aUpdateInterval, ICache aCache, ICacheStorage aCacheStorage, string aAppDataPath )
        {
            iLock = new object();

            iCache = aCache;
            // Every AssetManager built here is handed this image cache under
            // aAppDataPath/ImageCache; aCacheStorage backs the feed instead.
            iImageCache = new CacheStorageFile( Path.Combine( aAppDataPath, "ImageCache" ) );
            iAssetManager = null;
            iUpdateStatus = new UpdateStatusImpl( false, 0, 0, null );

            iFeed = new Feed( "assetfeed", aUpdateInterval, aCacheStorage );
            iFeed.EventChanged += HandleFeedChanged;
        }

        public void Dispose()
        {
            iFeed.Dispose();
            iFeed.EventChanged -= HandleFeedChanged;
        }

        public IAssetManager AssetManager
        {
            get
            {
                lock( iLock )
                {
                    return iAssetManager;
                }
            }
        }

        public IUpdateStatus UpdateStatus
        {
            get
            {
                lock( iLock )
                {
                    return iUpdateStatus;
                }
            }
        }

        public void SetUri( string aUri )
        {
            iFeed.SetUri( aUri );
        }
        
        public event EventHandler EventChanged;
        public event EventHandler EventUpdateStatusChanged;

        private void HandleFeedChanged( object sender, EventArgs e )
        {
            AssetInfo assetInfo = null;
            try
            {
                AssetInfoFeedReader reader = new AssetInfoFeedReader();
                iFeed.Read( reader );
                assetInfo = reader.AssetInfo;
            }
            catch( Exception ex )
            {
                UserLog.WriteLine( "Error parsing asset info feed: " + ex.ToString() );
            }

            // A read or parse failure is only logged and, like a feed with no konfig entry, ends
            // here with the current manager and status left as they were.
            if( assetInfo == null )
            {
                return;
            }

            // Cache entries are keyed by digest, e.g. an asset with digest d gets key
            // "KonfigAssets-d", so each distinct asset version has its own entry.
            lock( iLock )
            {
                // fetch assets

                string key = kCacheKey + "-" + assetInfo.Md5;
                Uri uri = new Uri( assetInfo.Uri );

                iUpdateStatus = new UpdateStatusImpl( true, 0, 0, null );
                // The cache calls this with bytes received and total bytes; it replaces the
                // snapshot under the lock and raises EventUpdateStatusChanged after releasing it.
                Action<long, long> progressDelegate = (b, t) =>
                {
                    lock( iLock )
                    {
                        iUpdateStatus = new UpdateStatusImpl( true, b, t, null );
                    }
                    
                    EventHandler ev = EventUpdateStatusChanged;
                    if( ev != null )
                    {
                        ev( this, EventArgs.Empty );
                    }
                };

                // Turns the hex digest into bytes two characters at a time, so a 32-character
                // digest gives 16 bytes and a pair such as "1f" becomes 0x1F; the bytes go to
                // Fetch with the key and URI.
                byte[] md5 = new byte[ assetInfo.Md5.Length / 2 ];
                for( int i = 0; i < md5.Length; i++ )
                {
                    md5[ i ] = Convert.ToByte( assetInfo.Md5.Substring( i * 2, 2 ), 16 );
                }
                
                iCache.Fetch( key, uri, progressDelegate, md5 )
                .ContinueWith( t =>
                {
                    EventHandler assetEv = null;
                    lock( iLock )
                    {
                        // On a failed download the previous AssetManager stays in place; only the
                        // status changes, to carry the exception.
                        if( t.IsFaulted )
                        {
                            UserLog.WriteLine( "Error downloading assets: " + t.Exception.ToString() );
                            iUpdateStatus = new UpdateStatusImpl( false, 0, 0, t.Exception );
                        }
                        else
                        {
                            try
                            {
                                // If building the manager throws, iAssetManager keeps its old
                                // value, the status records the error, and EventChanged is not
                                // raised.
                                iAssetManager = new AssetManager( t.Result, iImageCache );
                                iUpdateStatus = new UpdateStatusImpl( false, 0, 0, null );
                                assetEv = EventChanged;
                                UserLog.WriteLine( "Successfully downloaded and parsed assets" );
                            }
                            catch( Exception ex )
                            {
                                UserLog.WriteLine( "Error parsing assets: " + ex.ToString() );
                                iUpdateStatus = new UpdateStatusImpl( false, 0, 0, ex );
                            }
                        }
                    }

                    // Both events fire after the lock is released: status first, then EventChanged
                    // only when a new manager was installed.
                    EventHandler ev = EventUpdateStatusChanged;
                    if( ev != null )
                    {
                        ev( this, EventArgs.Empty );
                    }
                    
                    if( assetEv != null )
                    {
                        assetEv( this, EventArgs.Empty );
                    }
                } );
            }

            // Announces the switch to Updating made above, once Fetch has handed back its task.
            EventHandler changeEv = EventUpdateStatusChanged;
            if( changeEv != null )
            {
                changeEv( this, EventArgs.Empty );
            }
        }
    }
}
