using System;

namespace Peldevio.Konfig
{
    public interface IApp : IDisposable
    {
        string Name { get; }
        string Company { get; }
        string Copyright { get; }
        string Version { get; }

        string Family { get; }
        CyreTro.Xen.EReleaseQuality ReleaseQuality { get; }

        string AppPath { get; }
        string DataPath { get; }

        ohLog.ILog AppLog { get; }

        Preferences Preferences { get; }

        Peldevio.Konfig.IAutoUpdater AutoUpdater { get; }

        void Sleep();
        void Wake();

        Migrator Migrator { get; }
    }
}
