/*
 * Describes the devices attached to a hub as a small hierarchy. Every IExaktDevice has a hub, an
 * id, a serial and settings; sinks add optimisation XML. External sinks add a model, Pcas, a
 * speaker configuration and channel control, while internal sinks add an engine version and
 * speakers. Visit takes a visitor whose overloads cover external sinks, internal sinks and
 * sources, so callers can branch on the kind of device without casting.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using CyreTro.Net.ControlPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;
using System.Collections.Generic;
using Peldevio.ossExaktOptimisation;

namespace Peldevio.Konfig
{
    public interface IExaktDevice
    {
        IExaktHub Hub { get; }

        string Id { get; }

        string Serial { get; }
        bool Fallback { get; }

        IDeviceSettings DeviceSettings { get; }

        ExaktReprogDevice CreateReprogDevice(bool aPersist);
        void Visit(IExaktDeviceVisitor aVisitor);
    }

    public interface IExaktDeviceSink : IExaktDevice
    {
        string OptimisationXml { get; }
        string OptimisationConfigurationXml { get; }
    }

    public interface IExaktDeviceSinkExternal : IExaktDeviceSink
    {
        string Model { get; }
        Pcas Pcas { get; }
        bool IsSpeaker { get; }

        IExaktDeviceSinkExternalConfiguration Configuration { get; }

        /// <summary>
        /// Builds a configuration from a room configuration and the speakers to place in it.
        /// </summary>
        IExaktDeviceSinkExternalConfiguration CreateConfiguration(RoomConfiguration aRoomConfiguration, IEnumerable<IExaktDeviceSinkExternalSpeaker> aSpeakers);
        /// <summary>
        /// Takes a completion callback instead of returning a result.
        /// </summary>
        void SetChannels(IEnumerable<EExaktChannel> aChannels, Action aCallback);
    }

    public interface IExaktDeviceSinkExternalConfiguration
    {
        RoomConfiguration RoomConfiguration { get; }
        UserConfiguration UserConfiguration { get; }

        IExaktDeviceSinkExternalSpeaker[] Speakers { get; }
        IExaktDeviceSinkExternalInputChannel[] InputChannels { get; }
        EExaktChannel[] ExaktChannels { get; }

        /// <summary>
        /// Keyed by string, while FilterDelays is keyed by an unsigned integer.
        /// </summary>
        Dictionary<string, DateTime> MeasurementDates { get; }
        Dictionary<uint, double> FilterDelays { get; }
    }

    public interface IExaktDeviceSinkExternalInputChannel
    {
        uint SpeakerIndex { get; }
        double[] ExaktChannelCoefficients { get; }
    }

    public interface IExaktSpeaker
    {
        uint Index { get; }
        EUserChannel Channel { get; }
    }

    public interface IExaktDeviceSinkExternalSpeaker : IExaktSpeaker
    {
        string SerialNumber { get; }
    }

    public interface IExaktDeviceSinkInternal : IExaktDeviceSink
    {
        string ExaktEngineVersion { get; }
        IEnumerable<IExaktSpeaker> Speakers { get; }
    }

    public interface IExaktMeasurements
    {
        string SerialNumber { get; }
        IMeasurementXml MeasurementXml { get; }
        DateTime LastUpdate { get; }
    }

    /// <summary>
    /// Has one overload per device kind, so adding a kind means adding an overload here and in
    /// every class that implements this interface.
    /// </summary>
    public interface IExaktDeviceVisitor
    {
        void Visit(IExaktDeviceSinkExternal aDevice);
        void Visit(IExaktDeviceSinkInternal aDevice);
        void Visit(IExaktDeviceSource aDevice);
    }
}
