/*
 * Keeps the Exakt, asset, device and app feed URIs in Preferences in step with the master feed URI
 * stored there. On Start and on each master feed change, the current feed is disposed and either
 * the four URIs are cleared (empty master URI) or a new Feed is made for the URI. Its change event
 * copies the read contents into Preferences, and its not-found event clears the master URI. All
 * feed access runs under one lock.
 */
using System;

using Peldevio;

namespace Peldevio.Konfig
{
	public class FeedManager : IDisposable
	{
		public FeedManager(uint aUpdateInterval, Preferences aPreferences, ICacheStorage aCache)
		{
			iLock			 = new object();
			iUpdateInterval  = aUpdateInterval;
			iPreferences     = aPreferences;
			iCache			 = aCache;
			iMasterFeed		 = null;
			
			iPreferences.EventMasterFeedChanged += HandlePreferencesMasterFeedChanged;
		}
		
		public void Dispose()
		{
			iPreferences.EventMasterFeedChanged -= HandlePreferencesMasterFeedChanged;
			lock (iLock)
			{
				if (iMasterFeed != null)
				{
					iMasterFeed.Dispose();
					iMasterFeed.EventChanged -= HandleMasterFeedChanged;
					iMasterFeed.EventNotFound -= HandleMasterFeedNotFound;
					iMasterFeed		   = null;
				}
			}
		}

		public void Start()
        {
			// Start calls the handler directly, so a master URI already stored is loaded without
			// waiting for a change event.
			HandlePreferencesMasterFeedChanged(iPreferences, EventArgs.Empty);
		}
		
		private void HandlePreferencesMasterFeedChanged(object sender, EventArgs e)
		{
			lock (iLock)
			{
				if (iMasterFeed != null)
				{
					iMasterFeed.Dispose();
					iMasterFeed.EventChanged -= HandleMasterFeedChanged;
					iMasterFeed.EventNotFound -= HandleMasterFeedNotFound;
					iMasterFeed		   = null;
				}

				String feed = iPreferences.MasterFeed;
				if (string.IsNullOrEmpty(feed))
				{
					// With no master URI there is no source for the derived feeds, so they are
					// blanked rather than left stale.
					iPreferences.ExaktFeed  = String.Empty;
					iPreferences.AssetFeed  = String.Empty;
					iPreferences.DeviceFeed = String.Empty;
					iPreferences.AppFeed    = String.Empty;
					return;
				}
				
				iMasterFeed = new Feed("masterfeed", iUpdateInterval, iCache);
				iMasterFeed.EventChanged += HandleMasterFeedChanged;
				iMasterFeed.EventNotFound += HandleMasterFeedNotFound;
				iMasterFeed.SetUri(feed);			
			}
		}
		
		private void HandleMasterFeedChanged(object sender, EventArgs e)
		{
			lock (iLock)
			{
				// Events from a feed that has since been replaced are ignored by comparing the
				// sender with the current feed.
				if (sender == iMasterFeed)
				{
					MasterFeedReader reader = new MasterFeedReader();
					iMasterFeed.Read(reader);
					FeedsV1 feeds = reader.Feeds;
					iPreferences.ExaktFeed  = feeds.Exakt;
					iPreferences.AssetFeed  = feeds.Assets;
					iPreferences.DeviceFeed = feeds.Device;
					iPreferences.AppFeed    = feeds.Application;
				}
			}
		}
		
		private void HandleMasterFeedNotFound(object sender, EventArgs e)
		{
			lock (iLock)
			{
				if (sender == iMasterFeed)
				{
					iPreferences.MasterFeed = String.Empty;
				}
			}
		}
		
		/// <summary>
		/// Serialises replacing iMasterFeed against its event handlers.
		/// </summary>
		private object iLock;
		private uint iUpdateInterval;
		private Preferences iPreferences;
		private ICacheStorage iCache;
		
		private IFeed iMasterFeed;
	}
}
