/*
 * Converts objects to and from XML strings with XmlSerializer, building a new serializer for the
 * type on each call.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    public static class Serialiser
    {
        public static string Serialise<T>(T aObj)
        {
            var xXmlSerialiser = new XmlSerializer(typeof(T));

            var xNs = new XmlSerializerNamespaces();
            // Mapping the empty prefix to no namespace stops the serializer adding xsi and xsd
            // namespace declarations to the root element.
            xNs.Add("", "");

            var xStringBuilder = new StringBuilder();

            var xSettings = new XmlWriterSettings();
            // The output starts directly with the root element, with no XML declaration line.
            xSettings.OmitXmlDeclaration = true;

            using (var xWriter = XmlWriter.Create(xStringBuilder, xSettings))
            {
                xXmlSerialiser.Serialize(xWriter, aObj, xNs);
                return xStringBuilder.ToString();
            }
        }

        public static T Deserialise<T>(string aXml)
        {
            var xXmlSerialiser = new XmlSerializer(typeof(T));

            var xSettings = new XmlReaderSettings();
            xSettings.DtdProcessing = DtdProcessing.Ignore;
            // Any DOCTYPE is skipped, and with no resolver, no external resources are fetched
            // while reading.
            xSettings.XmlResolver = null;

            using (TextReader xTextReader = new StringReader(aXml))
            using (var xReader = XmlReader.Create(xTextReader, xSettings))
            {
                return (T )xXmlSerialiser.Deserialize(xReader);
            }
        }


    }
}
