/*
 * Downloads the measurement XML for one speaker from a web service, building the address from the
 * room configuration's speaker type and the serial number, then reads the serial number and last
 * update time from it. Web failures become one of two exception types depending on whether the
 * server answered.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Thrown when the server gave an HTTP response, treated as a bad serial number.
    /// </summary>
    public class ExaktMeasurementsInvalidException : Exception
    {
        public ExaktMeasurementsInvalidException(Exception aException, string aSerialNumber) : base("Invalid speaker serial number " + aSerialNumber, aException) { }
    }

    public class ExaktMeasurementsFailedException : Exception
    {
        public ExaktMeasurementsFailedException(Exception aException, string aSerialNumber) : base("Failed to get speaker measurements for " + aSerialNumber, aException) { }
    }

    public class ExaktMeasurements : IExaktMeasurements
    {
        public ExaktMeasurements(RoomConfiguration aRoomConfiguration, string aSerialNumber)
        {
            try
            {
                // work out version

                uint version = aRoomConfiguration.MeasurementVersion();

                // work out url

                string uriPattern;

                // Versions 3 and 4 share one address pattern and are both passed on as 4; anything
                // else throws NotSupportedException, which is not caught below and reaches the
                // caller unwrapped.
                if (version == 4 || version == 3)
                {
                    // The environment variable KONFIG_MEASUREMENTS_URI replaces this address.
                    uriPattern = Environment.GetEnvironmentVariable("KONFIG_MEASUREMENTS_URI") ?? "https://cloud.measurements.example/device-measurements/{0}/{1}/{2}";
                    version = 4;
                }
                else
                {
                    throw new NotSupportedException();
                }

                SpeakerTypeId id = aRoomConfiguration.SpeakerTypeId();
                // Placeholders take the manufacturer id, model id and serial number in that order.
                string uri = String.Format(uriPattern, id.ManufacturerId, id.ModelId, aSerialNumber);

                // download the file

                MeasurementXml = new MeasurementXml(new Uri(uri), version);

                // extract some reference information

                MeasurementData data = Serialiser.Deserialise<MeasurementData>(MeasurementXml.Xml);

                SerialNumber = data.SerialNumber;
                LastUpdate = data.LastUpdate;
            }
            catch (WebException e)
            {
                // A WebException carrying an HttpWebResponse means the server replied with an
                // error status; without one, the request never got an answer.
                if (e.Response is HttpWebResponse)
                    throw new ExaktMeasurementsInvalidException(e, aSerialNumber);
                else
                    throw new ExaktMeasurementsFailedException(e, aSerialNumber);
            }
        }

        public string SerialNumber { get; private set; }
        public IMeasurementXml MeasurementXml { get; private set; }
        public DateTime LastUpdate { get; private set; }
    }

    /// <summary>
    /// Maps the root Device element of the downloaded XML; only SerialNumber and LastUpdate are
    /// read by the constructor above.
    /// </summary>
    [XmlRoot("Device")]
    public class MeasurementData
    {
        /// <summary>
        /// Adds xsi and xsd prefixes used when an instance is serialised.
        /// </summary>
        public MeasurementData()
        {
            xmlns.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            xmlns.Add("xsd", "http://www.w3.org/2001/XMLSchema");
        }

        [XmlNamespaceDeclarations]
        public XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces();

        [XmlElement("SerialNumber")]
        public string SerialNumber { get; set; }

        [XmlElement("RootProductName")]
        public string RootProductName { get; set; }

        [XmlElement("Cut6DbBass")]
        public bool Cut6DbBass { get; set; }

        [XmlElement("LastUpdate")]
        public DateTime LastUpdate { get; set; }
    }
}
