/*
 * Extension methods that answer questions about a room configuration by reading its build
 * artifacts and their string attribute dictionaries. Most queries go through BuildArtifacts, which
 * gathers the bitstream, optional fallback, compiler, physical speaker design and speaker design
 * in that fixed order. Other queries read one named attribute from one artifact. Numbers are
 * parsed with the invariant culture, and boolean flags go through BoolAttribute, which treats a
 * missing key as false. The last method hands a set of configurations and a user configuration to
 * a new RoomConfigurator and returns its RoomConfigurations result.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Generic;

using Peldevio.ossExaktCompatibility;


namespace
Peldevio.Konfig
{
    public static class CompatibilityExtensions
    {

        public static IBuildArtifact[]
        BuildArtifacts(
            this RoomConfiguration aRoomConfiguration
            )
        {
            List<IBuildArtifact> buildArtifacts = new List<IBuildArtifact>();

            buildArtifacts.Add(aRoomConfiguration.Bitstream);

            // The fallback is the only artifact tested for null. The array has four entries
            // without a fallback and five with one, and the bitstream is always first.
            if(aRoomConfiguration.Fallback != null)
            {
                buildArtifacts.Add(aRoomConfiguration.Fallback);
            }

            buildArtifacts.Add(aRoomConfiguration.Compiler);
            buildArtifacts.Add(aRoomConfiguration.PhysicalSpeakerDesign);
            buildArtifacts.Add(aRoomConfiguration.SpeakerDesign);

            return buildArtifacts.ToArray();
        }

        public static string
        MinKonfigVersion(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // Every artifact's minimum version is sorted with SoftwareVersionComparer and the last
            // one is taken. The result is the greatest requirement among the artifacts under that
            // comparer.
            return
                aRoomConfiguration.BuildArtifacts()
                                  .Select(a => a.MinKonfigVersion())
                                  .OrderBy(v => v, new SoftwareVersionComparer())
                                  .Last();
        }

        public static string
        MinKonfigVersion(
            this IBuildArtifact aBuildArtifact
            )
        {
            // The dictionary is indexed directly, so an artifact without a minkonfigversion
            // attribute throws KeyNotFoundException instead of being skipped.
            return aBuildArtifact.Attributes["minkonfigversion"];
        }

        public static bool
        IsStable(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // True only if every artifact's quality equals "stable" exactly. The comparison is
            // ordinal and case-sensitive.
            return aRoomConfiguration.BuildArtifacts()
                                     .All(a => a.Quality == "stable");
        }

        public static bool
        IsBeta(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // One beta artifact makes the whole configuration beta. IsStable and IsBeta can both
            // be false, for example when an artifact's quality is some other string.
            bool isBeta = false;

            foreach (var buildArtifact in aRoomConfiguration.BuildArtifacts())
            {
                isBeta |= (buildArtifact.Quality == "beta");
            }

            return isBeta;
        }

        public static IEnumerable<string>
        Ids(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // Materialised as an array, so the caller gets a snapshot of the ids in BuildArtifacts
            // order.
            return aRoomConfiguration.BuildArtifacts().Select(a => a.Id).ToArray();
        }

        public static uint
        Channels(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // A missing key or non-numeric text throws here. A negative number throws
            // OverflowException, because the result is unsigned.
            return uint.Parse(aRoomConfiguration.SpeakerDesign.Attributes["channels"], CultureInfo.InvariantCulture);
        }

        public static string
        StreamId(
            this RoomConfiguration aRoomConfiguration
            )
        {
            return aRoomConfiguration.SpeakerDesign.Attributes["streamid"];
        }

        public static SpeakerTypeId
        SpeakerTypeId(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // The speaker type comes from the physical speaker design, not from the speaker design
            // that Channels and StreamId read.
            return aRoomConfiguration.PhysicalSpeakerDesign.SpeakerTypeId();
        }

        public static SpeakerTypeId
        SpeakerTypeId(
            this IBuildArtifact aBuildArtifact
            )
        {
            return new SpeakerTypeId(aBuildArtifact.Attributes["speakermanufacturer"], aBuildArtifact.Attributes["speakertype"]);
        }

        public static string
        ExaktLinkVersion(
            this RoomConfiguration aRoomConfiguration
            )
        {
            return aRoomConfiguration.Bitstream.Attributes["exaktlink"];
        }

        public static uint
        MeasurementVersion(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // The measurement version is read from the compiler artifact and parsed the same way
            // as Channels, with the same failure cases.
            return uint.Parse(aRoomConfiguration.Compiler.Attributes["measurementxml"], CultureInfo.InvariantCulture);
        }

        public static bool
        IsPtest(
            this RoomConfiguration aRoomConfiguration
            )
        {
            return aRoomConfiguration.SpeakerDesign.IsPtest();
        }

        public static bool
        IsPtest(
            this IBuildArtifact aBuildArtifact
            )
        {
            return aBuildArtifact.BoolAttribute("ptest");
        }

        public static bool
        IsSubwoofer(
            this RoomConfiguration aRoomConfiguration
            )
        {
            return aRoomConfiguration.SpeakerDesign.BoolAttribute("subwoofer");
        }

        public static bool
        RequiresMeasurements(
            this RoomConfiguration aRoomConfiguration
            )
        {
            // This flag is inverted. Measurements are required unless the speaker design sets
            // nomeasurements to true, so a missing attribute means they are required.
            return !aRoomConfiguration.SpeakerDesign.BoolAttribute("nomeasurements");
        }

        private static bool
        BoolAttribute(
            this IBuildArtifact aBuildArtifact,
            string aName
            )
        {
            // A missing key gives false without parsing. A present value must be "true" or "false"
            // in any letter case, or bool.Parse throws FormatException.
            return aBuildArtifact.Attributes.ContainsKey(aName) && bool.Parse(aBuildArtifact.Attributes[aName]);
        }

        public static IEnumerable<RoomConfiguration>
        RoomConfigurations(
            this IEnumerable<RoomConfiguration> aRoomConfigurations,
            UserConfiguration aUserConfiguration
            )
        {
            // A new RoomConfigurator is built on every call, so nothing is kept between calls.
            return new RoomConfigurator(aRoomConfigurations).RoomConfigurations(aUserConfiguration);
        }
    }
}
