/*
 * Builds a room-level optimiser view of one Exakt hub. It wraps each hub device in an
 * external-sink or internal-sink optimiser device, then derives the room's optimisation,
 * optimisation configuration, EQ date, fallback and update flags and minimum Konfig version from
 * those wrappers. All of this is computed once in the constructor and exposed through read-only
 * properties. The CreateUpdater overloads serialise an optimisation and a configuration and fan
 * them out to every device's CreateUpdater, combining the results into one delegate that the hub
 * schedules. The remaining methods describe the hardware as text and forward user reports to
 * analytics or to email registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

using Newtonsoft.Json.Linq;


namespace Peldevio.Konfig
{
    public class ExaktOptimiserHub
    {
        IExaktHub iHub;
        IAssetManager iAssetManager;
        /// <summary>
        /// Device wrappers are grouped by kind. iDevices joins them in the order speakers, boxes,
        /// internal-sink devices, and that order decides tie-breaks, description order and update
        /// order.
        /// </summary>
        IEnumerable<IExaktOptimiserDevice> iExaktSpeakers;
        IEnumerable<IExaktOptimiserDevice> iExaktboxes;
        IEnumerable<IExaktOptimiserDevice> iSpaceDevices;
        IEnumerable<IExaktOptimiserDevice> iDevices;

        public ExaktOptimiserHub(IExaktHub aHub, IExaktCompatability aExaktCompatibility, IAssetManager aAssetManager)
        {
            iHub = aHub;
            iAssetManager = aAssetManager;
            
            // create appropriate device type and add to hub list
            var exaktSpeakers = new List<IExaktOptimiserDevice>();
            var exaktboxes = new List<IExaktOptimiserDevice>();
            var spaceDevices = new List<IExaktOptimiserDevice>();
            // The first callback wraps external-sink devices and sorts them into speakers or boxes
            // by IsSpeaker. The second wraps internal-sink devices. Devices reaching the third
            // callback are left out of every list.
            var visitor = new ExaktDeviceVisitor(
                d => 
                {
                    if (d.IsSpeaker)
                    {
                        exaktSpeakers.Add(new ExaktOptimiserDeviceSinkExternal(d, aAssetManager));
                    }
                    else
                    {
                        exaktboxes.Add(new ExaktOptimiserDeviceSinkExternal(d, aAssetManager));
                    }
                },
                d => spaceDevices.Add(new ExaktOptimiserDeviceSinkInternal(d, aExaktCompatibility)),
                d => {});
            
            foreach (var device in iHub.Devices)
            {
                device.Visit(visitor);
            }
            iExaktSpeakers = exaktSpeakers;
            iExaktboxes = exaktboxes;
            iSpaceDevices = spaceDevices;

            // ToArray fixes the combined list, so later queries do not re-run the concatenation.
            iDevices = iExaktSpeakers.Concat(iExaktboxes).Concat(iSpaceDevices).ToArray();
            
            //deserialise optimisation from network with highest version on board. If no devices are exakt return null
            var highestVersionOnboard = iDevices.OrderBy(d => Peldevio.Konfig.Optimisation.GetVersion(d.OptimisationXml)).LastOrDefault();
            // OrderBy is stable, so when several devices share the highest version, LastOrDefault
            // picks the last of them in iDevices order. With no devices at all the version becomes
            // -1, which leaves Optimisation null.
            var onboardVersion = highestVersionOnboard != null ? Peldevio.Konfig.Optimisation.GetVersion(highestVersionOnboard.OptimisationXml) : -1;
            var optimisationV4Factory = new OptimisationV4Factory();
            if (onboardVersion == 0)
            {
                // handle version 0 systems by combining the left and right channel configurations
                // into a single system
                var leftSpeakerDevice = iDevices.FirstOrDefault(
                    d =>
                        d.Speakers.Count() == 1 && d.Speakers.ElementAt(0).Channel == EUserChannel.FrontLeft &&
                        Peldevio.Konfig.Optimisation.GetVersion(d.OptimisationXml) == 0);
                var rightSpeakerDevice = iDevices.FirstOrDefault(
                    d =>
                        d.Speakers.Count() == 1 && d.Speakers.ElementAt(0).Channel == EUserChannel.FrontRight &&
                        Peldevio.Konfig.Optimisation.GetVersion(d.OptimisationXml) == 0);
                if (leftSpeakerDevice != null && rightSpeakerDevice != null)
                {
                    this.Optimisation = optimisationV4Factory.CreateFromV0(
                        leftSpeakerDevice.Id,
                        rightSpeakerDevice.Id,
                        leftSpeakerDevice.OptimisationXml,
                        rightSpeakerDevice.OptimisationXml);
                }
                else
                {
                    // we don't support non-stereo v0 systems.
                    this.Optimisation = null;
                }
            }
            else if (onboardVersion > 0 && (onboardVersion <= optimisationV4Factory.Version || onboardVersion == 5))
            {
                // Any version from 1 up to the V4 factory's Version, and also version 5, is read
                // by the V4 factory from the chosen device's XML; every other version leaves
                // Optimisation null. For example, with devices at versions 2 and 3 and a factory
                // Version of at least 3, the device at version 3 supplies the XML.
                this.Optimisation = optimisationV4Factory.Create(highestVersionOnboard.OptimisationXml);
            }
            else
            {
                this.Optimisation = null;
            }

            // The configuration version is read from the same chosen device, not from whichever
            // device holds the highest configuration version.
            var onboardConfigurationVersion = highestVersionOnboard != null ? Peldevio.Konfig.OptimisationConfiguration.GetVersion(highestVersionOnboard.OptimisationConfigurationXml) : -1;
            var optimisationConfigurationV2Factory = new OptimisationConfigurationV2Factory();
            if (onboardConfigurationVersion > 0 && onboardConfigurationVersion <= optimisationConfigurationV2Factory.Version)
            {
                this.OptimisationConfiguration = optimisationConfigurationV2Factory.Create(
                    highestVersionOnboard.OptimisationConfigurationXml, highestVersionOnboard.OptimisationXml);
            }
            else
            {
                // Without a usable configuration version, including when there are no devices, a
                // fresh configuration with Enabled true is used in its place.
                this.OptimisationConfiguration = new OptimisationConfigurationV2() { Enabled = true };
            }
            
            // deserialise Eq
            if (highestVersionOnboard != null && this.Optimisation != null && !string.IsNullOrEmpty(highestVersionOnboard.Device.DeviceSettings.EqXml))
            {
                var onBoardXml = Serialiser.Deserialise<DeviceEq>(highestVersionOnboard.Device.DeviceSettings.EqXml);
                // The EQ date is read only when an optimisation was recognised and the chosen
                // device holds EQ XML. Rebuilding the DateTime from its fields leaves any
                // sub-second part at zero.
                var date = new DateTime(onBoardXml.Info.Date.Year, onBoardXml.Info.Date.Month, onBoardXml.Info.Date.Day,
                    onBoardXml.Info.Date.Hour, onBoardXml.Info.Date.Minute, onBoardXml.Info.Date.Second);
                // The custom format gives day, month, two-digit year and a 24-hour hour without a
                // leading zero; the '/' and ':' are replaced by the current culture's separators.
                this.OptimisationDate = date.ToString("dd/MM/yy H:mm:ss");
            }
            else
            {
                this.OptimisationDate = string.Empty;
            }

            // check if fallback or requires update
            this.Fallback = iDevices.Any(d => d.Fallback);
            // A single device with Fallback set marks the whole room as fallback, and a single
            // unconfigured device marks the room as needing an update.
            this.RequiresUpdate = iDevices.Any(d => !d.IsConfigured);

            // min konfig version is the last config version from the array of configs from attached speakers 
            // that is newer than the current konfig
            this.MinKonfigVersion =
                iDevices.Select(d => d.MinKonfigVersion)
                    .Where(v => !string.IsNullOrEmpty(v) && SoftwareVersion.Compare(AppKonfig.Instance.Version, v) < 0)
                    .OrderBy(v => v, new SoftwareVersionComparer())
                    .LastOrDefault();
            
            // calculate meta information
            HasDevices = iDevices.Count() > 0;
            // Internal-sink devices count towards HasDevices but not towards HasExaktDevices.
            HasExaktDevices = iExaktboxes.Count() > 0 || iExaktSpeakers.Count() > 0;
        }

        // basic meta information
        public IEnumerable<IExaktOptimiserSpeaker> Speakers
        {
            get
            {
                // The speakers of all devices are flattened into a new array on every read, in
                // iDevices order.
                return iDevices.SelectMany(d => d.Speakers).ToArray();
            }
        }

        public string Udn
        {
            get
            {
                return iHub.Udn;
            }
        }

        public string Room
        {
            get
            {
                return iHub.RoomName;
            }
        }

        // basic meta information from constructor

        public OptimisationV4 Optimisation { get; private set; }

        public OptimisationConfigurationV2 OptimisationConfiguration { get; private set; }

        public string OptimisationDate { get; private set; }

        public bool Fallback { get; private set; }

        public bool RequiresUpdate { get; private set; }

        public string MinKonfigVersion { get; private set; }

        public bool HasDevices { get; private set; }
        
        public bool HasExaktDevices { get; private set; }

        public bool OfflineReady(IExaktFirmwareCache aCache)
        {
            // All returns true for an empty device list, so a hub without devices counts as
            // offline ready.
            return iDevices.All(d => d.OfflineReady(aCache));
        }

        /// <summary>
        /// Joins the hub model name with, in this order, one "N x product" entry per external
        /// speaker product, one "product (N x speaker, ...)" entry per box, and the speaker list of
        /// each internal-sink device. Speakers are matched to a device by DeviceId, grouped by
        /// manufacturer and model, and named through the asset manager. For example, two speakers
        /// of one product plus a box driving two speakers of one type give "Model, 2 x Product, Box
        /// (2 x Speaker)".
        /// </summary>
        public string HardwareDescription(OptimisationV4.RoomParameters aRoomParameters)
        {
            // describe exakt speaker devices
            IEnumerable<string> d1 = iExaktSpeakers
                .GroupBy(d => d.ProductName)
                .Select(g => string.Format("{0} x {1}", g.Count(), g.Key));

            // describe exakt box devices
            IEnumerable<string> d2 = iExaktboxes
                .Select(d =>
                {
                    var speakers = aRoomParameters.Speakers.Where(s => s.DeviceId == d.Id)
                        .GroupBy(s => new SpeakerTypeId(s.ManufacturerId, s.ModelId))
                        .Select(
                            g =>
                                $"{g.Count()} x {iAssetManager.GetSpeakerVariant(g.Key).Name}");
                    return $"{d.ProductName} ({string.Join(", ", speakers)})";
                });

            // describe sinkInternal devices
            IEnumerable<string> d3 = iSpaceDevices
                .Select(d =>
                {
                    var speakers = aRoomParameters.Speakers.Where(s => s.DeviceId == d.Id)
                        .GroupBy(s => new SpeakerTypeId(s.ManufacturerId, s.ModelId))
                        .Select(
                            g =>
                                $"{g.Count()} x {iAssetManager.GetSpeakerVariant(g.Key).Name}");
                    return string.Join(", ", speakers);
                });

            return string.Join(", ", new[] { iHub.ModelName }.Concat(d1).Concat(d2).Concat(d3));
        }

        public Task<Func<IUpdateListener, Action, Task>> CreateUpdater(
            bool aEnabled, IExaktFirmwareCache aCache)
        {
            // Serialise the current optimisation xml to send to device
            var optimisationXml = this.Optimisation != null ? Serialiser.Serialise(this.Optimisation) : null;
            // The configuration sent is a new one carrying only the caller's Enabled value. The
            // optimisation XML is null when no optimisation was recognised.
            var optimisationConfigurationV2 = new OptimisationConfigurationV2() { Enabled = aEnabled };
            var optimisationConfigurationXml = Serialiser.Serialise(optimisationConfigurationV2);
            return CreateUpdater(optimisationXml, optimisationConfigurationXml, aCache);
        }

        public Task<Func<IUpdateListener, Action, Task>> CreateUpdater(
            string aOptimisationXml, IExaktFirmwareCache aCache)
        {
            // Keeps the configuration read from the devices and replaces only the optimisation
            // XML.
            return CreateUpdater(
                aOptimisationXml,
                Serialiser.Serialise(this.OptimisationConfiguration),
                aCache);
        }

        private Task<Func<IUpdateListener, Action, Task>> CreateUpdater(
            string aOptimisationXml,
            string aOptimisationConfigurationXml,
            IExaktFirmwareCache aCache)
        {
            // layer to wait for all updaters to be created
            var deviceUpdaters =
                iDevices.Select(d => d.CreateUpdater(aOptimisationXml, aOptimisationConfigurationXml, aCache))
                    .ToArray();
            // ToArray starts every device's cache fetch immediately. The outer task then blocks a
            // pool thread in WaitAll until all of them finish. If any fetch failed, WaitAll
            // throws, so this task faults and no update delegate is returned.
            return
                Task<Func<IUpdateListener, Action, Task>>.Factory.StartNew(
                    () =>
                    {
                        Task.WaitAll(deviceUpdaters);
                        return
                            new Func<IUpdateListener, Action, Task>(
                                (updateListener, updateComplete) =>
                                    iHub.ScheduleTaskAndRefreshDevices(
                                        () =>
                                        {
                                            // The delegate given to the hub runs each device's
                                            // reprogramming action in turn, in iDevices order and
                                            // with the same listener; updateComplete is handed to
                                            // the hub alongside it.
                                            foreach (var updater in deviceUpdaters)
                                            {
                                                updater.Result(updateListener);
                                            }
                                        },
                                        updateComplete,
                                        false));
                    });
        }

        public void ReportAdditionalInfo(JObject aJson)
        {
            // Combines the hub's serial number and firmware version with the manufacturer, model
            // and additionalInfo fields of the user's JSON, then sends the result keyed by the hub
            // serial number.
            var extraInfo = new Analytics.UserSpeakerAdditionalInfoJson
            {
                DsSerialNumber = iHub.SerialNumber,
                DsFirmwareVersion = iHub.FirmwareVersion,
                UserSubmission = new Analytics.UserSpeakerAdditionalInfoJson.UserSubmissionJson
                {
                    SpeakerVendor = aJson["manufacturer"].Value<string>(),
                    SpeakerType = aJson["model"].Value<string>(),
                    AdditionalInfo = aJson["additionalInfo"].Value<string>()
                }
            };
            Analytics.UserSpeakerAdditionalInfo(iHub.SerialNumber, extraInfo);
        }

        public void ReportEmailInfo(JObject aJson)
        {
            var email = aJson["email"].Value<string>();
            var manufacturerId = aJson["manufacturerId"].Value<string>();
            var modelId = aJson["modelId"].Value<string>();
            // Registration is skipped for a null or empty email; otherwise the manufacturer and
            // model ids are passed on as read.
            if (!string.IsNullOrEmpty(email))
            {
                EmailRegistration.Register(email, manufacturerId, modelId);
            }
        }
        
    }   
}
