/*
 * Turns a device's current bitstream and the build artifact ids in its crossover configuration
 * into ordered lists of reprogramming tasks. The task lists are built and returned here but not
 * run. ReprogEqNoWait is the one method that acts on the device at once. Every decision reads
 * iDevice.DeviceSettings afresh at call time, and GetIds extracts the recorded artifact ids from
 * whichever configuration version is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

namespace Peldevio.ossExaktReprog
{
    public class Reprog
    {
        private IDevice iDevice;

        public Reprog(IDevice aDevice)
        {
            iDevice = aDevice;
        }

        public IEnumerable<ITask> ReprogMain(Uri aUri, IBuildArtifact aArtifact, bool aForce)
        {
            var ds = iDevice.DeviceSettings;
            var tasks = new ITask[] { };

            // Main always gets a reprogram. Fallback is refused. Exaktbin is reprogrammed only
            // when forced or when the artifact id is not already recorded, and otherwise returns
            // the empty array.
            switch (ds.Bitstream)
            {
                case DeviceSettingsV1.Bitstream.Main:
                    {
                        tasks = new ITask[]
                        {
                            new TaskReprogMainIntoMain(iDevice, aUri),
                        };
                    }
                    break;
                case DeviceSettingsV1.Bitstream.Fallback:
                    {
                        // ReprogMain does not handle a device running the fallback bitstream;
                        // ReprogFallbackAndMain has a case for it.
                        throw new InvalidOperationException();
                    }
                case DeviceSettingsV1.Bitstream.Exaktbin:
                    {
                        var ids = GetIds(ds);
                        if (aForce || !ids.Contains(aArtifact.Id))
                        {
                            tasks = new ITask[]
                            {
                                new TaskReprogMainIntoMain(iDevice, aUri),
                            };
                        }
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }

            return tasks;
        }

        public IEnumerable<ITask> ReprogFallbackAndMain(Uri aFallbackUri, IBuildArtifact aFallbackArtifact, Uri aMainUri, IBuildArtifact aMainArtifact, bool aForce)
        {
            var ds = iDevice.DeviceSettings;
            var tasks = new ITask[] { };

            switch (ds.Bitstream)
            {
                case DeviceSettingsV1.Bitstream.Main:
                    {
                        // On Main, the device's reported version is compared with the fallback
                        // artifact's "fallbackversion" attribute. If they differ, or aForce is
                        // set, the fallback is written into both slots before main; if they match,
                        // only main is rewritten.
                        if (aForce || iDevice.Info.Version != aFallbackArtifact.Attributes["fallbackversion"])
                        {
                            tasks = new ITask[]
                            {
                                new TaskReprogFallbackIntoMain(iDevice, aFallbackUri),
                                new TaskReprogFallbackIntoFallback(iDevice, aFallbackUri),
                                new TaskReprogMainIntoMain(iDevice, aMainUri)
                            };
                        }
                        else
                        {
                            tasks = new ITask[]
                            {
                                new TaskReprogMainIntoMain(iDevice, aMainUri)
                            };
                        }
                    }
                    break;
                case DeviceSettingsV1.Bitstream.Fallback:
                    {
                        // A device already on fallback skips the fallback-into-main step and gets
                        // the fallback slot refreshed, then main.
                        tasks = new ITask[]
                        {
                            new TaskReprogFallbackIntoFallback(iDevice, aFallbackUri),
                            new TaskReprogMainIntoMain(iDevice, aMainUri)
                        };
                    }
                    break;
                case DeviceSettingsV1.Bitstream.Exaktbin:
                    {
                        var ids = GetIds(ds);
                        // && binds tighter than ||, so this reads aForce || (neither id recorded).
                        // For example, if only the fallback id is recorded, the else branch writes
                        // main alone; if only the main id is recorded, neither branch runs and the
                        // result is empty.
                        if (aForce || !ids.Contains(aMainArtifact.Id) && !ids.Contains(aFallbackArtifact.Id))
                        {
                            tasks = new ITask[]
                            {
                                new TaskReprogFallbackIntoMain(iDevice, aFallbackUri),
                                new TaskReprogFallbackIntoFallback(iDevice, aFallbackUri),
                                new TaskReprogMainIntoMain(iDevice, aMainUri)
                            };
                        }
                        else if (!ids.Contains(aMainArtifact.Id))
                        {
                            tasks = new ITask[]
                            {
                                new TaskReprogMainIntoMain(iDevice, aMainUri)
                            };
                        }
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }

            return tasks;
        }

        public IEnumerable<ITask> ReprogCoefficients(Uri aUri)
        {
            return new ITask[] 
            { 
                new TaskReprogCoefficients(iDevice, aUri),
            };
        }

        public IEnumerable<ITask> ReprogEq(Uri aUri)
        {
            return new ITask[]
            {
                new TaskReprogEq(iDevice, aUri)
            };
        }

        /// <summary>
        /// Unlike the other methods, this calls the device directly instead of returning a task,
        /// reporting progress to the console and rethrowing any failure after printing "failed".
        /// </summary>
        public void ReprogEqNoWait(Uri aUri, IConsole aConsole)
        {
            try
            {
                aConsole.WriteLine("Reprogramming device eq...in progress");
                iDevice.ReprogramEq(aUri);
                aConsole.WriteLine("Reprogramming device eq...ok");
            }
            catch (Exception)
            {
                aConsole.WriteLine("Reprogramming device eq...failed");
                throw;
            }
        }

        /// <summary>
        /// Returns an empty sequence when there is no crossover XML, no Configuration node, or a
        /// version other than 1 to 3. Callers in the Exaktbin cases then treat every artifact as
        /// missing and reprogram.
        /// </summary>
        private IEnumerable<String> GetIds(IDeviceSettings aDeviceSettings)
        {
            if (!String.IsNullOrEmpty(aDeviceSettings.CrossoverXml))
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(aDeviceSettings.CrossoverXml);
                var configXml = doc.SelectSingleNode("/xover/Configuration");
                if (configXml != null)
                {
                    // The base Configuration type is deserialised first only to read Version,
                    // which then picks the matching versioned type for the full parse.
                    var configVersion = Serialiser.Deserialise<Configuration>(configXml.OuterXml);
                    if (configVersion.Version == 1)
                    {
                        var config = Serialiser.Deserialise<ConfigurationV1>(configXml.OuterXml);
                        return config.BuildArtifacts.Select(b => b.Id);
                    }
                    if (configVersion.Version == 2)
                    {
                        var config = Serialiser.Deserialise<ConfigurationV2>(configXml.OuterXml);
                        return config.BuildArtifacts.Select(b => b.Id);
                    }
                    if (configVersion.Version == 3)
                    {
                        var config = Serialiser.Deserialise<ConfigurationV3>(configXml.OuterXml);
                        return config.BuildArtifacts.Select(b => b.Id);
                    }
                }
            }
            return new string[] {};
        }
    }
}
