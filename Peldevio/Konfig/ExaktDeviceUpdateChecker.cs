/*
 * Decides whether an Exakt device needs a software update and, if it does, wraps that update in a
 * DeviceUpdateExakt. Check visits the device. Only an external sink with a user configuration is
 * examined, internal sinks are ignored, and sources throw NotSupportedException. For that sink,
 * the room configurations that fit the link version and the device's Pcas are passed to GetUpdate.
 * GetUpdate compares them and the per-speaker measurement dates with what the device holds. A null
 * result from either method means no update.
 */
namespace Peldevio.Konfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Peldevio.ossExaktCompatibility;


    internal class ExaktDeviceUpdateChecker
    {
        public static IDeviceUpdate Check(
            ICpDeviceReprogrammable aDevice,
            IExaktDevice aExaktDevice,
            string aExaktLinkVersion,
            IExaktCompatability aExaktCompatibility,
            IExaktFirmwareCache aExaktFirmwareCache,
            IUpdateListener aUpdateListener,
            IAssetManager aAssetManager)
        {
            // A missing asset manager ends the check with no update before the device is visited.
            if (aAssetManager == null)
            {
                return null;
            }

            IDeviceUpdate deviceUpdate = null;
            // The lambda assigns the captured deviceUpdate, which stays null unless the
            // external-sink branch finds an update.
            var visitor = new ExaktDeviceVisitor((IExaktDeviceSinkExternal d) =>
                {
                    if (d.Configuration.UserConfiguration != null)
                    {
                        IEnumerable<RoomConfiguration> configs = aExaktCompatibility.GetRoomConfigurations(aExaktLinkVersion, d.Pcas).RoomConfigurations(d.Configuration.UserConfiguration);
                        ExaktSoftwareUpdate update = GetUpdate(d, configs);
                        if (update != null)
                        {
                            deviceUpdate = new DeviceUpdateExakt(aDevice, d, update, aAssetManager, aExaktFirmwareCache, aUpdateListener);
                        }
                    }
                },
                (IExaktDeviceSinkInternal d) => { },
                (IExaktDeviceSource d) => { throw new NotSupportedException(); });
            aExaktDevice.Visit(visitor);
            return deviceUpdate;
        }

        private static ExaktSoftwareUpdate GetUpdate(IExaktDeviceSinkExternal aExaktDevice, IEnumerable<RoomConfiguration> aAvailableConfigurations)
        {
            RoomConfiguration currentConfiguration = aExaktDevice.Configuration.RoomConfiguration;

            // Get the latest configuration available
            RoomConfiguration latestConfiguration = aAvailableConfigurations.OrderByDescending(c => c.Date).FirstOrDefault();
            // With no available configurations there is nothing to offer.
            if (latestConfiguration == null)
            {
                return null;
            }

            // If the latest configuration is different to the current one then the device needs a software update
            RoomConfiguration deviceUpdateConfiguration = null;
            // The latest configuration is offered when the device stores none, or when the latest
            // is not represented by the stored configuration's Ids.
            if (currentConfiguration == null || !latestConfiguration.RepresentedBy(currentConfiguration.Ids()))
            {
                deviceUpdateConfiguration = latestConfiguration;
            }

            // Check if there are newer measurements (between devices) available than are currently stored on a device
            var measurements = new List<Tuple<IExaktMeasurements, bool>>();
            foreach (IExaktDeviceSinkExternalSpeaker speaker in aExaktDevice.Configuration.Speakers)
            {
                // Any of the three caught exceptions drops only this speaker, and the loop goes on
                // to the next one.
                try
                {
                    // A speaker with no stored measurement date is skipped and adds no entry.
                    if (aExaktDevice.Configuration.MeasurementDates.ContainsKey(speaker.SerialNumber))
                    {
                        DateTime deviceDate = aExaktDevice.Configuration.MeasurementDates[speaker.SerialNumber];
                        var exaktMeasurements = new ExaktMeasurements(latestConfiguration, speaker.SerialNumber);
                        // Each entry pairs the speaker's measurements with whether they are newer
                        // than the device's copy. For example, a device date of yesterday and a
                        // LastUpdate of today gives true, which forces the latest configuration
                        // even when the configuration check above found a match.
                        measurements.Add(new Tuple<IExaktMeasurements, bool>(exaktMeasurements, deviceDate < exaktMeasurements.LastUpdate));
                        if (deviceDate < exaktMeasurements.LastUpdate)
                        {
                            deviceUpdateConfiguration = latestConfiguration;
                        }
                    }
                }
                catch (ExaktMeasurementsInvalidException)
                {
                }
                catch (ExaktMeasurementsFailedException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }

            // No update is required
            if (deviceUpdateConfiguration == null)
            {
                return null;
            }

            // Use the object model to abstract the update process

            UserLog.WriteLine("CpDeviceUpdateList: DeviceUpdateable+             Id{" + aExaktDevice.Serial + "}");
            // The list also holds speakers whose flag is false, so the update carries every
            // measurement that could be read.
            return new ExaktSoftwareUpdate(deviceUpdateConfiguration, measurements);
        }
    }
}
