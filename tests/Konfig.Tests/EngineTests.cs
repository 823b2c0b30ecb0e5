/*
 * Exercises the exakt engines directly, without the program: compatibility feeds read from a JSON
 * file in the test data, room-mode optimisation of a small rectangular room, and the version check
 * of configuration XML. Feed wraps a JSON string in a stream so that tests can read either the
 * stored feed or an edited copy of it. Each edit in the rejection test breaks a single rule that
 * the reader enforces.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktXml;
using Xunit;

namespace Konfig.Tests
{
    public class EngineTests
    {
        static ExaktCompatability Feed(string aJson, ExaktCompatability.EUpdateType aTypes)
        {
            // The update types given here decide which room configurations the feed returns;
            // SetUpdateTypes can change them later on the same object.
            return new ExaktCompatability(new MemoryStream(Encoding.UTF8.GetBytes(aJson)), aTypes);
        }

        [Fact]
        public void CompatibilityFeedGivesRoomConfigurationForPcasAndFiltersByUpdateType()
        {
            string json = File.ReadAllText(Path.Combine("Data", "exakt.json"));
            var feed = Feed(json, ExaktCompatability.EUpdateType.Stable);
            // With stable releases only, exakt link 3 and product 100 match a single
            // configuration, made of the four ids checked next. Link 4 matches none, and product
            // 200 is not supported at all.
            var configs = feed.GetRoomConfigurations("3", new Pcas("100")).ToList();
            Assert.Single(configs);
            Assert.True(configs[0].RepresentedBy(new[] { "bs1", "cp1", "sd1", "ps1" }));
            Assert.Empty(feed.GetRoomConfigurations("4", new Pcas("100")));
            Assert.False(feed.IsSupported(new Pcas("200")));

            // Adding beta releases brings more configurations for the same link and product. The
            // newest of them by date uses speaker design sd2 and gives one user configuration of
            // two channels.
            feed.SetUpdateTypes(ExaktCompatability.EUpdateType.Stable | ExaktCompatability.EUpdateType.Beta);
            var latest = feed.GetRoomConfigurations("3", new Pcas("100")).OrderBy(c => c.Date).Last();
            Assert.Equal("sd2", latest.SpeakerDesign.Id);
            Assert.Equal(2u, new RoomConfigurator(new[] { latest }).UserConfigurations.Single().Channels);
        }

        [Fact]
        public void InvalidCompatibilityFeedIsRejected()
        {
            string json = File.ReadAllText(Path.Combine("Data", "exakt.json"));
            // Each edit breaks a different rule: the first gives a second entry the id bs1, the
            // second drops the exakt link field, and the third writes a date in another format.
            // All three fail while the feed is read in the constructor.
            Assert.Throws<ExaktJsonException>(() => Feed(json.Replace("\"Id\":\"cp1\"", "\"Id\":\"bs1\""), ExaktCompatability.EUpdateType.Stable));
            Assert.Throws<ExaktJsonException>(() => Feed(json.Replace("\"exaktlink\":\"3\",", ""), ExaktCompatability.EUpdateType.Stable));
            Assert.Throws<ExaktJsonException>(() => Feed(json.Replace("1 Mar 2026", "2026-03-01"), ExaktCompatability.EUpdateType.Stable));
        }

        /// <summary>
        /// Leaves every position as given, so the drive unit sits exactly where its metrics place
        /// it in the room.
        /// </summary>
        class Identity : ISpeakerXform
        {
            public Vector Xform(Vector aPosition) { return aPosition; }
        }

        [Fact]
        public void RoomModeOptimisationOfSmallRoomGivesCutFilters()
        {
            // A single bass drive unit, marked as a room-mode source, is the only sound source in
            // the model.
            var metrics = new SpeakerMetricsV1
            {
                DriveUnits = new[] { new SpeakerMetricsV1.DriveUnit { Name = "bass", Position = new Vector { X = 0.3, Y = 0.5, Z = 0.4 }, RoomModeSource = true } }
            };
            var source = new RoomModeSourcesFlat(new Identity(), Serialiser.Serialise(metrics));
            var wall = new SurfaceAbsorption(0.1, Enumerable.Empty<SurfaceAbsorption.Feature>());
            // The room measures 5 by 4 by 2.5, every surface absorbs 0.1 with no features, and the
            // last vector fixes one point in the room. The same setup is run with one source and
            // with two.
            Func<IRoomModeSources[], RoomModeOutputsV1> optimise = sources => new Optimiser().OptimiseRoomModes(new Vector { X = 5, Y = 4, Z = 2.5 }, wall, wall, wall, wall, wall, wall,
                new Vector { X = 3.5, Y = 2.2, Z = 1.1 }, sources);
            var result = optimise(new IRoomModeSources[] { source });
            Assert.NotEmpty(result.RoomModes);
            // Every filter found must cut, never boost, at a frequency above 0 and at most 80 Hz.
            Assert.All(result.RoomModes, m => Assert.True(m.Filter.GainDb < 0 && m.Filter.FrequencyHz > 0 && m.Filter.FrequencyHz <= 80));

            // Levels are per source: a second source in the same place changes no filter.
            var pair = optimise(new IRoomModeSources[] { source, source });
            // Gains are rounded to six places so that small floating-point differences between the
            // two runs do not fail the comparison.
            Assert.Equal(result.RoomModes.Select(m => Math.Round(m.Filter.GainDb, 6)), pair.RoomModes.Select(m => Math.Round(m.Filter.GainDb, 6)));
        }

        [Fact]
        public void ConfigurationOfAnotherVersionIsRejected()
        {
            // Empty arrays are enough to serialise a version 1 configuration, and ReadVersion
            // returns 1 for it.
            string xml = Serialiser.Serialise(new ConfigurationV1 { BuildArtifacts = new ConfigurationV1.BuildArtifact[0], Measurements = new ConfigurationV1.Measurement[0] });
            Assert.Equal(1u, Configuration.ReadVersion(xml));
            // Changing only the version attribute makes deserialising into ConfigurationV1 throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Serialiser.Deserialise<ConfigurationV1>(xml.Replace("version=\"1\"", "version=\"2\"")));
        }
    }
}
