/*
 * Declares values shared by hub code: the channel, speaker-layout and playback-status
 * enumerations, a callback type that takes a diagnostics proxy, and a factory. Each factory method
 * returns one proxy or Playback object, so hub code is given these rather than building them.
 */
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Net.Device.Providers;
using Peldevio.ossExaktCompatibility;
using Newtonsoft.Json.Linq;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Off is 0, so a default value means Off. The rest count on from there: FrontLeft is 1,
    /// RearRight is 8 and Unknown is 9.
    /// </summary>
    public enum EExaktChannel
    {
        Off = 0,
        FrontLeft,
        FrontRight,
        Center,
        Subwoofer,
        SurroundLeft,
        SurroundRight,
        RearLeft,
        RearRight,
        Unknown
    }

    public enum EExaktSpeakerConfig
    {
        Stereo20,
        Surround21,
        Surround31,
        Surround51,
        Surround71,
        Unknown
    }

    public enum EPlaybackStatus
    {
        Initialising = 0,
        Playing,
        Stopped,
        Error
    }

    public delegate void DiagnosticsHandler(CpDeviceDiagnostics aDevice);

    public interface IExaktHubFactory
    {
        ICpProxyAvCyretroOrgExakt2 CreateExakt();
        ICpProxyPeldevioCoUkConfiguration1 CreateConfiguration();
        ICpProxyPeldevioCoUkVolkano1 CreateVolkano();
        ICpProxyAvCyretroOrgVolume1 CreateVolume();
        Playback CreatePlayback();
    }
}
