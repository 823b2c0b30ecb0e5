/*
 * Declares the XML-serialisable shapes of a stored room optimisation, one class per format
 * version, plus a helper that tells which version a document holds. OptimisationV0 is the oldest
 * layout, under the type name ExaktOptimisation. OptimisationV1 to V3 all use the type name
 * Optimisation and pass their number to VersionChecked, so the number, not the element name,
 * separates them. GetVersion reports that number, which a caller can use to pick the class to
 * deserialise into. Each version declares its own nested classes, so editing one version's nested
 * type leaves the other versions' XML shape unchanged.
 */
using System;

using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Its room parameters reuse OptimisationV1.RoomParameters, so a change to that class also
    /// changes how V0 documents read.
    /// </summary>
    [System.Xml.Serialization.XmlType("ExaktOptimisation")]
    public class OptimisationV0
    {
        public OptimisationV1.RoomParameters Parameters { get; set; }

        /// <summary>
        /// Array items are read and written as FilterBell elements, though each one holds a
        /// RoomModeFilter with frequency, gain, Q and order.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem(ElementName = "FilterBell")]
        public OptimisationV0.RoomModeFilter[] RoomModeFilters { get; set; }

        public FilterBell BoundaryFilter { get; set; }
        public FilterShelf1 TrebleFilter { get; set; }

        public Delay[] TimeOfFlightDelays { get; set; }

        public class RoomModeFilter
        {
            public double FrequencyHz { get; set; }
            public double GainDb { get; set; }
            public double Q { get; set; }
            public VectorUint Order { get; set; }
        }
    }

    [System.Xml.Serialization.XmlType("Optimisation")]
    public class Optimisation : Versioned<Optimisation>
    {
        /// <summary>
        /// Returns -1 for a null or empty string and 0 when the text deserialises as
        /// OptimisationV0. Otherwise it deserialises the text as Optimisation and returns its
        /// Version cast to int; if that also fails, the exception reaches the caller. The V0
        /// attempt comes first, so any document that V0 can read is reported as version 0.
        /// </summary>
        public static int GetVersion(string aXml)
        {
            if (String.IsNullOrEmpty(aXml))
            {
                return -1;
            }
            try
            {
                // The parsed object is discarded; only whether parsing succeeds matters.
                var v0 = Serialiser.Deserialise<OptimisationV0>(aXml);
                return 0;
            } 
            catch (Exception)
            {
                var v1 = Serialiser.Deserialise<Optimisation>(aXml);
                return (int)v1.Version;
            }
        }
    }

    /// <summary>
    /// Version 1 splits the V0 filters into separate results: room-mode outputs with adjusted bell
    /// filters, one left and one right boundary result, time-of-flight results keyed by device id
    /// and input channel, and separate bass and treble shelves.
    /// </summary>
    [System.Xml.Serialization.XmlType("Optimisation")]
    public class OptimisationV1 : VersionChecked
    {
        public OptimisationV1() : base(1) { }

        public OptimisationV1.RoomParameters Parameters { get; set; }

        public RoomModeOpt RoomModeOptimisation { get; set; }
        public BoundaryOpt BoundaryOptimisationLeft { get; set; }
        public BoundaryOpt BoundaryOptimisationRight { get; set; }
        public TimeOfFlightOpt[] TimeOfFlightOptimisations { get; set; }

        public FilterShelf1 BassFilter { get; set; }
        public FilterShelf1 TrebleFilter { get; set; }

        public class RoomParameters
        {
            public bool OptimiseForRoomModes { get; set; }
            public bool OptimiseForPlacement { get; set; }
            public double Length { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double ListenerToRearWall { get; set; }
            public double ListenerToLeftWall { get; set; }
            public double IdealLeftSpeakerToRearWall { get; set; }
            public double IdealLeftSpeakerToSideWall { get; set; }
            public double IdealRightSpeakerToRearWall { get; set; }
            public double IdealRightSpeakerToSideWall { get; set; }
            public double FinalLeftSpeakerToRearWall { get; set; }
            public double FinalLeftSpeakerToSideWall { get; set; }
            public double FinalRightSpeakerToRearWall { get; set; }
            public double FinalRightSpeakerToSideWall { get; set; }
        }

        /// <summary>
        /// Has the same shape in V1, V2 and V3: room-mode outputs plus the adjusted bell filters.
        /// </summary>
        public class RoomModeOpt
        {
            public RoomModeOutputsV1 Outputs { get; set; }
            public FilterBell[] AdjustedFilters { get; set; }
        }

        /// <summary>
        /// Unlike the later versions, V1 keeps the adjusted bell filter with each boundary result.
        /// </summary>
        public class BoundaryOpt
        {
            public string DeviceId { get; set; }
            public uint InputChannel { get; set; }
            public BoundaryOutputsV1 Outputs { get; set; }
            public FilterBell AdjustedFilter { get; set; }
        }

        public class TimeOfFlightOpt
        {
            public string DeviceId { get; set; }
            public uint InputChannel { get; set; }
            public TimeOfFlightOutputsV1 Outputs { get; set; }
        }
    }

    /// <summary>
    /// Version 2 adds an Enabled flag and custom bell filters. It turns the boundary results into
    /// an array keyed by device and input channel, with no adjusted filter, and replaces the flat
    /// wall distances with vectors, surfaces, speakers and additional subwoofers.
    /// </summary>
    [System.Xml.Serialization.XmlType("Optimisation")]
    public class OptimisationV2 : VersionChecked
    {
        public OptimisationV2() : base(2) { }

        public bool Enabled { get; set; }
        public RoomParameters Parameters { get; set; }

        public RoomModeOpt RoomModeOptimisation { get; set; }
        public BoundaryOpt[] BoundaryOptimisation { get; set; }
        public TimeOfFlightOpt[] TimeOfFlightOptimisations { get; set; }

        public FilterShelf1 BassFilter { get; set; }
        public FilterShelf1 TrebleFilter { get; set; }

        public FilterBell[] CustomFilters { get; set; }

        public class RoomParameters
        {
            public Vector RoomDimensions { get; set; }
            public Surface[] Surfaces { get; set; }
            public Vector ListeningPosition { get; set; }
            public Speaker[] Speakers { get; set; }
            public AdditionalSubwoofer[] AdditionalSubwoofers { get; set; }
        }

        public class Surface
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string ConstructionType { get; set; }
            public Feature[] Features { get; set; }
        }

        public class Feature
        {
            public string Type { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }

        public class Speaker
        {
            public string DeviceId { get; set; }
            public uint InputChannel { get; set; }
            public EExaktChannel Channel { get; set; }
            public string SpeakerManufacturer { get; set; }
            public string SpeakerType { get; set; }
            public ESpaceType SpaceType { get; set; }
            public bool FinalEnabled { get; set; }
            public Vector IdealPosition { get; set; }
            public Vector FinalPosition { get; set; }
        }

        public class AdditionalSubwoofer
        {
            public string SpeakerManufacturer { get; set; }
            public string SpeakerType { get; set; }
            public Vector Position { get; set; }
        }

        public class RoomModeOpt
        {
            public RoomModeOutputsV1 Outputs { get; set; }
            public FilterBell[] AdjustedFilters { get; set; }
        }

        public class BoundaryOpt
        {
            public string DeviceId { get; set; }
            public uint InputChannel { get; set; }
            public BoundaryOutputsV1 Outputs { get; set; }
        }

        public class TimeOfFlightOpt
        {
            public string DeviceId { get; set; }
            public uint InputChannel { get; set; }
            public TimeOfFlightOutputsV1 Outputs { get; set; }
        }
    }

    /// <summary>
    /// A vector whose coordinates may be unset. XmlSerializer calls ShouldSerializeX, Y and Z to
    /// decide whether to write each element, so a missing coordinate is left out of the XML, and
    /// reading a document without it leaves the property null.
    /// </summary>
    public class VectorNullable
    {
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Z { get; set; }

        public bool ShouldSerializeX()
        {
            return this.X.HasValue;
        }

        public bool ShouldSerializeY()
        {
            return this.Y.HasValue;
        }

        public bool ShouldSerializeZ()
        {
            return this.Z.HasValue;
        }
    }
   
    /// <summary>
    /// Version 3 makes room dimensions, positions and feature sizes nullable. It identifies
    /// speakers by Index and EUserChannel with manufacturer and model ids, keys boundary and
    /// time-of-flight results by SpeakerIndex, and adds per-speaker delay results.
    /// </summary>
    [System.Xml.Serialization.XmlType("Optimisation")]
    public class OptimisationV3 : VersionChecked
    {
        public OptimisationV3() : base(3) { }

        public bool Enabled { get; set; }
        public RoomParameters Parameters { get; set; }

        public RoomModeOpt RoomModeOptimisation { get; set; }
        public BoundaryOpt[] BoundaryOptimisation { get; set; }
        public TimeOfFlightOpt[] TimeOfFlightOptimisations { get; set; }
        public SpeakerDelayOpt[] SpeakerDelayOptimisations { get; set; }

        public FilterShelf1 BassFilter { get; set; }
        public FilterShelf1 TrebleFilter { get; set; }

        public FilterBell[] CustomFilters { get; set; }

        public class RoomParameters
        {
            public bool HaveChanged { get; set; }
            public VectorNullable RoomDimensions { get; set; }
            public Surface[] Surfaces { get; set; }
            public VectorNullable ListeningPosition { get; set; }
            public Speaker[] Speakers { get; set; }
            public AdditionalSubwoofer[] AdditionalSubwoofers { get; set; }
        }

        public class Surface
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public string ConstructionType { get; set; }
            public Feature[] Features { get; set; }
        }

        public class Feature
        {
            public string Type { get; set; }
            public double? Width { get; set; }
            public double? Height { get; set; }

            /// <summary>
            /// Follows the same omission rule as VectorNullable: a null Width or Height is not
            /// written.
            /// </summary>
            public bool ShouldSerializeWidth()
            {
                return this.Width.HasValue;
            }

            public bool ShouldSerializeHeight()
            {
                return this.Height.HasValue;
            }
        }

        /// <summary>
        /// Replaces V2's InputChannel and EExaktChannel with Index and EUserChannel, and its
        /// manufacturer and type names with ManufacturerId and ModelId; both positions are nullable
        /// vectors.
        /// </summary>
        public class Speaker
        {
            public string DeviceId { get; set; }
            public uint Index { get; set; }
            public EUserChannel Channel { get; set; }
            public string ManufacturerId { get; set; }
            public string ModelId { get; set; }
            public ESpaceType SpaceType { get; set; }
            public bool FinalEnabled { get; set; }
            public VectorNullable IdealPosition { get; set; }
            public VectorNullable FinalPosition { get; set; }
        }

        public class AdditionalSubwoofer
        {
            public string ManufacturerId { get; set; }
            public string ModelId { get; set; }
            public VectorNullable Position { get; set; }
        }

        public class RoomModeOpt
        {
            public RoomModeOutputsV1 Outputs { get; set; }
            public FilterBell[] AdjustedFilters { get; set; }
        }

        public class BoundaryOpt
        {
            public string DeviceId { get; set; }
            public uint SpeakerIndex { get; set; }
            public BoundaryOutputsV1 Outputs { get; set; }
        }

        public class TimeOfFlightOpt
        {
            public string DeviceId { get; set; }
            public uint SpeakerIndex { get; set; }
            public TimeOfFlightOutputsV1 Outputs { get; set; }
        }

        /// <summary>
        /// Holds the delay results for one speaker, identified by device id and speaker index, with
        /// one entry per sample rate.
        /// </summary>
        public class SpeakerDelayOpt
        {
            public string DeviceId { get; set; }
            public uint SpeakerIndex { get; set; }
            public SpeakerDelay[] Delays { get; set; }

            public class SpeakerDelay
            {
                public uint SampleRate { get; set; }
                public double Microseconds { get; set; }
            }
        }
    }
}
