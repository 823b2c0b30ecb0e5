/*
 * Builds the configuration data for one external sink device from its device-list entry, its
 * stored settings and a shared hub. The constructor works out a Pcas set and a speaker flag from
 * the hardware entries. Unless the bitstream forces fallback, it also pulls optimisation XML
 * fragments out of the EQ XML and a versioned crossover configuration out of the crossover XML.
 * Channel changes and reprogramming are passed to the hub under the device Id. The nested
 * configuration type turns either a stored V1/V2/V3 configuration or a room configuration plus
 * user-chosen speakers into three parallel views: speakers, input-channel mix rows and the array
 * of exakt channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Newtonsoft.Json;

using Peldevio.ossExaktXml;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
	/// <summary>
	/// Sink wrapper whose derived state is fixed once the constructor finishes. Only the hub calls
	/// and CreateConfiguration do work after that, and neither of them changes the stored fields.
	/// </summary>
	public class ExaktDeviceSinkExternal : IExaktDeviceSinkExternal
	{
		// constructor
		public ExaktDeviceSinkExternal(Peldevio.ossExaktXml.DeviceListV1.Device aDeviceXml, IDeviceSettings aDeviceSettings, IEnumerable<EExaktChannel> aChannels, ExaktHub aHub, IExaktCompatability aExaktCompatibility)
    {
        // save variables
        iDeviceXml = aDeviceXml;
        iDeviceSettings = aDeviceSettings;
        iHub = aHub;

        // derive variables
        iPcas = new Pcas(iDeviceSettings.Hardware
            .Where((e) => !string.IsNullOrEmpty(e.Pcas))
            .Select((e) => e.PcasNumber())
            .ToArray());
        // iPcas is built just above from the hardware entries whose Pcas string is non-empty. The
        // device counts as a speaker only when at least one hardware entry has a ParentSerial and
        // the Pcas set differs from the one built from "865".
        iIsSpeaker = (iDeviceSettings.Hardware.Where(e => !string.IsNullOrEmpty(e.ParentSerial)).Any() && iPcas != new Pcas("865"));
        // Fallback is true for every bitstream value other than Exaktbin. When it is true, both
        // XML blocks below are skipped, so the optimisation strings stay null and the
        // configuration stays the empty default.
        iFallback = (iDeviceSettings.Bitstream != DeviceSettingsV1.Bitstream.Exaktbin);
        // LoadXml throws XmlException on malformed EQ XML, and that exception leaves the
        // constructor, so no sink is created.
        if (!iFallback && !string.IsNullOrEmpty(iDeviceSettings.EqXml))
        {
            // grab optimisation xml
            XmlDocument lDoc = new XmlDocument();
            lDoc.LoadXml(iDeviceSettings.EqXml);
            XmlNode lExaktOptimisationNode = lDoc.SelectSingleNode("/eq/Optimisation");
            
            // This path is only left in for compatibility purposes
            if(lExaktOptimisationNode == null)
            {
                // The lookup order is /eq/Optimisation, then /eq/ExaktOptimisation, then
                // /eq/ChannelEq/ExaktOptimisation. The first node found wins, so a newer element
                // always hides an older one in the same document.
                lExaktOptimisationNode = lDoc.SelectSingleNode("/eq/ExaktOptimisation");
            }

            if(lExaktOptimisationNode == null)
            {
                lExaktOptimisationNode = lDoc.SelectSingleNode("/eq/ChannelEq/ExaktOptimisation");
            }

            if (lExaktOptimisationNode != null)
            {
                // OuterXml keeps the element's own start and end tags, not just its children. If
                // none of the three paths matched, the field keeps its default of null.
                iOptimisationXml = lExaktOptimisationNode.OuterXml;
            }

            // grab optimisation configuration xml
            XmlNode lOptimisationConfigurationNode = lDoc.SelectSingleNode("/eq/Configuration");
            // The Configuration node is looked up whether or not an optimisation node was found,
            // so either string can be null while the other is set.
            if (lOptimisationConfigurationNode != null)
            {
                iOptimisationConfigurationXml = lOptimisationConfigurationNode.OuterXml;
            }
        }
        else
        {
            // optimisation not required
            iOptimisationXml = null;
            // These explicit nulls match the field defaults. They make the fallback and empty-EQ
            // cases leave no optimisation data behind.
            iOptimisationConfigurationXml = null;
        }

        // set default configuration
        iConfiguration = new ExaktDeviceSinkExternalConfiguration();

        // The default configuration assigned just above stays in place when fallback is on, when
        // the crossover XML is empty, when it has no /xover/Configuration node, or when its
        // version is above 3.
        if (!iFallback && !string.IsNullOrEmpty(iDeviceSettings.CrossoverXml))
        {
            XmlDocument lDoc = new XmlDocument();
            lDoc.LoadXml(iDeviceSettings.CrossoverXml);
            XmlNode lCrossoverNode = lDoc.SelectSingleNode("/xover/Configuration");
            if (lCrossoverNode != null)
            {                
                // This first pass reads only Version from the base type. The same OuterXml is then
                // deserialised again as the matching versioned type, because each version has a
                // different layout.
                Configuration lBase = Serialiser.Deserialise<Configuration>(lCrossoverNode.OuterXml);
                if (lBase.Version <= 3)
                {
                    if (lBase.Version == 1)
                    {
                        ConfigurationV1 lVersionedConfiguration = Serialiser.Deserialise<ConfigurationV1>(lCrossoverNode.OuterXml);
                        iConfiguration = new ExaktDeviceSinkExternalConfiguration(lVersionedConfiguration, aExaktCompatibility, aChannels);
                    }
                    else if (lBase.Version == 2)
                    {
                        ConfigurationV2 lVersionedConfiguration = Serialiser.Deserialise<ConfigurationV2>(lCrossoverNode.OuterXml);
                        iConfiguration = new ExaktDeviceSinkExternalConfiguration(lVersionedConfiguration, aExaktCompatibility, aChannels);
                    }
                    else
                    {
                        // Versions that are 3 or lower but not 1 or 2 reach this branch.
                        // Assert.Check states that only 3 is expected here.
                        Assert.Check(lBase.Version == 3);
                        ConfigurationV3 lVersionedConfiguration = Serialiser.Deserialise<ConfigurationV3>(lCrossoverNode.OuterXml);
                        iConfiguration = new ExaktDeviceSinkExternalConfiguration(lVersionedConfiguration, aExaktCompatibility, aChannels);
                    }
                }
            }
        }
    }

		/// <summary>
		/// Hands out the concrete hub through its interface. The same instance also receives
		/// SetChannels and CreateReprogDevice.
		/// </summary>
		public IExaktHub Hub
		{
				get
				{
						return iHub;
				}
		}

    // publics
    public string Id
    {
        get
        {
            return iDeviceXml.Id;
        }
    }

		public string Serial
		{
				get
				{
						return iDeviceXml.Serial;
				}
		}

		public bool Fallback
		{
				get
				{
						return iFallback;
				}
		}

		public IDeviceSettings DeviceSettings
		{
			get { return iDeviceSettings; }
		}

		/// <summary>
		/// The device Id from the device-list entry chooses the device on the hub. aPersist is
		/// passed through unchanged.
		/// </summary>
		public ExaktReprogDevice CreateReprogDevice(bool aPersist)
		{
			return iHub.CreateReprogDevice(iDeviceXml.Id, aPersist);
		}

		// publics
		public void Visit(IExaktDeviceVisitor aVisitor)
		{
			// Passes itself to the visitor, so the visitor's handling for this concrete sink type
			// runs.
			aVisitor.Visit(this);
		}

		// EXAKT specific functions
		public string Model						
		{ 
    		get
    		{
    		    return iDeviceXml.Model;
    		}
		}
		
		/// <summary>
		/// Fixed at construction from the hardware entries that have a non-empty Pcas string.
		/// </summary>
		public Pcas Pcas
		{
			get
			{
				return iPcas;
			}
		}
		
		public bool IsSpeaker					
		{ 
			get
			{
				return iIsSpeaker;
			}
		}
		
		public string OptimisationXml
		{
			get
			{
				return iOptimisationXml;
			}
		}

		public string OptimisationConfigurationXml
		{
			get
			{
				return iOptimisationConfigurationXml;
			}
		}
		
	    public IExaktDeviceSinkExternalConfiguration Configuration
	    {
	        get
	        {
	            return iConfiguration;
	        }
	    }
		
	    public void SetChannels(IEnumerable<EExaktChannel> aChannels, Action aCallback)
	    {
        
	        // The request goes to the hub keyed by this device's Id. The stored Configuration is
	        // not updated here, so it reflects the crossover XML read at construction until a new
	        // sink is built.
	        iHub.SetChannel(Id, aChannels, aCallback);
	    }

	    public IExaktDeviceSinkExternalConfiguration CreateConfiguration(RoomConfiguration aRoomConfiguration, IEnumerable<IExaktDeviceSinkExternalSpeaker> aSpeakers)
	    {
	        // Returns a fresh configuration and does not store it in iConfiguration. The caller
	        // decides what to do with it.
	        return new ExaktDeviceSinkExternalConfiguration(aRoomConfiguration, aSpeakers);
	    }

	    // privates
	    private Peldevio.ossExaktXml.DeviceListV1.Device iDeviceXml;
	    private IDeviceSettings iDeviceSettings;
	    private ExaktHub iHub;
	    private Pcas iPcas;
	    private bool iIsSpeaker;
	    private bool iFallback;
	    private string iOptimisationXml;
	    private string iOptimisationConfigurationXml;
	    /// <summary>
	    /// This is either the empty default or one built from V1, V2 or V3 crossover XML. It is
	    /// never null after the constructor returns.
	    /// </summary>
	    private IExaktDeviceSinkExternalConfiguration iConfiguration;
	    
    /// <summary>
    /// Holds the three parallel views of a channel setup. Speakers gives each speaker's position
    /// and its user-facing channel. InputChannels gives, per input, the speaker index and one mix
    /// weight per exakt channel position. ExaktChannels gives what each position is routed to.
    /// </summary>
    public class ExaktDeviceSinkExternalConfiguration : IExaktDeviceSinkExternalConfiguration
	    {
        /// <summary>
        /// Immutable once built, because the setters are private. Index is the speaker's position
        /// and is what InputChannel.SpeakerIndex refers to.
        /// </summary>
        public class Speaker : IExaktDeviceSinkExternalSpeaker, IExaktSpeaker
	        {
	            public Speaker(uint aIndex, string aSerialNumber, EUserChannel aChannel)
	            {
	                Index = aIndex;
	                SerialNumber = aSerialNumber;
	                Channel = aChannel;
	            }
	            
	            public uint Index { get; private set; }

	            public string SerialNumber { get; private set; }

	            public EUserChannel Channel { get; private set; }
	        }

        public class InputChannel: IExaktDeviceSinkExternalInputChannel
        {
            /// <summary>
            /// The coefficient array is stored as given and not copied. Instances built from the
            /// static kMixCoeffs arrays share those arrays, so changing one row in place would
            /// change it for every configuration.
            /// </summary>
            public InputChannel(uint aSpeakerIndex, double[] aExaktChannelCoefficients)
            {
                SpeakerIndex = aSpeakerIndex;
                ExaktChannelCoefficients = aExaktChannelCoefficients;
            }

            public uint SpeakerIndex { get; private set; }

            public double[] ExaktChannelCoefficients { get; private set; }
        }

        /// <summary>
        /// Each array has one weight per exakt channel position. 1Of2 takes only position 0, 2Of2
        /// takes only position 1, and BothOf2 averages the two at 0.5 each. GetUserChannel
        /// recognises rows by comparing them element by element against these arrays.
        /// </summary>
        private static readonly double[] kMixCoeffsChannel1Of1 = new double[] { 1 };
        private static readonly double[] kMixCoeffsChannel1Of2 = new double[] { 1, 0 };
        private static readonly double[] kMixCoeffsChannel2Of2 = new double[] { 0, 1 };
        private static readonly double[] kMixCoeffsChannelBothOf2 = new double[] { 0.5, 0.5 };

        private RoomConfiguration iRoomConfiguration;
        private UserConfiguration iUserConfiguration;
        private IExaktDeviceSinkExternalSpeaker[] iSpeakers;
        private IExaktDeviceSinkExternalInputChannel[] iInputChannels;
        private EExaktChannel[] iExaktChannels;
        /// <summary>
        /// Keyed by speaker serial number; each serial maps to the date of the first measurement
        /// listed for it.
        /// </summary>
        private Dictionary<string, DateTime> iMeasurementDates;
        /// <summary>
        /// Keyed by sample rate; the value is a delay in microseconds. Only V3 configurations fill
        /// it.
        /// </summary>
        private Dictionary<uint, double> iFilterDelays;

        
        // constructors
        public ExaktDeviceSinkExternalConfiguration()
        {
            // Uses empty arrays and dictionaries rather than null, so consumers can enumerate an
            // unconfigured sink without null checks. The room and user configurations are the only
            // members left null.
            iRoomConfiguration = null;
            iUserConfiguration = null;
            iSpeakers = new IExaktDeviceSinkExternalSpeaker[0];
            iInputChannels = new IExaktDeviceSinkExternalInputChannel[0];
            iExaktChannels = new EExaktChannel[0];
            iMeasurementDates = new Dictionary<string, DateTime>();
            iFilterDelays = new Dictionary<uint, double>();
        }
        
        /// <summary>
        /// Shared start for the V1, V2 and V3 constructors. With a null compatibility object, or
        /// when no room configuration matches the build artifact Ids, both the room and user
        /// configurations are null. A Ptest room configuration is kept, but no user configuration
        /// is made from it.
        /// </summary>
        private ExaktDeviceSinkExternalConfiguration(IEnumerable<string> aBuildArtifacts, IExaktCompatability aExaktCompatibility, IEnumerable<EExaktChannel> aExaktChannels)
        {
            // try find room configuration
            RoomConfiguration lRoomConfiguration = (aExaktCompatibility != null ? aExaktCompatibility.GetRoomConfiguration(aBuildArtifacts.ToArray()) : null);
            
            // if we found room configuration, is it a usable configuration?
            if (lRoomConfiguration != null && !lRoomConfiguration.IsPtest())
            {
                iRoomConfiguration = lRoomConfiguration;
                iUserConfiguration = new UserConfiguration(lRoomConfiguration);
            }
            else if (lRoomConfiguration != null)
            {
                iRoomConfiguration = lRoomConfiguration;
                iUserConfiguration = null;
            }
            else
            {
                iRoomConfiguration = null;
                iUserConfiguration = null;
            }

            // This runs before the body of each versioned constructor that chains here. The bodies
            // rely on that order, because GetUserChannel reads iExaktChannels while the speakers
            // are being built.
            iExaktChannels = aExaktChannels.ToArray();
        }
        
        /// <summary>
        /// V1 has no stored mix rows, so each measurement, in InputChannel order, gets an identity
        /// row as long as the measurement list. For two measurements that gives {1,0} and {0,1}.
        /// With exakt channels [FrontLeft, FrontRight], speaker 1's row {0,1} then maps to
        /// FrontRight. With three or more measurements the rows match none of the known arrays, and
        /// every speaker becomes Off.
        /// </summary>
        public ExaktDeviceSinkExternalConfiguration(ConfigurationV1 aConfiguration, IExaktCompatability aExaktCompatibility, IEnumerable<EExaktChannel> aExaktChannels)
            : this(aConfiguration.BuildArtifacts.Select((b) => b.Id), aExaktCompatibility, aExaktChannels)
        {
            // create input channels
            iInputChannels =
                aConfiguration.Measurements
                    .OrderBy(m => m.InputChannel)
                    .Select((m, i) => new InputChannel((uint)i, Enumerable.Range(0, aConfiguration.Measurements.Length)
                        .Select(j => j == i ? 1 : (double)0)
                        .ToArray()))
                    .ToArray();

            // create channels
            iSpeakers = 
                aConfiguration.Measurements
                    .OrderBy(m => m.InputChannel)
                    .Select((m, i) => new Speaker((uint)i, m.SerialNumber, GetUserChannel(iInputChannels.First(ic => ic.SpeakerIndex == i), iExaktChannels)))
                    .ToArray();

            // create measurement dates
            iMeasurementDates = new Dictionary<string, DateTime>();
            // A serial measured more than once keeps the date of its first entry in list order,
            // and later duplicates are skipped instead of throwing.
            foreach(var measurement in aConfiguration.Measurements)
            {
                if(!iMeasurementDates.ContainsKey(measurement.SerialNumber))
                {
                    iMeasurementDates.Add(measurement.SerialNumber, measurement.Date);
                }
            }

            // V1 stores no filter delays, so the map is left empty.
            iFilterDelays = new Dictionary<uint, double>();
        }
        
        
        /// <summary>
        /// SpeakerIndex is taken from each mixing entry's InputChannel value. Speaker i is then
        /// matched to the entry whose value equals i, and First throws InvalidOperationException if
        /// no entry has that value.
        /// </summary>
        public ExaktDeviceSinkExternalConfiguration(ConfigurationV2 aConfiguration, IExaktCompatability aExaktCompatibility, IEnumerable<EExaktChannel> aExaktChannels)
            : this(aConfiguration.BuildArtifacts.Select((b) => b.Id), aExaktCompatibility, aExaktChannels)
        {
            // create input channels
            iInputChannels =
                (
                    from m in aConfiguration.MixingCoefficients
                    orderby m.InputChannel ascending
                    select new { Matrix = m } into m2
                    select new InputChannel(m2.Matrix.InputChannel, m2.Matrix.AudioChannelCoefficients)
                ).ToArray();

            // create channels
            iSpeakers =
                aConfiguration.Measurements
                    .OrderBy(m => m.InputChannel)
                    .Select((m, i) => new Speaker((uint)i, m.SerialNumber, GetUserChannel(iInputChannels.First(ic => ic.SpeakerIndex == i), iExaktChannels)))
                    .ToArray();

            // create measurement dates
            iMeasurementDates = new Dictionary<string, DateTime>();
            // Same first-date-wins rule as for V1.
            foreach(var measurement in aConfiguration.Measurements)
            {
                if(!iMeasurementDates.ContainsKey(measurement.SerialNumber))
                {
                    iMeasurementDates.Add(measurement.SerialNumber, measurement.Date);
                }
            }

            // V2 stores no filter delays, so the map is left empty.
            iFilterDelays = new Dictionary<uint, double>();
        }

        /// <summary>
        /// V3 stores input channels and speakers separately. Input channels keep their given order
        /// and speaker index, while each speaker's index is its position in the Speakers list.
        /// First throws InvalidOperationException when no input channel names that position.
        /// </summary>
        public ExaktDeviceSinkExternalConfiguration(ConfigurationV3 aConfiguration, IExaktCompatability aExaktCompatibility, IEnumerable<EExaktChannel> aExaktChannels)
            : this(aConfiguration.BuildArtifacts.Select((b) => b.Id), aExaktCompatibility, aExaktChannels)
        {
            // create input channels
            iInputChannels =
                (
                    from ic in aConfiguration.InputChannels
                    select new InputChannel(ic.SpeakerIndex, ic.AudioChannelCoefficients)
                ).ToArray();

            // create channels
            iSpeakers =
                (
                    from s in aConfiguration.Speakers.Select((spk, i) => new { Speaker = spk, Index = i })
                    select new Speaker((uint)s.Index, s.Speaker.SerialNumber, GetUserChannel(iInputChannels.First(ic => ic.SpeakerIndex == s.Index), iExaktChannels))
                ).ToArray();

            // create measurement dates
            iMeasurementDates = new Dictionary<string, DateTime>();
            // Same first-date-wins rule as for V1 and V2.
            foreach(var measurement in aConfiguration.Measurements)
            {
                if(!iMeasurementDates.ContainsKey(measurement.SerialNumber))
                {
                    iMeasurementDates.Add(measurement.SerialNumber, measurement.Date);
                }
            }

            iFilterDelays = new Dictionary<uint, double>();
            // FilterDelays is optional in V3 XML, and a missing list leaves the map empty.
            // Dictionary.Add throws ArgumentException if the same sample rate appears twice.
            if(aConfiguration.FilterDelays != null)
            {
                foreach(var filterDelay in aConfiguration.FilterDelays)
                {
                    iFilterDelays.Add(filterDelay.SampleRate, filterDelay.Microseconds);
                }
            }
        }
        
        /// <summary>
        /// Builds the routing from the user's speaker choices, chosen by the pair (speaker count,
        /// room channel count). Only (1,1), (1,2) and (2,2) are handled. Measurement dates and
        /// filter delays start empty because no measurement data is involved.
        /// </summary>
        public ExaktDeviceSinkExternalConfiguration(RoomConfiguration aRoomConfiguration, IEnumerable<IExaktDeviceSinkExternalSpeaker> aSpeakers)
        {
            iRoomConfiguration = aRoomConfiguration;
            iUserConfiguration = new UserConfiguration(iRoomConfiguration);
            iSpeakers = aSpeakers.ToArray();
            iMeasurementDates = new Dictionary<string, DateTime>();
            iFilterDelays = new Dictionary<uint, double>();

            // With one speaker in a one-channel room, the speaker's channel is copied to the
            // single exakt position with the row {1}. Mono has no branch here and reaches the
            // assertion.
            if (iSpeakers.Length == 1 && iRoomConfiguration.Channels() == 1)
            {
                iExaktChannels = new EExaktChannel[1];
                iInputChannels = new InputChannel[1];

                if (iSpeakers[0].Channel == EUserChannel.FrontLeft)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of1);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontRight)
                {
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of1);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Off)
                {
                    iExaktChannels[0] = EExaktChannel.Off;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of1);
                }
                else
                {
                    // Reached for any channel other than FrontLeft, FrontRight or Off in the
                    // one-speaker, one-channel case.
                    Assert.Check(false);
                }
            }
            else if (iSpeakers.Length == 1 && iRoomConfiguration.Channels() == 2)
            {
                iExaktChannels = new EExaktChannel[2];
                iInputChannels = new InputChannel[2];

                if (iSpeakers[0].Channel == EUserChannel.FrontLeft)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(0, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontRight)
                {
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(0, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Mono)
                {
                    // Mono sends both positions, left then right, to the single speaker with
                    // {0.5,0.5} on each input. GetUserChannel maps that pair of positions back to
                    // Mono.
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannelBothOf2);
                    iInputChannels[1] = new InputChannel(0, kMixCoeffsChannelBothOf2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Off)
                {
                    iExaktChannels[0] = EExaktChannel.Off;
                    iExaktChannels[1] = EExaktChannel.Off;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(0, kMixCoeffsChannel2Of2);
                }
                else
                {
                    // Reached for any speaker channel not covered above in the one-speaker,
                    // two-channel case.
                    Assert.Check(false);
                }
            }
            else if (iSpeakers.Length == 2 && iRoomConfiguration.Channels() == 2)
            {
                iExaktChannels = new EExaktChannel[2];
                iInputChannels = new InputChannel[2];

                if (iSpeakers[0].Channel == EUserChannel.Mono && iSpeakers[1].Channel == EUserChannel.Mono)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannelBothOf2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannelBothOf2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Mono && iSpeakers[1].Channel == EUserChannel.FrontLeft)
                {
                    // Worked case of Mono plus FrontLeft. Positions are [FrontRight, FrontLeft].
                    // Speaker 1 has row 2Of2, which reads position 1 and gives FrontLeft. Speaker
                    // 0 has row BothOf2 over a right and left pair, which gives Mono.
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iExaktChannels[1] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannelBothOf2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Mono && iSpeakers[1].Channel == EUserChannel.FrontRight)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannelBothOf2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontLeft && iSpeakers[1].Channel == EUserChannel.Mono)
                {
                    // With FrontLeft plus Mono, speaker 0 reads position 0 (FrontLeft), and
                    // speaker 1's averaged row sees FrontLeft and FrontRight, which maps back to
                    // Mono.
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannelBothOf2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontLeft && iSpeakers[1].Channel == EUserChannel.FrontLeft)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontLeft && iSpeakers[1].Channel == EUserChannel.FrontRight)
                {
                    iExaktChannels[0] = EExaktChannel.FrontLeft;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontRight && iSpeakers[1].Channel == EUserChannel.Mono)
                {
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iExaktChannels[1] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannelBothOf2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontRight && iSpeakers[1].Channel == EUserChannel.FrontLeft)
                {
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iExaktChannels[1] = EExaktChannel.FrontLeft;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.FrontRight && iSpeakers[1].Channel == EUserChannel.FrontRight)
                {
                    iExaktChannels[0] = EExaktChannel.FrontRight;
                    iExaktChannels[1] = EExaktChannel.FrontRight;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else if (iSpeakers[0].Channel == EUserChannel.Off && iSpeakers[1].Channel == EUserChannel.Off)
                {
                    // Both speakers Off still get distinct rows, so each input keeps reading its
                    // own position.
                    iExaktChannels[0] = EExaktChannel.Off;
                    iExaktChannels[1] = EExaktChannel.Off;
                    iInputChannels[0] = new InputChannel(0, kMixCoeffsChannel1Of2);
                    iInputChannels[1] = new InputChannel(1, kMixCoeffsChannel2Of2);
                }
                else
                {
                    // Reached for any pair not listed, such as Off with Mono or Off with
                    // FrontLeft.
                    Assert.Check(false);
                }
            }
            else
            {
                // Reached for any other count, such as three speakers or two speakers in a
                // one-channel room. In that case this constructor leaves iExaktChannels and
                // iInputChannels unassigned.
                Assert.Check(false);
            }
        }

        /// <summary>
        /// Maps a mix row back to a user channel by checking which known array it equals. A missing
        /// position counts as Off, so an empty channel array gives Off for every speaker. Any row
        /// matching none of the four arrays returns Off.
        /// </summary>
        EUserChannel GetUserChannel(IExaktDeviceSinkExternalInputChannel aInputChannel, EExaktChannel[] aChannels)
        {
            EExaktChannel lLeft = (aChannels.Length > 0 ? aChannels[0] : EExaktChannel.Off);
            EExaktChannel lRight = (aChannels.Length > 1 ? aChannels[1] : EExaktChannel.Off);
            if(aInputChannel.ExaktChannelCoefficients.SequenceEqual(kMixCoeffsChannel1Of1))
            {
                return ExaktChannelToUserChannel(lLeft);
            }
            else if(aInputChannel.ExaktChannelCoefficients.SequenceEqual(kMixCoeffsChannel1Of2))
            {
                return ExaktChannelToUserChannel(lLeft);
            }
            else if (aInputChannel.ExaktChannelCoefficients.SequenceEqual(kMixCoeffsChannel2Of2))
            {
                return ExaktChannelToUserChannel(lRight);
            }
            else if (aInputChannel.ExaktChannelCoefficients.SequenceEqual(kMixCoeffsChannelBothOf2))
            {
                // An averaged row is Mono only when the two positions hold FrontLeft and
                // FrontRight in either order. Any other pair falls through to Off.
                if(lLeft == EExaktChannel.FrontLeft && lRight == EExaktChannel.FrontRight || lLeft == EExaktChannel.FrontRight && lRight == EExaktChannel.FrontLeft)
                {
                    return EUserChannel.Mono;
                }
            }
            return EUserChannel.Off;
        }

        /// <summary>
        /// Only FrontLeft and FrontRight have user equivalents, and every other exakt channel,
        /// including Off, maps to Off.
        /// </summary>
        EUserChannel ExaktChannelToUserChannel(EExaktChannel aExaktChannel)
        {
            switch(aExaktChannel)
            {
                case EExaktChannel.FrontLeft:
                    return EUserChannel.FrontLeft;
                case EExaktChannel.FrontRight:
                    return EUserChannel.FrontRight;
                default:
                    return EUserChannel.Off;
            }
        }
        
        
        // publics
        public RoomConfiguration RoomConfiguration
        {
            get
            {
                return iRoomConfiguration;
            }
        }
        
        public UserConfiguration UserConfiguration
        {
            get
            {
                return iUserConfiguration;
            }
        }
        
        /// <summary>
        /// Returns the internal array itself, not a copy, so callers share this object's storage.
        /// </summary>
        public IExaktDeviceSinkExternalSpeaker[] Speakers
        {
            get
            {
                return iSpeakers;
            }
        }
        
        public IExaktDeviceSinkExternalInputChannel[] InputChannels
        {
            get
            {
                return iInputChannels;
            }
        }

        public EExaktChannel[] ExaktChannels
	    {
	        get
	        {
	            return iExaktChannels;
	        }
	    }

	    /// <summary>
	    /// Returns the live dictionary, so changes made by callers are seen by every other holder
	    /// of this configuration.
	    /// </summary>
	    public Dictionary<string, DateTime> MeasurementDates
	    {
	        get
	        {
	            return iMeasurementDates;
	        }
	    }

        /// <summary>
        /// Returns the live dictionary, which is empty unless a V3 configuration supplied delays.
        /// </summary>
        public Dictionary<uint,double> FilterDelays
        {
            get
            {
                return iFilterDelays;
            }
        }
	    }

    }
}
