/*
 * Builds binary blobs with a versioned compiler, publishes them as URIs through the shared
 * ExaktServer singleton, and runs the device's reprogramming tasks against those URIs.
 * ExaktReprogEq sends only an equalisation blob. ExaktReprogBitstreamCoefficientsAndEq first
 * flashes the bitstream (plus a fallback when the room configuration has one), then reads the
 * device's firmware XML and uses it to compile and send coefficient and equalisation blobs.
 * BlobFactory picks a V1, V2 or V3 builder from the compiler's version, and TaskRunner and
 * BusyRunner run device tasks with timed progress and retry on ProxyError code 801.
 * ExaktServer.Instance must be set before any Run call, because every upload goes through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Timers;

using Peldevio.ossExaktReprog;

using CyreTro.Net.ControlPoint;

using Newtonsoft.Json;


namespace Peldevio.Konfig
{
    /// <summary>
    /// Reprograms only the equalisation of a device. The constructor used decides whether a speaker
    /// design goes into the compile and whether Run waits on the device task.
    /// </summary>
    public class ExaktReprogEq
    {
        /// <summary>
        /// External sink: the speaker design and compiler come from the room configuration, and the
        /// wait flag is set, so Run executes the single ReprogEq task under BusyRunner's busy-retry
        /// loop.
        /// </summary>
        public ExaktReprogEq(IExaktDeviceSinkExternal aDevice, ExaktRoomConfiguration aRoomConfiguration, IEnumerable<string> aEqInputs,
                        string aOptimisationXml, string aConfigurationXml, bool aPersist, IUpdateListener aUpdateListener)
        {
            iDevice = aDevice;
            iEqInputs = aEqInputs;
            iSpeakerDesign = aRoomConfiguration.SpeakerDesign;
            iCompiler = aRoomConfiguration.Compiler;
            iOptimisationXml = aOptimisationXml;
            iConfigurationXml = aConfigurationXml;
            iPersist = aPersist;
            iUpdateListener = aUpdateListener;

            iWaitOnConnectionStatus = true;
        }

        /// <summary>
        /// Internal sink: no speaker design is kept, so the Eq blob is compiled with a null speaker
        /// design XML. The flag is cleared, so Run calls ReprogEqNoWait, which gets no busy
        /// retries.
        /// </summary>
        public ExaktReprogEq(IExaktDeviceSinkInternal aDevice, ICacheItem aCompiler, IEnumerable<string> aEqInputs,
                        string aOptimisationXml, string aConfigurationXml, bool aPersist, IUpdateListener aUpdateListener)
        {
            iDevice = aDevice;
            iEqInputs = aEqInputs;
            iSpeakerDesign = null;
            iCompiler = aCompiler;
            iOptimisationXml = aOptimisationXml;
            iConfigurationXml = aConfigurationXml;
            iPersist = aPersist;
            iUpdateListener = aUpdateListener;

            iWaitOnConnectionStatus = false;
        }

        public void Run()
        {
            byte[] data;

            // Compiling happens before SetUpdating and before the device is created, so a compile
            // failure never touches the listener. Any exception is wrapped as
            // ExaktReprogCompilerException, including NotSupportedException from BlobFactory for
            // an unknown compiler version.
            try
            {
                // The compiler is disposed as soon as the blob exists. Only the resulting byte
                // array is used afterwards.
                using (Compiler compiler = new Compiler(iCompiler.Data()))
                {
                    BlobFactory blobFactory = new BlobFactory(compiler);

                    data = blobFactory.Eq(iEqInputs, iSpeakerDesign, iDevice.DeviceSettings.FirmwareXml, iOptimisationXml, iConfigurationXml);
                }
            }
            catch (Exception ex)
            {
                throw new ExaktReprogCompilerException("Failed to generate binary data", ex);
            }

            // Only ProxyError and TaskFailedException are rewrapped as ExaktReprogDeviceException;
            // any other exception propagates unchanged. The finally clears the updating flag on
            // every exit from this block.
            try
            {
                iUpdateListener.SetUpdating(true);

                // The using disposes the reprog device even when the upload or the task throws.
                using (ExaktReprogDevice device = iDevice.CreateReprogDevice(iPersist))
                {
                    // Throws InvalidOperationException when no server could be started on any
                    // port. That exception is not one of the caught types, so it passes through
                    // unwrapped.
                    Uri uri = ExaktServer.Instance.AddResource(data);

                    var reprog = new Reprog(device);

                    if (iWaitOnConnectionStatus)
                    {
                        var tasks = reprog.ReprogEq(uri);

                        // The code after this assumes exactly one task and runs only the first.
                        Assert.Check(tasks.Count() == 1);

                        // If the device answers ProxyError code 801, BusyRunner reruns the task
                        // every 2 seconds until it finishes or fails another way.
                        BusyRunner.Run(() =>
                            {
                                tasks.ElementAt(0).Run(new ConsoleUserLog());
                            });
                    }
                    else
                    {
                        reprog.ReprogEqNoWait(uri, new ConsoleUserLog());
                    }
                }
            }
            catch (ProxyError ex)
            {
                throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
            }
            catch (TaskFailedException ex)
            {
                throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
            }
            finally
            {
                iUpdateListener.SetUpdating(false);
            }
        }

        private IExaktDevice iDevice;
        private IEnumerable<string> iEqInputs;
        private ICacheItem iSpeakerDesign;
        private ICacheItem iCompiler;
        private string iOptimisationXml;
        private string iConfigurationXml;
        private bool iPersist;
        private IUpdateListener iUpdateListener;

        /// <summary>
        /// True only when the external-sink constructor was used. It selects between the waiting
        /// and no-wait paths in Run.
        /// </summary>
        private bool iWaitOnConnectionStatus;
    }

    /// <summary>
    /// Performs a full update as a numbered sequence of device tasks: bitstream tasks, then one
    /// coefficients task and one eq task. Progress goes to the supplied callback throughout.
    /// </summary>
    public class ExaktReprogBitstreamCoefficientsAndEq
    {
        public ExaktReprogBitstreamCoefficientsAndEq(IExaktDeviceSinkExternal aDevice, IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration,
                        bool aForceFlatEq, IEnumerable<IExaktMeasurements> aMeasurements, IUpdateListener aUpdateListener, Action<string, uint> aProgressReporter)
        {
            iDevice = aDevice;
            iConfiguration = aConfiguration;
            iRoomConfiguration = aRoomConfiguration;
            iForceFlatEq = aForceFlatEq;
            // Copied to an array so that Select and Count below enumerate the same measurements
            // each time.
            iMeasurements = aMeasurements.ToArray();
            iUpdateListener = aUpdateListener;
            iProgressReporter = aProgressReporter;
        }

        public void Run()
        {
            string artifactIds = String.Join(",", iRoomConfiguration.RoomConfiguration.Ids());
            string measurementSerialNumbers = String.Join(",", iMeasurements.Select(m => m.SerialNumber));

            UserLog.WriteLine(String.Format("Reprogramming configuration (artifacts:{0}, measurements:{1})", artifactIds, measurementSerialNumbers));

            // UInt32.MaxValue is reported for the phases that are not timed. TaskRunner itself
            // only reports values from 0 to 100.
            iProgressReporter("Preparing to update...", UInt32.MaxValue);

            try
            {
                iUpdateListener.SetUpdating(true);

                // This path always passes true for persistence, unlike ExaktReprogEq, where the
                // caller chooses.
                using (ExaktReprogDevice device = iDevice.CreateReprogDevice(true))
                {
                    var reprog = new Reprog(device);
                    var console = new ConsoleUserLog();

                    // bitstream update
                    IEnumerable<ITask> tasks;

                    // With a fallback, two blobs are published and each is passed with its
                    // room-configuration descriptor. Both branches pass the device's own Fallback
                    // setting.
                    if (iRoomConfiguration.Fallback != null)
                    {
                        Uri fallback = ExaktServer.Instance.AddResource(iRoomConfiguration.Fallback.Data());
                        Uri main = ExaktServer.Instance.AddResource(iRoomConfiguration.Bitstream.Data());

                        tasks = reprog.ReprogFallbackAndMain(fallback, iRoomConfiguration.RoomConfiguration.Fallback, main, iRoomConfiguration.RoomConfiguration.Bitstream, iDevice.Fallback);
                    }
                    else
                    {
                        Uri main = ExaktServer.Instance.AddResource(iRoomConfiguration.Bitstream.Data());

                        tasks = reprog.ReprogMain(main, iRoomConfiguration.RoomConfiguration.Bitstream, iDevice.Fallback);
                    }

                    // Worked example: if the bitstream step yields 2 tasks, taskCount is 4, the
                    // bitstream tasks are numbered 1 and 2, coefficients 3 and eq 4.
                    int taskCount = tasks.Count() + 2; // extra for coefficients and eq
                    int taskNumber = 1;

                    string firmwareXml;

                    try
                    {
                        foreach (var task in tasks)
                        {
                            // A 45-second estimate gives a 450 ms timer tick, so the bar reaches
                            // 100 after about 45 seconds.
                            TaskRunner.Run(task, taskNumber++, taskCount, 45, iProgressReporter, console);
                        }

                        // get firmwareXml for the default fallback device (we need the coefficients before the default fallback device reboots)
                        firmwareXml = device.DeviceSettings.FirmwareXml;
                    }
                    catch (ProxyError ex)
                    {
                        throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
                    }
                    catch (TaskFailedException ex)
                    {
                        throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
                    }

                    // compute eq + coefficients
                    iProgressReporter("Generating binary data...", UInt32.MaxValue);

                    // Both blobs are built inside one compiler lifetime. Any failure, including
                    // one from EqInputsFactory, becomes ExaktReprogCompilerException.
                    byte[] coeffsData;
                    byte[] eqData;

                    try
                    {
                        using (Compiler compiler = new Compiler(iRoomConfiguration.Compiler.Data()))
                        {
                            // coefficients
                            IBlobFactory blobFactory = new BlobFactory(compiler);

                            // An empty measurement set is passed as null rather than as an empty
                            // array.
                            var measurementXmls = (iMeasurements.Count() > 0 ? iMeasurements.Select(m => m.MeasurementXml).ToArray() : null);
                            coeffsData = blobFactory.Coeffs(iConfiguration, iRoomConfiguration, firmwareXml, measurementXmls);

                            // eq
                            string optimisationXml = iDevice.OptimisationXml;
                            // The eq is compiled from the optimisation XML pair held by the device
                            // sink, not from values passed to the constructor.
                            string optimisationConfigurationXml = iDevice.OptimisationConfigurationXml;

                            IEnumerable<string> eqInputs = null;
                            // When a flat eq is forced, the inputs factory is skipped and eqInputs
                            // stays null.
                            if (!iForceFlatEq)
                            {
                                EqInputsFactory eqInputsFactory = new EqInputsFactory();

                                eqInputs = eqInputsFactory.Create(optimisationXml, optimisationConfigurationXml, iDevice.Id, iDevice.Configuration);
                            }

                            // A null from the factory also falls through to the flat eq, so a flat
                            // eq is sent both when forced and when no inputs can be built.
                            if (eqInputs != null)
                            {
                                eqData = blobFactory.Eq(eqInputs, iRoomConfiguration.SpeakerDesign, firmwareXml, optimisationXml, optimisationConfigurationXml);
                            }
                            else
                            {
                                eqData = blobFactory.FlatEq(firmwareXml);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new ExaktReprogCompilerException("Failed to generate binary data", ex);
                    }

                    // upload eq + coefficients
                    Uri coeffs = ExaktServer.Instance.AddResource(coeffsData);
                    // Publishing happens outside the try below, so a server start failure here
                    // surfaces as InvalidOperationException rather than as a device exception.
                    Uri eq = ExaktServer.Instance.AddResource(eqData);

                    try
                    {
                        tasks = reprog.ReprogCoefficients(coeffs);
                        Assert.Check(tasks.Count() == 1);
                        // The estimate scales with blob size at one second per 15000 bytes. For
                        // 300000 bytes that is 20 seconds; for 10000 bytes the division gives 0,
                        // and Math.Max raises it to 1 so the timer interval stays positive.
                        TaskRunner.Run(tasks.ElementAt(0), taskNumber++, taskCount, Math.Max(1, coeffsData.Length / 15000), iProgressReporter, console);

                        tasks = reprog.ReprogEq(eq);
                        Assert.Check(tasks.Count() == 1);
                        // A 5-second estimate gives 50 ms ticks.
                        TaskRunner.Run(tasks.ElementAt(0), taskNumber++, taskCount, 5, iProgressReporter, console);
                    }
                    catch (ProxyError ex)
                    {
                        throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
                    }
                    catch (TaskFailedException ex)
                    {
                        throw new ExaktReprogDeviceException("Failed to communicate with device", ex);
                    }
                }
            }
            finally
            {
                // Runs after every outcome, including compile failures, because SetUpdating(true)
                // was called at the start of this try.
                iUpdateListener.SetUpdating(false);
            }
        }

        private IExaktDeviceSinkExternal iDevice;
        private IExaktDeviceSinkExternalConfiguration iConfiguration;
        private ExaktRoomConfiguration iRoomConfiguration;
        private bool iForceFlatEq;
        private IEnumerable<IExaktMeasurements> iMeasurements;
        private IUpdateListener iUpdateListener;
        private Action<string, uint> iProgressReporter;
    }

    /// <summary>
    /// Chooses a concrete builder once, from the compiler's version, and forwards every call to it.
    /// Versions 1, 2 and 3 are handled; any other version throws NotSupportedException from the
    /// constructor.
    /// </summary>
    public class BlobFactory : IBlobFactory
    {
        public BlobFactory(Compiler aCompiler)
        {
            switch (aCompiler.Version)
            {
                case 1:
                    iBlobFactory = new BlobFactoryV1(aCompiler.CompilerV1());
                    break;
                case 2:
                    iBlobFactory = new BlobFactoryV2(aCompiler.CompilerV2());
                    break;
                case 3:
                    iBlobFactory = new BlobFactoryV3(aCompiler.CompilerV3());
                    break;
                default:
                    throw new NotSupportedException();
            }
        }

        public byte[] Coeffs(IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration, string aFirmwareXml, IEnumerable<IMeasurementXml> aMeasurements)
        {
            return iBlobFactory.Coeffs(aConfiguration, aRoomConfiguration, aFirmwareXml, aMeasurements);
        }

        public byte[] Eq(IEnumerable<string> aEqInputs, ICacheItem aSpeakerDesign, string aFirmwareXml, string aOptimisationXml, string aOptimisationConfigurationXml)
        {
            return iBlobFactory.Eq(aEqInputs, aSpeakerDesign, aFirmwareXml, aOptimisationXml, aOptimisationConfigurationXml);
        }

        public byte[] FlatEq(string aFirmwareXml)
        {
            return iBlobFactory.FlatEq(aFirmwareXml);
        }

        private IBlobFactory iBlobFactory;
    }

    /// <summary>
    /// The Coeffs here ignores the sink configuration. Only the build artifact ids are sent,
    /// serialised to a string.
    /// </summary>
    public class BlobFactoryV1 : IBlobFactory
    {
        public BlobFactoryV1(ICompilerV1 aCompiler)
        {
            iCompiler = aCompiler;
        }

        public byte[] Coeffs(IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration, string aFirmwareXml, IEnumerable<IMeasurementXml> aMeasurements)
        {
            // The speaker design is read without a null check, so Coeffs needs a room
            // configuration that has one. Eq below accepts null.
            string speakerDesignXml = aRoomConfiguration.SpeakerDesign.DataUtf8();

            var ar = new Peldevio.ossExaktXml.BuildArtifactsV1
            {
                BuildArtifacts = aRoomConfiguration.RoomConfiguration.Ids()
                    .Select(id => new Peldevio.ossExaktXml.ConfigurationV1.BuildArtifact { Id = id })
                    .ToArray()
            };

            return iCompiler.CompileSpeakerDesign(aFirmwareXml, speakerDesignXml, aMeasurements, Peldevio.ossExaktXml.Serialiser.Serialise(ar));
        }

        public byte[] Eq(IEnumerable<string> aEqInputs, ICacheItem aSpeakerDesign, string aFirmwareXml, string aOptimisationXml, string aOptimisationConfigurationXml)
        {
            string speakerDesignXml = (aSpeakerDesign != null ? aSpeakerDesign.DataUtf8() : null);

            return iCompiler.CompileEq(aEqInputs, aFirmwareXml, speakerDesignXml, aOptimisationXml, aOptimisationConfigurationXml);
        }

        public byte[] FlatEq(string aFirmwareXml)
        {
            return iCompiler.CompileFlatEq(aFirmwareXml);
        }

        private ICompilerV1 iCompiler;
    }

    public class BlobFactoryV2 : IBlobFactory
    {
        public BlobFactoryV2(ICompilerV2 aCompiler)
        {
            iCompiler = aCompiler;
        }

        /// <summary>
        /// Unlike V1, this builder sends mixing coefficients per input channel. Each channel's
        /// number is its position in the sink's InputChannels list: the first is 0, the second 1,
        /// and so on.
        /// </summary>
        public byte[] Coeffs(IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration, string aFirmwareXml, IEnumerable<IMeasurementXml> aMeasurements)
        {
            string speakerDesignXml = aRoomConfiguration.SpeakerDesign.DataUtf8();

            var config = new Peldevio.ossExaktXml.ConfigurationV2
            {
                BuildArtifacts = aRoomConfiguration.RoomConfiguration.Ids()
                    .Select(id => new Peldevio.ossExaktXml.ConfigurationV2.BuildArtifact { Id = id })
                    .ToArray(),
                Measurements = null,
                MixingCoefficients = aConfiguration.InputChannels
                    .Select((ic, i) => new Peldevio.ossExaktXml.ConfigurationV2.ExaktEngineInputMixingCoefficients
                    {
                        InputChannel = (uint)i,
                        AudioChannelCoefficients = ic.ExaktChannelCoefficients
                    })
                    .ToArray()
            };

            return iCompiler.CompileSpeakerDesign(aFirmwareXml, speakerDesignXml, aMeasurements, config);
        }

        public byte[] Eq(IEnumerable<string> aEqInputs, ICacheItem aSpeakerDesign, string aFirmwareXml, string aOptimisationXml, string aOptimisationConfigurationXml)
        {
            string speakerDesignXml = (aSpeakerDesign != null ? aSpeakerDesign.DataUtf8() : null);

            return iCompiler.CompileEq(aEqInputs, aFirmwareXml, speakerDesignXml, aOptimisationXml, aOptimisationConfigurationXml);
        }

        public byte[] FlatEq(string aFirmwareXml)
        {
            return iCompiler.CompileFlatEq(aFirmwareXml);
        }

        private ICompilerV2 iCompiler;
    }

    public class BlobFactoryV3 : IBlobFactory
    {
        public BlobFactoryV3(ICompilerV3 aCompiler)
        {
            iCompiler = aCompiler;
        }

        /// <summary>
        /// Sends speakers by serial number and input channels by speaker index, so a channel's
        /// SpeakerIndex refers to an entry in the Speakers array built from the same sink
        /// configuration.
        /// </summary>
        public byte[] Coeffs(IExaktDeviceSinkExternalConfiguration aConfiguration, ExaktRoomConfiguration aRoomConfiguration, string aFirmwareXml, IEnumerable<IMeasurementXml> aMeasurements)
        {
            string speakerDesignXml = aRoomConfiguration.SpeakerDesign.DataUtf8();

            var config = new Peldevio.ossExaktXml.ConfigurationV3
            {
                BuildArtifacts = aRoomConfiguration.RoomConfiguration.Ids()
                    .Select(id => new Peldevio.ossExaktXml.ConfigurationV3.BuildArtifact { Id = id })
                    .ToArray(),
                Speakers = aConfiguration.Speakers
                    .Select(s => new Peldevio.ossExaktXml.ConfigurationV3.Speaker
                    {
                        SerialNumber = s.SerialNumber
                    })
                    .ToArray(),
                InputChannels = aConfiguration.InputChannels
                    .Select(ic => new Peldevio.ossExaktXml.ConfigurationV3.InputChannel
                    {
                        SpeakerIndex = ic.SpeakerIndex,
                        AudioChannelCoefficients = ic.ExaktChannelCoefficients
                    })
                    .ToArray(),
                Measurements = null
            };

            return iCompiler.CompileSpeakerDesign(aFirmwareXml, speakerDesignXml, aMeasurements, config);
        }

        public byte[] Eq(IEnumerable<string> aEqInputs, ICacheItem aSpeakerDesign, string aFirmwareXml, string aOptimisationXml, string aOptimisationConfigurationXml)
        {
            string speakerDesignXml = (aSpeakerDesign != null ? aSpeakerDesign.DataUtf8() : null);

            return iCompiler.CompileEq(aEqInputs, aFirmwareXml, speakerDesignXml, aOptimisationXml, aOptimisationConfigurationXml);
        }

        public byte[] FlatEq(string aFirmwareXml)
        {
            return iCompiler.CompileFlatEq(aFirmwareXml);
        }

        private ICompilerV3 iCompiler;
    }

    public class TaskRunner
    {
        /// <summary>
        /// Runs one device task under BusyRunner and, meanwhile, ticks a progress value from 0 to
        /// 100 on a timer so the bar advances over roughly aApproximateSecs seconds. It then
        /// reports 100 and pauses briefly. aApproximateSecs must be positive, because a Timer
        /// interval of zero or less throws.
        /// </summary>
        public static void Run(ITask aTask, int aTaskNumber, int aTaskCount, int aApproximateSecs, Action<string, uint> aProgressReporter, IConsole aConsole)
        {
            // One tick every aApproximateSecs × 10 milliseconds, so 100 ticks take about
            // aApproximateSecs seconds. For example, 45 gives 450 ms per tick.
            using (var timer = new System.Timers.Timer(aApproximateSecs * 10))
            {
                uint progress = 0;

                timer.AutoReset = true;
                // Elapsed runs on a thread-pool thread and updates the captured counter. The
                // counter is capped at 100, so a task that runs longer than estimated shows a full
                // bar until it ends.
                timer.Elapsed += (s, e) =>
                    {
                        if (++progress > 100)
                        {
                            progress = 100;
                        }

                        aProgressReporter(String.Format("Updating device (task {0} of {1})", aTaskNumber, aTaskCount), progress);
                    };

                // Reports 0 first, so each task starts from an empty bar before the first tick.
                aProgressReporter(String.Format("Updating device (task {0} of {1})", aTaskNumber, aTaskCount), 0);

                timer.Start();

                BusyRunner.Run(() => aTask.Run(aConsole));

                timer.Stop();

                // The final 100 is reported whether or not the timer got that far.
                aProgressReporter(String.Format("Updating device (task {0} of {1})", aTaskNumber, aTaskCount), 100);

                Thread.Sleep(300); // let the progress bar sit a bit
            }
        }
    }

    public class BusyRunner
    {
        /// <summary>
        /// Runs the action until it returns, retrying every 2 seconds while it throws ProxyError
        /// code 801. There is no retry limit. Other ProxyError codes and all other exceptions
        /// propagate on the first failure.
        /// </summary>
        public static void Run(Action aAction)
        {
            while (true)
            {
                try
                {
                    aAction();

                    break;
                }
                catch (ProxyError ex)
                {
                    // if the device is busy, try again after a longer delay...
                    if (ex.Code != 801)
                    {
                        throw;
                    }

                    Thread.Sleep(2000);
                }
            }
        }
    }

    /// <summary>
    /// Adapts UserLog to the IConsole interface that device tasks write their output to.
    /// </summary>
    public class ConsoleUserLog : IConsole
    {
        public void WriteLine(string aLine)
        {
            UserLog.WriteLine(aLine);
        }
    }

    /// <summary>
    /// Owns the server that serves uploaded blobs as URIs. It rebuilds that server whenever the
    /// network adapter list changes, and lazily whenever an earlier start attempt failed.
    /// </summary>
    public class ExaktServer : IDisposable
    {
        /// <summary>
        /// Process-wide instance used by every Run method in this file. The getter asserts that the
        /// instance has been set.
        /// </summary>
        public static ExaktServer Instance
        {
            get
            {
                lock (iLockStatic)
                {
                    Assert.Check(iInstance != null);

                    return iInstance;
                }
            }
            set
            {
                lock (iLockStatic)
                {
                    // The instance may only be set when none is set, or cleared to null, so
                    // replacing one server requires clearing it first.
                    Assert.Check(iInstance == null || value == null);
                    iInstance = value;
                }
            }
        }

        private static object iLockStatic = new object();
        private static ExaktServer iInstance = null;

        /// <summary>
        /// Subscribes to adapter changes before the first start attempt. If every port fails,
        /// construction still succeeds; iServer stays null and the next AddResource or Server
        /// access tries again.
        /// </summary>
        public ExaktServer(INetworkManager aNetworkManager)
        {
            iLock = new object();
            iNetworkManager = aNetworkManager;
            iNetworkManager.AdapterListChanged += AdapterListChanged;
            iServer = null;
            iLastError = null;

            RecreateServerLocked();
        }

        /// <summary>
        /// After disposal, iLastError holds an ObjectDisposedException, but only if a server was
        /// running at the time.
        /// </summary>
        public void Dispose()
        {
            lock (iLock)
            {
                iNetworkManager.AdapterListChanged -= AdapterListChanged;

                if (iServer != null)
                {
                    iServer.Dispose();
                    iServer = null;
                    iLastError = new ObjectDisposedException("ExaktServer");
                }
            }
        }

        /// <summary>
        /// If no server is running, one start attempt is made. If that fails too, the exception
        /// thrown carries the last start error as its inner exception.
        /// </summary>
        public Uri AddResource(byte[] aData)
        {
            lock (iLock)
            {
                if (iServer == null)
                {
                    RecreateServerLocked();
                }

                if (iServer != null)
                {
                    return iServer.AddResource(new ServerResourceBinary(aData));
                }

                throw new InvalidOperationException("ExaktServer not started", iLastError);
            }
        }

        /// <summary>
        /// Same lazy-start rule as AddResource, returning the underlying server.
        /// </summary>
        public Server Server
        {
            get
            {
                lock (iLock)
                {
                    if (iServer == null)
                    {
                        RecreateServerLocked();
                    }

                    if (iServer != null)
                    {
                        return iServer;
                    }

                    throw new InvalidOperationException("ExaktServer not started", iLastError);
                }
            }
        }

        /// <summary>
        /// Expects iLock to be held by the caller, except during construction. It disposes any
        /// running server, then binds a new one on the current adapter's address.
        /// </summary>
        private void RecreateServerLocked()
        {
            if (iServer != null)
            {
                iServer.Dispose();
                iServer = null;
            }

            iLastError = null;

            // The address comes from the currently selected adapter, so the server moves when the
            // adapter list changes.
            IPAddress address = new IPAddress((long)iNetworkManager.AdapterList.Adapter.Address());

            // note: the 100 tries here is somewhat arbitrary
            for (uint port = 52512; port < 52612; port++)
            {
                try
                {
                    // Ports are tried from 52512 up to 52611, 100 in all. The first one that binds
                    // is kept and the loop stops, so a later port is used only when the earlier
                    // ones fail.
                    IRequestListener listener = new RequestListenerTcpListener(address.ToString(), port);

                    iServer = new Server(listener);
                    iLastError = null;

                    UserLog.WriteLine(String.Format("Successfully started ExaktServer on {0}:{1}", address.ToString(), port.ToString()));
                    break;
                }
                catch (Exception ex)
                {
                    iLastError = ex;
                }
            }

            // The loop always runs when no port binds, so iLastError then holds the exception from
            // port 52611.
            if (iServer == null)
            {
                UserLog.WriteLine(String.Format("Failed to start ExaktServer on {0} ({1})", address.ToString(), iLastError.Message));
            }
        }

        /// <summary>
        /// Rebuilds under the instance lock, so the server is never swapped while AddResource or
        /// the Server getter is using it.
        /// </summary>
        private void AdapterListChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                RecreateServerLocked();
            }
        }

        private object iLock;
        private INetworkManager iNetworkManager;
        private Server iServer;
        private Exception iLastError;
    }
}
