/*
 * Defines the version 4 optimisation record as a plain XML-serialisable tree: top-level results
 * and filters, room parameters with surfaces, speakers and extra subwoofers, and per-speaker
 * boundary, time-of-flight and delay results. It holds data only; the nested types carry no logic
 * beyond two serialisation hooks.
 */
using System;
using System.Xml.Serialization;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    
    /// <summary>
    /// XmlSerializer writes this type under the name Optimisation rather than OptimisationV4.
    /// </summary>
    [XmlType("Optimisation")]
    public class OptimisationV4 : VersionChecked
    {
        public OptimisationV4() : base ( 4 ) {}

        public RoomParameters Parameters { get; set; }

        public RoomModeOpt RoomModeOptimisation { get; set; }

        public BoundaryOpt[] BoundaryOptimisation { get; set; }

        public TimeOfFlightOpt[] TimeOfFlightOptimisations { get; set; }

        public SpeakerDelayOpt[] SpeakerDelayOptimisations { get; set; }

        public FilterShelf1 BassFilter { get; set; }

        public FilterShelf1 TrebleFilter { get; set; }

        public FilterBell[] CustomFilters { get; set; }
    
        
        /// <summary>
        /// Speakers and AdditionalSubwoofers are separate arrays: a speaker is tied to a device and
        /// index, while a subwoofer carries only a model and a position.
        /// </summary>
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
            /// XmlSerializer calls ShouldSerializeWidth before writing Width, so a null width is
            /// left out of the XML; Height follows the same rule below.
            /// </summary>
            public bool ShouldSerializeWidth()
            {
                return Width.HasValue;
            }
            
            public bool ShouldSerializeHeight()
            {
                return Height.HasValue;
            }
        }
        
        /// <summary>
        /// A speaker is addressed by DeviceId plus Index, the pair that BoundaryOpt,
        /// TimeOfFlightOpt and SpeakerDelayOpt hold as DeviceId plus SpeakerIndex.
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
        /// Holds one delay entry per listed sample rate for a speaker; Microseconds is a double, so
        /// fractional delays are kept.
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
