/*
 * Queries over build artifacts: support for a pcas value, room configurations by version and pcas
 * or by ids, compilers for an engine, and physical speaker designs.
 */
using System.Collections.Generic;

namespace Peldevio.ossExaktCompatibility
{
    public interface IExaktCompatability
    {
        bool IsSupported(Pcas aExaktPcas);

        IEnumerable<RoomConfiguration> GetRoomConfigurations(string aExaktVersion, Pcas aExaktPcas);

        IEnumerable<IBuildArtifact> GetCompilers(string aExaktEngine);

        IEnumerable<IBuildArtifact> GetPhysicalSpeakerDesigns();

        RoomConfiguration GetRoomConfiguration(string[] aIds);
    }
}
