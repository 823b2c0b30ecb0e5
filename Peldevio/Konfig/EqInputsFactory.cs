using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Peldevio.ossExaktXml;


namespace Peldevio.Konfig
{
	[XmlType("eq")]
	public class DeviceEq
	{
		[XmlElement("info")]
		public SpeakerDesignV2.Info Info { get; set; }
	}


	public class EqInputsFactory
	{
		/// <summary>Create a collection of serialised eq inputs from a DVM optimisation.</summary>
		/// <param name="aOptimisationXml">Serialised DVM optimisation object.</param>
		/// <param name="aOptimisationConfigurationXml">Serialised configuration information.</param>
		/// <param name="aDevice">Device being optimised.</param>
		/// <returns>An enumerable of <see cref="string"/> containing eq inputs XML.</returns>
		public IEnumerable<string> Create(string aOptimisationXml, string aOptimisationConfigurationXml, IExaktDeviceSinkInternal aDevice)
		{
			Assert.Check(aDevice.Speakers.Count() == 2);
			Assert.Check(aDevice.Speakers.ElementAt(0).Index == 0);
			Assert.Check(aDevice.Speakers.ElementAt(1).Index == 1);

			uint[] inputChannelToSpeakerIndexMap = new uint[] { 0, 1 };
			return Create(aOptimisationXml, aOptimisationConfigurationXml, aDevice.Id, inputChannelToSpeakerIndexMap);
		}


		/// <summary>Create a collection of serialised eq inputs from a DVM optimisation.</summary>
		/// <param name="aOptimisationXml">Serialised DVM optimisation object.</param>
		/// <param name="aOptimisationConfigurationXml">Serialised configuration information.</param>
		/// <param name="aDeviceId">Id of the device being optimised.</param>
		/// <param name="aConfiguration">Configuration of the device being optimised.</param>
		/// <returns>An enumerable of <see cref="string"/> containing eq inputs XML.</returns>
		public IEnumerable<string> Create(string aOptimisationXml, string aOptimisationConfigurationXml, string aDeviceId, IExaktDeviceSinkExternalConfiguration aConfiguration)
		{
			IEnumerable<uint> inputChannelToSpeakerIndexMap = aConfiguration.InputChannels.Select(ic => ic.SpeakerIndex);
			return Create(aOptimisationXml, aOptimisationConfigurationXml, aDeviceId, inputChannelToSpeakerIndexMap);
		}


