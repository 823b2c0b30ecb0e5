/*
 * Declares the optimiser's view of devices and speakers, plus the channel and updater-status
 * values it uses. A device reports whether it is ready against a firmware cache. It builds an
 * updater in two steps: the Task from CreateUpdater yields an action, which is later called with
 * an IUpdateListener.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    /// <summary>
    /// These values do not line up with EExaktChannel. This enum adds Mono and two subwoofers, so
    /// FrontLeft is 2 here but 1 there; convert between the two by name, never by casting the
    /// number.
    /// </summary>
    public enum EUserChannel
    {
        Off = 0,
        Mono,
        FrontLeft,
        FrontRight,
        Center,
        SurroundLeft,
        SurroundRight,
        RearLeft,
        RearRight,
        LeftSubwoofer,
        RightSubwoofer,
        Unknown
    }

    public enum EUpdaterStatus
    {
        NotStarted = 0,
        Started,
        Complete,
        Failed
    }

    public interface IExaktOptimiserDevice
    {
        IExaktDevice Device { get; }

        string Id { get; }
        string ProductName { get; }
        bool Fallback { get; }
        bool IsConfigured { get; }

        string MinKonfigVersion { get; }

        string OptimisationXml { get; }
        string OptimisationConfigurationXml { get; }

        IEnumerable<IExaktOptimiserSpeaker> Speakers { get; }

        bool OfflineReady(IExaktFirmwareCache aCache);

        Task<Action<IUpdateListener>> CreateUpdater(string aOptimisationXml, string aOptimisationConfigurationXml, IExaktFirmwareCache aCache);
    }

    public interface IExaktOptimiserSpeaker
    {
        string DeviceId { get; }

        uint Index { get; }

        string SerialNumber { get; }
        bool IsExakt { get; }
        bool IsSubwoofer { get; }

        EUserChannel Channel { get; }

        SpeakerTypeId SpeakerTypeId { get; }

        Dictionary<uint, double> FilterDelays { get; }
        bool SupportsTimeOfFlight { get; }
        bool SupportsSpeakerDelay { get; }

        string DesignXml(IExaktFirmwareCache aCache);
    }
}
