/*
 * Holds a sequence of room configurations and derives the distinct user configurations from it. A
 * user configuration can then be mapped back to the room configurations with the same channels,
 * speaker type id and stream id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.ossExaktCompatibility
{
    public class RoomConfigurator
    {
        private IEnumerable<RoomConfiguration> iRoomConfigurations;
        private IEnumerable<UserConfiguration> iUserConfigurations;

        public RoomConfigurator(IEnumerable<RoomConfiguration> aRoomConfigurations)
        {
            iRoomConfigurations = aRoomConfigurations;
            // This query is deferred, so it is re-run on each enumeration. It keeps the first user
            // configuration for each (Channels, SpeakerTypeId, StreamId) key, so rooms that differ
            // only in other fields produce one entry.
            iUserConfigurations = (from rc in iRoomConfigurations
                                   select new UserConfiguration(rc))
                                  .GroupBy(uc => new { uc.Channels, uc.SpeakerTypeId, uc.StreamId })
                                  .Select(g => g.First());
        }

        public IEnumerable<RoomConfiguration> RoomConfigurations()
        {
            return iRoomConfigurations;
        }

        /// <summary>
        /// Uses the same three fields as the grouping in the constructor. A fresh UserConfiguration
        /// is built for every room each time the result is enumerated.
        /// </summary>
        public IEnumerable<RoomConfiguration> RoomConfigurations(UserConfiguration aUserConfiguration)
        {
            return from rc in iRoomConfigurations
                   let urc = new UserConfiguration(rc)
                   where (urc.SpeakerTypeId == aUserConfiguration.SpeakerTypeId)
                      && (urc.Channels == aUserConfiguration.Channels)
                      && (urc.StreamId == aUserConfiguration.StreamId)
                   select rc;
        }

        public IEnumerable<UserConfiguration> UserConfigurations
        {
            get { return iUserConfigurations; }
        }
    }
}