		/// <summary>Create a collection of serialised eq inputs from a DVM optimisation.</summary>
		/// <param name="aOptimisationXml">Serialised DVM optimisation object.</param>
		/// <param name="aOptimisationConfigurationXml">Serialised configuration information.</param>
		/// <param name="aDeviceId">Id of the device being optimised.</param>
		/// <param name="aInputChannelToSpeakerIndexMap">Enumerable mapping speaker indices to thier corresponding input channels.</param>
		/// <returns>An enumerable of <see cref="string"/> containing eq inputs XML.</returns>
		private IEnumerable<string> Create(string aOptimisationXml, string aOptimisationConfigurationXml, string aDeviceId, IEnumerable<uint> aInputChannelToSpeakerIndexMap)
		{
			int version = Optimisation.GetVersion(aOptimisationXml);

			if (version == -1)
			{
				return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Serialiser.Serialise(Create((uint)inputChannel))).ToArray();
			}
			if (version == 0)
			{
				// version 0 was a bit screwed up - but we legally need to support it because of SDB
				// we're assuming that the test subject is sub-left-mains
				var optimisationV0 = Serialiser.Deserialise<OptimisationV0>(aOptimisationXml);
				return new string[] { Create(optimisationV0) };
			}
			else if (version == 1)
			{
				// version 1 was more straightforward
				var optimisation = Serialiser.Deserialise<OptimisationV1>(aOptimisationXml);
				return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Create(optimisation, aDeviceId, (uint)inputChannel)).ToArray();
			}
			else if (version == 2)
			{
				// version 2 is the same (we just applied room modes filters to all time of flight measurements)
				var optimisation = Serialiser.Deserialise<OptimisationV2>(aOptimisationXml);
				return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Create(optimisation, aDeviceId, (uint)inputChannel)).ToArray();
			}
			else if (version == 3)
			{
				var optimisation = Serialiser.Deserialise<OptimisationV3>(aOptimisationXml);
				return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Create(optimisation, aDeviceId, speakerIndex, (uint)inputChannel)).ToArray();
			}
			else if (version == 4)
			{
                // Version 4 didn't have Enabled but used a separate configuration.
				var optimisation = Serialiser.Deserialise<OptimisationV4>(aOptimisationXml);
                return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Create(optimisation, aOptimisationConfigurationXml, aDeviceId, speakerIndex, (uint)inputChannel)).ToArray();
			}

            return aInputChannelToSpeakerIndexMap.Select((speakerIndex, inputChannel) => Serialiser.Serialise(Create((uint)inputChannel))).ToArray();
		}


		private EqInputsV1 Create(uint aInputChannel)
		{
			return new EqInputsV1
			{
				InputChannel = aInputChannel,
				Filters = new FilterArray { Filters = new[] { new FilterGain { GainDb = 0 } } },
				InputDelays = new InputDelay[0],
				Delays = new Delay[0]
			};
		}


		private string Create(OptimisationV0 aOptimisation)
		{
			var eqInputs = Create(0 /* a inputChannel of 0 seems reasonable for early optimisations */);

			var filters = new List<IFilter>();
			if (aOptimisation.Parameters.OptimiseForRoomModes)
			{
				filters.AddRange(aOptimisation.RoomModeFilters.Select(f => new FilterBell { FrequencyHz = f.FrequencyHz, GainDb = f.GainDb, Q = f.Q }));
			}
			if (aOptimisation.Parameters.OptimiseForPlacement)
			{
				filters.Add(aOptimisation.BoundaryFilter);
			}
			filters.Add(aOptimisation.TrebleFilter);
			eqInputs.Filters = new FilterArray { Filters = filters.ToArray() };

			if (aOptimisation.Parameters.OptimiseForRoomModes && aOptimisation.TimeOfFlightDelays != null)
			{
				eqInputs.Delays = aOptimisation.TimeOfFlightDelays;
			}

			return Serialiser.Serialise(eqInputs);
		}


		private string Create(OptimisationV1 aOptimisation, string aDeviceId, uint aInputChannel)
		{
			var eqInputs = Create(aInputChannel);

            var timeOfFlight = aOptimisation.TimeOfFlightOptimisations.SingleOrDefault(t => t.DeviceId == aDeviceId && t.InputChannel == aInputChannel);
			if (timeOfFlight != null)
			{
				eqInputs.Delays = timeOfFlight.Outputs.Delays;
			}

			var filters = new List<IFilter>();
			if (aOptimisation.RoomModeOptimisation != null)
			{
				filters.AddRange(aOptimisation.RoomModeOptimisation.AdjustedFilters);
			}
			if (aOptimisation.BoundaryOptimisationLeft != null && aOptimisation.BoundaryOptimisationLeft.DeviceId == aDeviceId && aOptimisation.BoundaryOptimisationLeft.InputChannel == aInputChannel)
			{
				filters.Add(aOptimisation.BoundaryOptimisationLeft.AdjustedFilter);
			}
			if (aOptimisation.BoundaryOptimisationRight != null && aOptimisation.BoundaryOptimisationRight.DeviceId == aDeviceId && aOptimisation.BoundaryOptimisationRight.InputChannel == aInputChannel)
			{
				filters.Add(aOptimisation.BoundaryOptimisationRight.AdjustedFilter);
			}
			filters.Add(aOptimisation.BassFilter);
			filters.Add(aOptimisation.TrebleFilter);
			eqInputs.Filters = new FilterArray { Filters = filters.ToArray() };

			return Serialiser.Serialise(eqInputs); 
		}


		/// <summary>Create an eq input XML from a V2 optimisation.</summary>
		/// <param name="aOptimisation">The <see cref="OptimisationV2"/> optimisation object.</param>
		/// <param name="aDeviceId">Device id.</param>
		/// <param name="aInputChannel">Device input channel.</param>
		/// <returns>A serialised version of the inputs for the given device.</returns>
		private string Create(OptimisationV2 aOptimisation, string aDeviceId, uint aInputChannel)
		{
			var eqInputs = Create(aInputChannel);
			if (!aOptimisation.Enabled)
			{
				// Optimisations were disabled, so just return the default empty eq inputs.
				return Serialiser.Serialise(eqInputs);
			}

			var timeOfFlight = aOptimisation.TimeOfFlightOptimisations.SingleOrDefault(t => t.DeviceId == aDeviceId && t.InputChannel == aInputChannel);
			if (timeOfFlight != null)
			{
				eqInputs.Delays = timeOfFlight.Outputs.Delays;
			}

			var filters = new List<IFilter>();
			if (aOptimisation.RoomModeOptimisation != null)
			{
				// Room mode add filters but we don't (yet) have any outputs to be concerned about
				filters.AddRange(aOptimisation.RoomModeOptimisation.AdjustedFilters);
			}
			var boundary = aOptimisation.BoundaryOptimisation.SingleOrDefault(b => b.DeviceId == aDeviceId && b.InputChannel == aInputChannel);
			if (boundary != null && boundary.Outputs.Filter != null)
			{
				// There is a boundary filter to be used
				filters.Add(boundary.Outputs.Filter);
			}
			filters.Add(aOptimisation.BassFilter);
			filters.Add(aOptimisation.TrebleFilter);
			if (aOptimisation.CustomFilters != null)
			{
				filters.AddRange(aOptimisation.CustomFilters);
			}
			eqInputs.Filters = new FilterArray { Filters = filters.ToArray() };

			return Serialiser.Serialise(eqInputs);
		}


		/// <summary>Create an eq input XML from a V3 optimisation.</summary>
		/// <param name="aOptimisation">The <see cref="OptimisationV3"/> optimisation object.</param>
		/// <param name="aDeviceId">Device id.</param>
		/// <param name="aSpeakerIndex">Device speaker index.</param>
		/// <param name="aInputChannel">Device input channel.</param>
		/// <returns>A serialised version of the inputs for the given device.</returns>
		private string Create(OptimisationV3 aOptimisation, string aDeviceId, uint aSpeakerIndex, uint aInputChannel)
		{
			var eqInputs = Create(aInputChannel);
			if (!aOptimisation.Enabled)
			{
				// Optimisations were disabled, so just return the default empty eq inputs.
				return Serialiser.Serialise(eqInputs);
			}

			if (aOptimisation.SpeakerDelayOptimisations != null)
			{
				var inputDelayOpt = aOptimisation.SpeakerDelayOptimisations.SingleOrDefault(s => s.DeviceId == aDeviceId && s.SpeakerIndex == aSpeakerIndex);
				if (inputDelayOpt != null)
				{
					eqInputs.InputDelays = inputDelayOpt.Delays.Select(d => new InputDelay { SampleRate = d.SampleRate, Microseconds = d.Microseconds }).ToArray();
				}
			}

			var delayOpt = aOptimisation.TimeOfFlightOptimisations.SingleOrDefault(t => t.DeviceId == aDeviceId && t.SpeakerIndex == aSpeakerIndex);
			if (delayOpt != null)
			{
				eqInputs.Delays = delayOpt.Outputs.Delays;
			}

			var filters = new List<IFilter>();
			if (aOptimisation.RoomModeOptimisation != null)
			{
				// Room mode add filters but we don't (yet) have any outputs to be concerned about
				filters.AddRange(aOptimisation.RoomModeOptimisation.AdjustedFilters);
			}
			var boundaryOpt = aOptimisation.BoundaryOptimisation.SingleOrDefault(b => b.DeviceId == aDeviceId && b.SpeakerIndex == aSpeakerIndex);
			if (boundaryOpt != null && boundaryOpt.Outputs.Filter != null)
			{
				// There is a boundary filter to be used
				filters.Add(boundaryOpt.Outputs.Filter);
			}
			filters.Add(aOptimisation.BassFilter);
			filters.Add(aOptimisation.TrebleFilter);
			if (aOptimisation.CustomFilters != null)
			{
				filters.AddRange(aOptimisation.CustomFilters);
			}
			eqInputs.Filters = new FilterArray { Filters = filters.ToArray() };

			return Serialiser.Serialise(eqInputs);
		}


		/// <summary>Create an eq input XML from a V4 optimisation.</summary>
		/// <param name="aOptimisation">The <see cref="OptimisationV4"/> optimisation object.</param>
		/// <param name="aOptimisationConfigurationXml">Serialised configuration information.</param>
		/// <param name="aDeviceId">Device id.</param>
		/// <param name="aSpeakerIndex">Device speaker index.</param>
		/// <param name="aInputChannel">Device input channel.</param>
		/// <returns>A serialised version of the inputs for the given device.</returns>
		private string Create(OptimisationV4 aOptimisation, string aOptimisationConfigurationXml, string aDeviceId, uint aSpeakerIndex, uint aInputChannel)
		{
			var eqInputs = Create(aInputChannel);
			var config = Serialiser.Deserialise<OptimisationConfigurationV2>(aOptimisationConfigurationXml);
			if (!config.Enabled)
			{
				// Optimisations were disabled, so just return the default empty eq inputs.
				return Serialiser.Serialise(eqInputs);
			}

			{
				var inputDelayOpt = aOptimisation.SpeakerDelayOptimisations.SingleOrDefault(s => s.DeviceId == aDeviceId && s.SpeakerIndex == aSpeakerIndex);
				if (inputDelayOpt != null)
				{
					eqInputs.InputDelays = inputDelayOpt.Delays.Select(d => new InputDelay { SampleRate = d.SampleRate, Microseconds = d.Microseconds }).ToArray();
				}
			}

			var delayOpt = aOptimisation.TimeOfFlightOptimisations.SingleOrDefault(t => t.DeviceId == aDeviceId && t.SpeakerIndex == aSpeakerIndex);
			if (delayOpt != null)
			{
				eqInputs.Delays = delayOpt.Outputs.Delays;
			}

			var filters = new List<IFilter>();
			if (aOptimisation.RoomModeOptimisation != null)
			{
				// Room mode can contain 'null' bells, which should be skipped.
				filters.AddRange(aOptimisation.RoomModeOptimisation.AdjustedFilters.Where(f => f.GainDb != 0));
			}
			var boundaryOpt = aOptimisation.BoundaryOptimisation.SingleOrDefault(b => b.DeviceId == aDeviceId && b.SpeakerIndex == aSpeakerIndex);
			if (boundaryOpt != null && boundaryOpt.Outputs.Filter != null)
			{
				// There is a boundary filter to be used
				filters.Add(boundaryOpt.Outputs.Filter);
			}
			if (aOptimisation.BassFilter.GainDb != 0)
			{
				// Add the bass filter only if it is a non-trivial bell.
				filters.Add(aOptimisation.BassFilter);
			}
			if (aOptimisation.TrebleFilter.GainDb != 0)
			{
				// Add the treble filter only if it is a non-trivial bell.
				filters.Add(aOptimisation.TrebleFilter);
			}
			if (aOptimisation.CustomFilters != null)
			{
				// Only take custom filters that have gain.
				filters.AddRange(aOptimisation.CustomFilters.Where(f => f.GainDb != 0));
			}
            if (filters.Count == 0)
            {
				// If we have ended up with a circumstance where all filters are flat, we will output
				// no filters, but this creates a phasey mess in the eq. In this instance, we output
				// a flat gain of 0dB.
				filters.Add(new FilterGain { GainDb = 0 });
            }
			eqInputs.Filters = new FilterArray { Filters = filters.ToArray() };

			return Serialiser.Serialise(eqInputs);
		}
	}
}
