/*
 * IExaktFirmwareCache answers synchronously whether a room configuration or a build artifact is
 * held, and fetches either one as a Task; artifacts are fetched by URI string.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using System.Threading.Tasks;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IExaktFirmwareCache
        {
            bool Exists(RoomConfiguration aRoomConfiguration);
            bool Exists(IBuildArtifact aBuildArtifact);

            Task<ExaktRoomConfiguration> RoomConfiguration(RoomConfiguration aRoomConfiguration);
            Task<ICacheItem> Artifact(string aUri);
        }
    }
}
