/*
 * Wraps the two kinds of Exakt device, external-sink and internal-sink, behind
 * IExaktOptimiserDevice so the hub can treat them alike. Each constructor copies the identity, the
 * fallback flag and the onboard optimisation XML from the device, and derives the configuration
 * state, the minimum Konfig version and the per-speaker wrappers. Updating happens in two steps.
 * CreateUpdater first fetches the needed item from the firmware cache asynchronously, and only
 * once that task succeeds does it return an action that, when later invoked with a listener,
 * builds EQ inputs and runs ExaktReprogEq. OfflineReady checks whether that same cache item is
 * already present.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class ExaktOptimiserDeviceSinkExternal : IExaktOptimiserDevice
    {
        IExaktDeviceSinkExternal iDevice;

        public ExaktOptimiserDeviceSinkExternal(IExaktDeviceSinkExternal aDevice, IAssetManager aAssetManager)
        {
            iDevice = aDevice;
            Id = aDevice.Id;
            ProductName = aAssetManager.GetProductVariant(aDevice.Pcas).Name;
            Fallback = aDevice.Fallback;
            OptimisationXml = aDevice.OptimisationXml;
            OptimisationConfigurationXml = aDevice.OptimisationConfigurationXml;

            // A device counts as configured only when it has both a room and a user configuration.
            // Speaker wrappers read the room configuration in their constructor, so they are built
            // only in this branch.
            if (aDevice.Configuration.RoomConfiguration != null 
                && aDevice.Configuration.UserConfiguration != null)
            {
                IsConfigured = true;
                MinKonfigVersion = aDevice.Configuration.RoomConfiguration.MinKonfigVersion();
                // ToArray builds the wrappers once, so every read of Speakers returns the same
                // objects.
                Speakers = aDevice.Configuration.Speakers
                    .Select(s => new ExaktOptimiserSpeakerSinkExternal(aDevice, s))
                    .ToArray();
            }
            else
            {   
                // An unconfigured device reports no speakers and an empty minimum version, and its
                // IsConfigured false is what makes the hub set RequiresUpdate.
                IsConfigured = false;
                MinKonfigVersion = string.Empty;
                Speakers = new IExaktOptimiserSpeaker[]{};
            }
        }

        public IExaktDevice Device
        {
            get
            {
                return iDevice;
            }
        }

        public string Id { get; private set; }

        public string ProductName { get; private set; }

        public bool Fallback { get; private set; }

        public bool IsConfigured { get; private set; }

        public string MinKonfigVersion { get; private set; }

        public string OptimisationXml { get; private set; }

        public string OptimisationConfigurationXml { get; private set; }

        public IEnumerable<IExaktOptimiserSpeaker> Speakers { get; private set; }

        public bool OfflineReady(IExaktFirmwareCache aCache)
        {
            // Returns false when there is no room configuration, without consulting the cache.
            return iDevice.Configuration.RoomConfiguration != null && aCache.Exists(iDevice.Configuration.RoomConfiguration);
        }

        public Task<Action<IUpdateListener>> CreateUpdater(string aOptimisationXml, string aOptimisationConfigurationXml, IExaktFirmwareCache aCache)
        {
            // The cache lookup starts here, when the updater is created; the returned action only
            // runs the reprogramming later, using the item already fetched in t.Result.
            return aCache.RoomConfiguration(iDevice.Configuration.RoomConfiguration)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        // Rethrowing faults the continuation task, so a failed fetch reaches
                        // whoever waits on the updater instead of producing an action.
                        throw t.Exception;
                    }
                    return new Action<IUpdateListener>(updateListener =>
                    {
                        var eqInputsFactory = new EqInputsFactory();
                        var eqInputs = eqInputsFactory.Create(aOptimisationXml, aOptimisationConfigurationXml,
                            iDevice.Id, iDevice.Configuration);
                        var reprogEq = new ExaktReprogEq(
                            iDevice, t.Result, eqInputs, aOptimisationXml, aOptimisationConfigurationXml, true, updateListener);
                        reprogEq.Run();
                    });
                });
        }
    }

    public class ExaktOptimiserDeviceSinkInternal : IExaktOptimiserDevice
    {
        IExaktDeviceSinkInternal iDevice;
        IBuildArtifact iCompiler;

        public ExaktOptimiserDeviceSinkInternal(IExaktDeviceSinkInternal aDevice, IExaktCompatability aExaktCompatibility)
        {
            iDevice = aDevice;
            // Of the compilers matching the device's engine version, the one with the latest Date
            // is kept. With none, iCompiler stays null, MinKonfigVersion is empty and OfflineReady
            // returns false.
            iCompiler = aExaktCompatibility.GetCompilers(aDevice.ExaktEngineVersion)
                                .OrderBy(c => c.Date()).LastOrDefault();

            Id = aDevice.Id;
            // Internal-sink devices carry no product name; the hub's hardware description lists
            // only their speakers.
            ProductName = string.Empty;
            Fallback = aDevice.Fallback;
            // Always treated as configured, so these devices never set the hub's RequiresUpdate.
            IsConfigured = true;
            MinKonfigVersion = iCompiler != null ? iCompiler.MinKonfigVersion() : string.Empty;
            OptimisationXml = aDevice.OptimisationXml;
            OptimisationConfigurationXml = aDevice.OptimisationConfigurationXml;
            // Left as a deferred query, so each enumeration of Speakers creates fresh wrapper
            // objects from aDevice.Speakers.
            Speakers = aDevice.Speakers.Select(s => new ExaktOptimiserSpeakerSinkInternal(aDevice, s));
        }

        public IExaktDevice Device
        {
            get
            {
                return iDevice;
            }
        }

        public string Id { get; private set; }

        public string ProductName { get; private set; }

        public bool Fallback { get; private set; }

        public bool IsConfigured { get; private set; }

        public string MinKonfigVersion { get; private set; }

        public string OptimisationXml { get; private set; }

        public string OptimisationConfigurationXml { get; private set; }

        public IEnumerable<IExaktOptimiserSpeaker> Speakers { get; private set; }

        public bool OfflineReady(IExaktFirmwareCache aCache)
        {
            return iCompiler != null && aCache.Exists(iCompiler);
        }

        public Task<Action<IUpdateListener>> CreateUpdater(string aOptimisationXml, string aOptimisationConfigurationXml, IExaktFirmwareCache aCache)
        {
            // With no compiler for the engine version the updater's task fails, as a failed fetch does.
            if (iCompiler == null)
            {
                return Task.FromException<Action<IUpdateListener>>(new InvalidOperationException("No compiler for Exakt engine version " + iDevice.ExaktEngineVersion));
            }
            // The compiler artifact is fetched by its Uri. The action built below passes it to
            // ExaktReprogEq as t.Result, and takes the EQ inputs from the whole device rather than
            // from an id and a configuration.
            return aCache.Artifact(iCompiler.Uri)
                .ContinueWith(t =>
                {
                    if (t.IsFaulted)
                    {
                        throw t.Exception;
                    }
                    return new Action<IUpdateListener>(updateListener =>
                        {
                            var eqInputsFactory = new EqInputsFactory();
                            var eqInputs = eqInputsFactory.Create(aOptimisationXml, 
                                aOptimisationConfigurationXml, iDevice);
                            var reprogEq = new ExaktReprogEq(iDevice, t.Result,
                                eqInputs, aOptimisationXml, aOptimisationConfigurationXml, true, updateListener);
                            reprogEq.Run();
                        });
                });
        }
    }

    
}
