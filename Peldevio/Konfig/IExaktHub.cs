/*
 * Defines IExaktHub, a disposable view of one hub. It exposes read-only identity and version
 * strings, the devices attached to it with an event for when that set changes, and its current and
 * selectable speaker configurations. Its operations take callbacks or return a Task.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace Peldevio.Konfig
{
    public interface IExaktHub : IDisposable
    {
        bool Ready { get; }

        string RoomName { get; }
        string ModelName { get; }
        string ImageUri { get; }
        bool HasInternal { get; }
        string SerialNumber { get; }
        string FirmwareVersion { get; }
        string Udn { get; }
        string ExaktLinkVersion { get; }

        IEnumerable<IExaktDevice> Devices { get; }
        /// <summary>
        /// Re-read Devices whenever this is raised.
        /// </summary>
        event EventHandler EventDevicesChanged;

        EExaktSpeakerConfig SpeakerConfig { get; }

        EExaktSpeakerConfig[] AvailableSpeakerConfigs { get; }

        Task ScheduleTaskAndRefreshDevices(Action aAction, Action aActionComplete, bool aMute);

        void StartSpeakerTest(string aDeviceId, uint aInputChannel, Action aCallback);
        void StopSpeakerTest(Action aCallback);
    }
}
