/*
 * Presents the hub's built-in device as an Exakt device. It wraps the device's list entry and
 * parsed settings, and passes reprogramming requests back to the hub that made it. The constructor
 * does all the parsing up front. It pulls the Optimisation and Configuration elements out of the
 * optional EQ XML and derives the engine version from the firmware XML, so every property
 * afterwards returns a stored value or a fixed answer.
 */
using System.Collections.Generic;
using System.Xml;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Device = Peldevio.ossExaktXml.DeviceListV1.Device;

namespace Peldevio.Konfig
{
    public class ExaktDeviceSinkInternal : IExaktDeviceSinkInternal
    {
        private readonly ExaktHub iHub;
        private readonly Device iDeviceXml;
        private readonly IDeviceSettings iDeviceSettings;
        private readonly string iExaktEngineVersion;
        private readonly string iOptimisationXml;
        private readonly string iOptimisationConfigurationXml;

        public ExaktDeviceSinkInternal(Device aDeviceXml, IDeviceSettings aDeviceSettings, ExaktHub aHub)
        {
            iHub = aHub;
            iDeviceXml = aDeviceXml;
            iDeviceSettings = aDeviceSettings;

            int lCompatibilityRequirement;
            XmlDocument lXmlDocument = new XmlDocument();

            // EQ XML is optional. With none, or with either element missing, the matching string
            // is empty rather than null, so callers never see null here.
            if (!string.IsNullOrEmpty(iDeviceSettings.EqXml))
            {
                lXmlDocument.LoadXml(iDeviceSettings.EqXml);

                var lOptimisationNode = lXmlDocument.SelectSingleNode("/eq/Optimisation");
                // OuterXml keeps the element's own tags, so the stored string is a whole
                // Optimisation element rather than just its contents.
                iOptimisationXml = lOptimisationNode != null ? lOptimisationNode.OuterXml : string.Empty;

                var lConfigurationNode = lXmlDocument.SelectSingleNode("/eq/Configuration");
                iOptimisationConfigurationXml = lConfigurationNode != null ? lConfigurationNode.OuterXml : string.Empty;
            }
            else
            {
                iOptimisationXml = string.Empty;
                iOptimisationConfigurationXml = string.Empty;
            }

            // Firmware XML is not optional: the constructor relies on it having an
            // /info/firmware/compatibility element whose text is an integer. The engine version is
            // that number plus one, so a compatibility of "3" gives an engine version of "4".
            lXmlDocument = new XmlDocument();
            lXmlDocument.LoadXml(iDeviceSettings.FirmwareXml);
            lCompatibilityRequirement =
                int.Parse(lXmlDocument.SelectSingleNode("/info/firmware/compatibility").InnerText);
            iExaktEngineVersion = (lCompatibilityRequirement + 1).ToString();
        }

        public IExaktHub Hub { get { return iHub; } }

        public string Id { get { return iDeviceXml.Id; } }

        public string Serial { get { return iDeviceXml.Serial; } }

        /// <summary>
        /// Fixed at false for this device type.
        /// </summary>
        public bool Fallback { get { return false; } }

        public IDeviceSettings DeviceSettings { get { return iDeviceSettings; } }

        public ExaktReprogDevice CreateReprogDevice(bool aPersist)
        {
            return iHub.CreateReprogDevice(iDeviceXml.Id, aPersist);
        }

        public void Visit(IExaktDeviceVisitor aVisitor)
        {
            aVisitor.Visit(this);
        }

        public string ExaktEngineVersion { get { return iExaktEngineVersion; } }

        public IEnumerable<IExaktSpeaker> Speakers
        {
            get
            {
                return new[]
                {
                    new ExaktSpeaker(0, EUserChannel.FrontLeft),
                    new ExaktSpeaker(1, EUserChannel.FrontRight)
                };
            }
        }

        public string OptimisationXml { get { return iOptimisationXml; } }
        public string OptimisationConfigurationXml { get { return iOptimisationConfigurationXml; } }

        private class ExaktSpeaker : IExaktSpeaker
        {
            public ExaktSpeaker(uint aIndex, EUserChannel aChannel)
            {
                this.Index = aIndex;
                this.Channel = aChannel;
            }

            public uint Index { get; private set; }
            public EUserChannel Channel { get; private set; }
        }
    }
}
