/*
 * Keeps the list of firmware updaters for one reprogrammable player and its attached Exakt
 * devices. Device events and feed events each start a numbered check on the task pool.
 * CheckForUpdates reads the version info, compatibility and asset manager feeds and groups the
 * updates that are due according to Exakt link compatibility. Each result is then applied under
 * iLock unless a later-numbered check was already applied, an updater has already started, or the
 * object was disposed. Updaters report back through UpdateChanged, which drops the completed ones.
 * EventChanged is raised outside the lock after the list changes.
 */
namespace Peldevio.Konfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Peldevio.ossExaktCompatibility;

    using CyreTro.Xapp;

    internal class CpDeviceUpdate : IDisposable
    {
        /// <summary>
        /// Guards iUpdaters and iCheckTaken; the EventChanged handlers are copied while it is held
        /// but called only after it is released.
        /// </summary>
        private readonly object iLock;
        private readonly ICpDeviceReprogrammable iDevice;
        private readonly VersionInfoReader iVersionInfoReader;
        private readonly ExaktCompatabilityFeed iExaktCompatibilityFeed;
        private readonly AssetManagerFeed iAssetManagerFeed;
        private readonly IFirmwareCache iFirmwareCache;
        private readonly IExaktFirmwareCache iExaktFirmwareCache;
        private readonly ICache iCache;
        private readonly IUpdateListener iUpdateListener;
        /// <summary>
        /// Only ever replaced as a whole, never edited in place, so a reference handed out by
        /// Updaters stays a fixed sequence after a later check swaps in a new one; the updaters in
        /// it may still be disposed.
        /// </summary>
        private IEnumerable<IUpdater> iUpdaters;
        /// <summary>
        /// Checks run side by side and may end in any order: each has a number, and the updaters
        /// of one that began before the check last taken are dropped.
        /// </summary>
        private int iChecks;
        /// <summary>
        /// Number of the last check whose result passed the ordering test. It starts at 0, so the
        /// first check to finish (numbered 1 or higher) always passes that test. Dispose sets it to
        /// int.MaxValue.
        /// </summary>
        private int iCheckTaken;

        public CpDeviceUpdate(
            ICpDeviceReprogrammable aDevice,
            VersionInfoReader aVersionInfoReader,
            ExaktCompatabilityFeed aExaktCompatibilityFeed,
            AssetManagerFeed aAssetManagerFeed,
            IFirmwareCache aFirmwareCache,
            IExaktFirmwareCache aExaktFirmwareCache,
            ICache aCache,
            IUpdateListener aUpdateListener)
        {
            this.iLock = new object();
            this.iDevice = aDevice;
            this.iVersionInfoReader = aVersionInfoReader;
            this.iExaktCompatibilityFeed = aExaktCompatibilityFeed;
            this.iAssetManagerFeed = aAssetManagerFeed;
            this.iFirmwareCache = aFirmwareCache;
            this.iExaktFirmwareCache = aExaktFirmwareCache;
            this.iCache = aCache;
            this.iUpdateListener = aUpdateListener;
            this.iUpdaters = new IUpdater[0];

            // Both device events go to DeviceChanged and all three feed events go to FeedsChanged;
            // every one of these paths ends by starting a new check.
            this.iDevice.Changed += this.DeviceChanged;
            this.iDevice.ExaktDeviceListChanged += this.DeviceChanged;
            this.iVersionInfoReader.EventChanged += this.FeedsChanged;
            this.iExaktCompatibilityFeed.EventChanged += this.FeedsChanged;
            this.iAssetManagerFeed.EventChanged += this.FeedsChanged;

            // Starts the first check at once. The handlers are already attached, so a change that
            // arrives while this check runs starts a later-numbered check. Whichever order the two
            // finish in, the later check's result is the one left in place, subject to the other
            // tests in StartCheckForUpdates.
            this.FeedsChanged(null, EventArgs.Empty);
        }

        public void Dispose()
        {
            this.iDevice.Changed -= this.DeviceChanged;
            this.iDevice.ExaktDeviceListChanged -= this.DeviceChanged;
            this.iVersionInfoReader.EventChanged -= this.FeedsChanged;
            this.iExaktCompatibilityFeed.EventChanged -= this.FeedsChanged;
            this.iAssetManagerFeed.EventChanged -= this.FeedsChanged;

            // Updaters are detached from UpdateChanged before they are disposed, so any Changed
            // they raise while being disposed no longer reaches this object.
            lock (this.iLock)
            {
                foreach (IUpdater u in this.iUpdaters)
                {
                    u.Changed -= this.UpdateChanged;
                    u.Dispose();
                }

                this.iUpdaters = new IUpdater[0];
                // A check still running drops its updaters, as one overtaken does.
                this.iCheckTaken = int.MaxValue;
            }
        }

        public string Fullname
        {
            get
            {
                return this.iDevice.Fullname;
            }
        }

        public IEnumerable<IUpdater> Updaters
        {
            get
            {
                lock (this.iLock)
                {
                    return this.iUpdaters;
                }
            }
        }

        /// <summary>
        /// Runs the action on the updater with this id, if there is one, under the lock that a
        /// re-check takes to replace the updaters, so it never acts on one being replaced.
        /// </summary>
        public void Updater(string aId, Action<IUpdater> aAction)
        {
            lock (this.iLock)
            {
                IUpdater updater = this.iUpdaters.FirstOrDefault(u => u.Id == aId);
                if (updater != null)
                {
                    aAction(updater);
                }
            }
        }

        public event EventHandler<EventArgs> EventChanged;

        /// <summary>
        /// Called by any updater, but it removes every updater that is now Complete, not only the
        /// sender. handlers stays null unless at least one updater was removed, so a change that
        /// completes nothing raises no EventChanged.
        /// </summary>
        private void UpdateChanged(object sender, EventArgs e)
        {
            EventHandler<EventArgs> handlers = null;
            lock (this.iLock)
            {
                // Get rid of any that are complete
                foreach (IUpdater u in this.iUpdaters)
                {
                    if (u.Status == EUpdaterStatus.Complete)
                    {
                        u.Changed -= this.UpdateChanged;
                        u.Dispose();

                        handlers = this.EventChanged;
                    }
                }

                // Builds a new array rather than editing the old one, leaving sequences already
                // returned by Updaters as they were.
                this.iUpdaters = this.iUpdaters.Where(u => u.Status != EUpdaterStatus.Complete).ToArray();
            }

            // Raised after the lock is released so handlers do not run while holding iLock against
            // the check tasks.
            if (handlers != null)
            {
                handlers(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Clears the updaters only while none has started and the player is off. All is true on an
        /// empty list, so an off player with no updaters still raises EventChanged. A new check is
        /// started in every case.
        /// </summary>
        private void DeviceChanged(object sender, EventArgs e)
        {
            EventHandler<EventArgs> handlers = null;
            lock (this.iLock)
            {
                // Check to see if we should clear any updaters that are waiting for the device to appear
                if (this.iUpdaters.All(u => u.Status == EUpdaterStatus.NotStarted) && this.iDevice.Status == CpDeviceReprogrammable.EStatus.eOff)
                {
                    foreach (IUpdater u in this.iUpdaters)
                    {
                        u.Changed -= this.UpdateChanged;
                        u.Dispose();
                    }

                    this.iUpdaters = new IUpdater[0];
                    handlers = this.EventChanged;
                }
            }

            if (handlers != null)
            {
                handlers(this, EventArgs.Empty);
            }

            // If the player is still off when this check finishes, its result is replaced by an
            // empty list.
            this.StartCheckForUpdates();
        }

        private void FeedsChanged(object sender, EventArgs e)
        {
            this.StartCheckForUpdates();
        }

        private void StartCheckForUpdates()
        {
            // Numbers are handed out in call order, so a check started later always has a higher
            // number. Example: checks 3 and 4 run together. If 4 finishes first, it sets
            // iCheckTaken to 4 and 3 is discarded when it finishes. If 3 finishes first, both
            // results are applied in turn.
            int check = Interlocked.Increment(ref this.iChecks);
            // A fault in the check, such as a NotSupportedException from an Exakt source, is only
            // written to the user log by the OnlyOnFaulted continuation.
            Task.Factory.StartNew(
                () =>
                    {
                        // Runs outside the lock. The fresh updaters belong to this task until they
                        // are either stored or disposed.
                        IEnumerable<IUpdater> updaters = this.CheckForUpdates();

                        EventHandler<EventArgs> handlers;
                        lock (this.iLock)
                        {
                            // No two checks share a number, so this drops a check only when a
                            // later one has already been applied, or when it finishes after
                            // Dispose.
                            if (check < this.iCheckTaken)
                            {
                                updaters.ToList().ForEach(d => d.Dispose());
                                return;
                            }
                            // Set before the tests that follow, so even a result dropped below
                            // still makes older checks drop theirs.
                            this.iCheckTaken = check;

                            // Clear out anything that is waiting to start as we could get the same update 'reported' multiple times
                            // due to slow responses
                            if (this.iUpdaters.Any(u => u.Status != EUpdaterStatus.NotStarted))
                            {
                                updaters.ToList().ForEach(d => d.Dispose());
                                return;
                            }

                            // With the player off, the fresh updaters are disposed and the stored
                            // list becomes empty; the old updaters are still cleaned up below.
                            if (this.iDevice.Status == CpDeviceReprogrammable.EStatus.eOff)
                            {
                                updaters.ToList().ForEach(f => f.Dispose());
                                updaters = new IUpdater[0];
                            }

                            // Clean up the old updaters
                            foreach (IUpdater u in this.iUpdaters)
                            {
                                u.Changed -= this.UpdateChanged;
                                u.Dispose();
                            }

                            // Copy across the current values of the parameters
                            foreach (IUpdater u in updaters)
                            {
                                u.Changed += this.UpdateChanged;
                                IUpdater previous = this.iUpdaters.SingleOrDefault(prev => prev.Id == u.Id);
                                if (previous != null)
                                {
                                    foreach (KeyValuePair<string, string> param in previous.Parameters)
                                    {
                                        u.SetParameter(param.Key, param.Value);
                                    }
                                }
                            }

                            this.iUpdaters = updaters;
                        }

                        // Raised for every result that is applied, including an empty one.
                        handlers = this.EventChanged;
                        if (handlers != null)
                        {
                            handlers(this, EventArgs.Empty);
                        }
                    }).ContinueWith(
                        t => { UserLog.WriteLine("Check for updates failed: " + t.Exception.ToString()); },
                        TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Chooses a case by asking three things: whether any Exakt devices are attached, whether
        /// every configured external sink matches the player's current Exakt link version, and
        /// whether player firmware is due and changes that link version. Each IDeviceUpdate becomes
        /// one DeviceUpdater, so the incompatible and cross-dependency cases yield a single
        /// combined updater. No Exakt devices and no firmware gives an empty result.
        /// </summary>
        private IEnumerable<IUpdater> CheckForUpdates()
        {
            Firmware dsFirmware = CheckForDeviceUpdate(this.iDevice, this.iVersionInfoReader.VersionInfo);

            // Read once into a local so that the count and all later checks see the same list.
            IEnumerable<IExaktDevice> exaktDevices = this.iDevice.ExaktDeviceList;

            var deviceUpdates = new List<IDeviceUpdate>();
            
            if (exaktDevices.Count() == 0)
            {
                // No Exakt devices
                if (dsFirmware != null)
                {
                    // Device update, all other updates are standard

                    var dsUpdate = new DeviceUpdateDs(this.iDevice, dsFirmware, this.iFirmwareCache, this.iExaktFirmwareCache, this.iCache, this.iExaktCompatibilityFeed.ExaktCompatability, this.iUpdateListener);
                    deviceUpdates.Add(dsUpdate);
                }
            }
            else if (!this.CheckExaktLinkCompatibility(exaktDevices, this.iDevice.ExaktLinkVersion))
            {
                // Not compatible
                if (dsFirmware != null)
                {
                    // Exakt updates aimed at the new firmware's link version, together with the
                    // player update, form the incompatible set; updates for the current link
                    // version are passed separately as the compatible set.
                    List<IDeviceUpdate> incompatibleUpdates = this.CheckForExaktUpdates(exaktDevices, dsFirmware.ExaktLink).ToList();
                    incompatibleUpdates.Add(new DeviceUpdateDs(this.iDevice, dsFirmware, this.iFirmwareCache, this.iExaktFirmwareCache, this.iCache, this.iExaktCompatibilityFeed.ExaktCompatability, this.iUpdateListener));

                    IEnumerable<IDeviceUpdate> compatibleUpdates = this.CheckForExaktUpdates(exaktDevices, this.iDevice.ExaktLinkVersion);

                    deviceUpdates.Add(new DeviceUpdateIncompatible(this.iDevice, incompatibleUpdates, compatibleUpdates, dsFirmware.Version, this.iDevice.SoftwareVersion));
                }
                else
                {
                    // No ds update yet, just update exakt stuff to get the update for the ds
                    IEnumerable<IDeviceUpdate> updates = this.CheckForExaktUpdates(exaktDevices, this.iDevice.ExaktLinkVersion);
                    // Without player firmware, only the current-link Exakt updates are offered,
                    // still wrapped as incompatible and tagged with the player's present software
                    // version.
                    deviceUpdates.Add(new DeviceUpdateIncompatible(this.iDevice, updates, this.iDevice.SoftwareVersion));
                }
            }
            else if (dsFirmware == null)
            {
                // Compatable but no ds update, do all exakt updates
                IEnumerable<IDeviceUpdate> updates = this.CheckForExaktUpdates(exaktDevices, this.iDevice.ExaktLinkVersion);
                deviceUpdates.AddRange(updates);
            }
            else if (this.iDevice.ExaktLinkVersion == dsFirmware.ExaktLink)
            {
                // Compatible and no cross dependency, standard update
                var dsUpdate = new DeviceUpdateDs(this.iDevice, dsFirmware, this.iFirmwareCache, this.iExaktFirmwareCache, this.iCache, this.iExaktCompatibilityFeed.ExaktCompatability, this.iUpdateListener);
                deviceUpdates.Add(dsUpdate);

                IEnumerable<IDeviceUpdate> updates = this.CheckForExaktUpdates(exaktDevices, this.iDevice.ExaktLinkVersion);
                deviceUpdates.AddRange(updates);
            }
            else
            {
                // Compatible with cross dependency
                var dsUpdate = new DeviceUpdateDs(this.iDevice, dsFirmware, this.iFirmwareCache, this.iExaktFirmwareCache, this.iCache, this.iExaktCompatibilityFeed.ExaktCompatability, this.iUpdateListener);

                // Exakt updates are checked against the link version the new player firmware
                // brings. If any are due, they go into one DeviceUpdateAtomic with the player
                // update; otherwise the player update is offered alone.
                IEnumerable<IDeviceUpdate> updates = this.CheckForExaktUpdates(exaktDevices, dsFirmware.ExaktLink);
                if (updates.Count() == 0)
                {
                    deviceUpdates.Add(dsUpdate);
                }
                else
                {
                    deviceUpdates.Add(new DeviceUpdateAtomic(this.iDevice, dsUpdate, updates));
                }
            }

            // ToArray creates the updaters once, here; enumerating the lazy Select a second time
            // would build new ones.
            return deviceUpdates.Select(u => new DeviceUpdater(this.iDevice, u, this.iUpdateListener)).ToArray();
        }

        /// <summary>
        /// Firmware is offered whenever its version differs from the running one, in either
        /// direction, and whenever the player is in fallback, even at the same version. Example: if
        /// the running version equals the firmware's version, the result is null unless the status
        /// is eFallback. A null from GetFirmware always gives null.
        /// </summary>
        private static Firmware CheckForDeviceUpdate(ICpDeviceReprogrammable aDevice, VersionInfo aVersionInfo)
        {
            Firmware firmware = aVersionInfo.GetFirmware(aDevice.PcbNumberList);
            if (firmware != null)
            {
                if (aDevice.Status == CpDeviceReprogrammable.EStatus.eFallback || SoftwareVersion.Compare(firmware.Version, aDevice.SoftwareVersion) != 0)
                {
                    return firmware;
                }
            }

            return null;
        }

        private IEnumerable<IDeviceUpdate> CheckForExaktUpdates(IEnumerable<IExaktDevice> aExaktDevices, string aExaktLinkVersion)
        {
            var updates = new List<IDeviceUpdate>();

            IExaktCompatability compatibility = this.iExaktCompatibilityFeed.ExaktCompatability;
            IAssetManager assetManager = this.iAssetManagerFeed.AssetManager;
            foreach (IExaktDevice exaktDevice in aExaktDevices)
            {
                IDeviceUpdate update = ExaktDeviceUpdateChecker.Check(this.iDevice, exaktDevice, aExaktLinkVersion, compatibility, this.iExaktFirmwareCache, this.iUpdateListener, assetManager);
                if (update != null)
                {
                    updates.Add(update);
                }
            }

            // Devices with nothing due are left out, so the result may be empty; sorting by Id
            // gives the same devices the same order on every check.
            return updates.OrderBy(u => u.Id).ToArray();
        }

        /// <summary>
        /// True unless an external sink has a room configuration for another link version. Sinks
        /// with no room configuration and internal sinks never make it false. An Exakt source
        /// throws NotSupportedException, which propagates out of CheckForUpdates.
        /// </summary>
        private bool CheckExaktLinkCompatibility(IEnumerable<IExaktDevice> aExaktDevices, string aExaktLinkVersion)
        {
            bool exaktLinkCompatible = true;
            var visitor = new ExaktDeviceVisitor((IExaktDeviceSinkExternal d) =>
                {
                    if (d.Configuration.RoomConfiguration != null && d.Configuration.RoomConfiguration.ExaktLinkVersion() != aExaktLinkVersion)
                    {
                        exaktLinkCompatible = false;
                    }
                },
                (IExaktDeviceSinkInternal d) => { },
                (IExaktDeviceSource d) => { throw new NotSupportedException(); });

            foreach (IExaktDevice exaktDevice in aExaktDevices)
            {
                exaktDevice.Visit(visitor);
            }

            return exaktLinkCompatible;
        }
    }
}
