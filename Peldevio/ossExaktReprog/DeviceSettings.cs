/*
 * Wraps a device-settings XML document, deserialising it once into a typed DeviceSettingsV1 for
 * id, hardware and bitstream, and parsing it again as a plain XmlDocument to keep the firmware,
 * crossover and eq fragments as raw XML strings. The extension method pulls the leading digits out
 * of an entity's Pcas string.
 */
using Peldevio.ossExaktXml;
using Peldevio.ossExaktCompatibility;
using System.Xml;

namespace Peldevio.ossExaktReprog
{
	public class DeviceSettings : IDeviceSettings
    {
		public DeviceSettings(string aDeviceSettingsXml)
        {
            // The same string is parsed twice: the typed object serves the Id, Hardware and
            // Bitstream properties, while the XmlDocument below supplies the raw fragments.
            iXml = Serialiser.Deserialise<DeviceSettingsV1>(aDeviceSettingsXml);

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(aDeviceSettingsXml);

            // The firmware node must exist, since OuterXml is read without a null check; xover and
            // eq are optional and leave their properties null when absent.
            var firmwareXml = xmlDoc.SelectSingleNode("/DeviceSettings/info/firmware");
            // reformat XML to conform to firmware schema
            FirmwareXml = "<info>" + firmwareXml.OuterXml + "</info>";

            var xoverXml = xmlDoc.SelectSingleNode("/DeviceSettings/info/xover");
            if (xoverXml != null)
            {
                CrossoverXml = xoverXml.OuterXml;
            }

            var eqXml = xmlDoc.SelectSingleNode("/DeviceSettings/info/eq");
            if (eqXml != null)
            {
                EqXml = eqXml.OuterXml;
            }
		}

        public string Id { get { return iXml.Id; } }
        public DeviceSettingsV1.Entity[] Hardware { get { return iXml.Info.Entities; } }
        public DeviceSettingsV1.Bitstream Bitstream { get { return iXml.Info.Bitstream; } }

        public string FirmwareXml { get; private set; }
        public string CrossoverXml { get; private set; }
        public string EqXml { get; private set; }

        private DeviceSettingsV1 iXml;
    }

    public static class DeviceSettingsExtensions
    {
        public static string PcasNumber(this DeviceSettingsV1.Entity aEntity)
        {
            // Anchored at the start, so "1234abc" yields "1234" and a Pcas with no leading digit
            // yields an empty string.
            var match = System.Text.RegularExpressions.Regex.Match(aEntity.Pcas, "^[0-9]+");
            return match.Value;
        }
    }
}
