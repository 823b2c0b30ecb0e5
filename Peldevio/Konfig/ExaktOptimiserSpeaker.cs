/*
 * Wraps individual speakers of external-sink and internal-sink devices as IExaktOptimiserSpeaker
 * values for the optimiser. External-sink speakers take their serial number, subwoofer flag, type
 * and filter delays from the device configuration, and they support time-of-flight and speaker
 * delay. Internal-sink speakers carry only the device id, index and channel, with everything else
 * empty, null or false.
 */
using System.Collections.Generic;

using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
    public class ExaktOptimiserSpeakerSinkExternal : IExaktOptimiserSpeaker
    {
        IExaktDeviceSinkExternal iDevice;

        public ExaktOptimiserSpeakerSinkExternal(IExaktDeviceSinkExternal aDevice, IExaktSpeaker aSpeaker)
        {
            iDevice = aDevice;
            DeviceId = aDevice.Id;
            Index = aSpeaker.Index;
            // aSpeaker.Index selects the matching entry of the configuration's speaker list, and
            // an index outside that list throws. The room configuration must be non-null here,
            // because it is dereferenced for the subwoofer flag and the type.
            SerialNumber = aDevice.Configuration.Speakers[(int)aSpeaker.Index].SerialNumber;
            IsExakt = true;
            IsSubwoofer = aDevice.Configuration.RoomConfiguration.IsSubwoofer();
            Channel = aSpeaker.Channel;
            SpeakerTypeId = aDevice.Configuration.RoomConfiguration.SpeakerTypeId();
            // The dictionary is a reference type, so this property refers to the same delay
            // dictionary as the device configuration.
            FilterDelays = aDevice.Configuration.FilterDelays;
            SupportsTimeOfFlight = true;
            SupportsSpeakerDelay = true;
        }

        public string DeviceId { get; private set; }

        public uint Index { get; private set; }

        public string SerialNumber { get; private set; }

        public bool IsExakt { get; private set; }

        public bool IsSubwoofer { get; private set; }

        public EUserChannel Channel { get; private set; }

        public SpeakerTypeId SpeakerTypeId { get; private set; }

        public Dictionary<uint, double> FilterDelays { get; private set; }

        public bool SupportsTimeOfFlight { get; private set; }

        public bool SupportsSpeakerDelay { get; private set; }

        public string DesignXml(IExaktFirmwareCache aCache)
        {
            // Blocks the caller until the cache delivers the room configuration item, and a failed
            // fetch makes Wait throw an AggregateException. The speaker design's data is then
            // returned through DataUtf8.
            var roomConfigItem = aCache.RoomConfiguration(iDevice.Configuration.RoomConfiguration);
            roomConfigItem.Wait();
            var design = roomConfigItem.Result;
            return design.SpeakerDesign.DataUtf8();
        }
    }

    public class ExaktOptimiserSpeakerSinkInternal : IExaktOptimiserSpeaker
    {
        public ExaktOptimiserSpeakerSinkInternal(IExaktDeviceSinkInternal aDevice, IExaktSpeaker aSpeaker)
        {
            DeviceId = aDevice.Id;
            Index = aSpeaker.Index;
            SerialNumber = string.Empty;
            IsExakt = false;
            IsSubwoofer = false;
            Channel = aSpeaker.Channel;
            // No speaker type or filter delays are known for internal-sink speakers, so both are
            // null, and both delay features are reported as unsupported.
            SpeakerTypeId = null;
            FilterDelays = null;
            SupportsTimeOfFlight = false;
            SupportsSpeakerDelay = false;
        }

        public string DeviceId { get; private set; }

        public uint Index { get; private set; }

        public string SerialNumber { get; private set; }

        public bool IsExakt { get; private set; }

        public bool IsSubwoofer { get; private set; }

        public EUserChannel Channel { get; private set; }
        
        public SpeakerTypeId SpeakerTypeId { get; private set; }

        public Dictionary<uint, double> FilterDelays { get; private set; }

        public bool SupportsTimeOfFlight { get; private set; }

        public bool SupportsSpeakerDelay { get; private set; }

        public string DesignXml(IExaktFirmwareCache aCache)
        {
            //not used for sink internal devices
            return null;
        }
    }
}
