/*
 * Builds the per-device objects an Exakt hub needs, each bound to the single control-point device
 * given at construction. Every Create call returns a new proxy or player, and ExaktHub disposes
 * the volume proxy and the playback it receives.
 */
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class ExaktHubFactory : IExaktHubFactory
    {
        private ICpDevice iDevice;

        public ExaktHubFactory(ICpDevice aDevice)
        {
            iDevice = aDevice;
        }

        public ICpProxyAvCyretroOrgExakt2 CreateExakt()
        {
            return new CpProxyAvCyretroOrgExakt2(iDevice);
        }

        public ICpProxyPeldevioCoUkConfiguration1 CreateConfiguration()
        {
            return new CpProxyPeldevioCoUkConfiguration1(iDevice);
        }

        public ICpProxyPeldevioCoUkVolkano1 CreateVolkano()
        {
            return new CpProxyPeldevioCoUkVolkano1(iDevice);
        }

        public ICpProxyAvCyretroOrgVolume1 CreateVolume()
        {
            return new CpProxyAvCyretroOrgVolume1(iDevice);
        }

        public Playback CreatePlayback()
        {
            // The playback is tied to the shared model's HTTP server and given an empty callback.
            return new Playback(this.iDevice, Model.Instance.HttpServer, s => {});
        }
    }
}
