/*
 * Stand-in for the Exakt engine compiler, the outside assembly the compatibility feed serves as a
 * "compiler" artifact and the program loads by reflection (007 Compiler.cs: type
 * Peldevio.ossExaktEngine.Compiler, Version, CompileSpeakerDesign, CompileFlatEq, CompileEq). It
 * computes no filters: each blob is the XML a speaker stores for that bank, made from the inputs,
 * with the SHA-256 of all the inputs as its digest. Coefficients: <xover> holding the
 * configuration (its Measurements taken from the measurement XMLs' SerialNumber and LastUpdate, empty without them);
 * EQ: <eq> holding the time it was made (<info><date>), the optimisation and its configuration;
 * flat EQ: an empty <eq>.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Peldevio.ossExaktEngine
{
    public class Compiler
    {
        /// <summary>
        /// The interface version: 3 takes the configuration as a ConfigurationV3, 2 as a
        /// ConfigurationV2, 1 as build-artifacts XML; any of them is accepted here.
        /// </summary>
        public uint Version
        {
            get { return 3; }
        }

        public byte[] CompileSpeakerDesign(string aFirmwareXml, string aSpeakerDesignXml, string[] aMeasurementXmls, string[] aMeasurementXmlRootPaths, object aConfiguration)
        {
            var doc = new XmlDocument();
            doc.LoadXml(aConfiguration as string ?? Serialise(aConfiguration));
            if (doc.DocumentElement.Name == "Configuration")
            {
                var measurements = (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("Measurements"));
                foreach (string xml in aMeasurementXmls ?? new string[0])
                {
                    var device = new XmlDocument();
                    device.LoadXml(xml);
                    var measurement = measurements.AppendChild(doc.CreateElement("Measurement"));
                    foreach (string name in new[] { "SerialNumber", "LastUpdate" })
                    {
                        measurement.AppendChild(doc.CreateElement(name == "LastUpdate" ? "Date" : name)).InnerText = device.DocumentElement[name].InnerText;
                    }
                }
            }
            return Blob("xover", doc.DocumentElement.OuterXml, aFirmwareXml, aSpeakerDesignXml, String.Concat(aMeasurementXmls ?? new string[0]), String.Concat(aMeasurementXmlRootPaths ?? new string[0]));
        }

        public byte[] CompileFlatEq(string aFirmwareXml)
        {
            return Blob("eq", String.Empty, aFirmwareXml);
        }

        public byte[] CompileEq(string[] aEqInputs, string aFirmwareXml, string aSpeakerDesignXml, string aOptimisationXml, string aConfigurationXml)
        {
            // The EQ carries the time it was made, as the speaker reports it.
            DateTime now = DateTime.Now;
            string info = String.Format("<info><date><year>{0}</year><month>{1}</month><day>{2}</day><hour>{3}</hour><min>{4}</min><sec>{5}</sec></date></info>",
                now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
            return Blob("eq", info + Element(aOptimisationXml) + Element(aConfigurationXml), String.Concat(aEqInputs ?? new string[0]), aFirmwareXml, aSpeakerDesignXml);
        }

        private static byte[] Blob(string aName, string aContent, params string[] aOtherInputs)
        {
            byte[] inputs = Encoding.UTF8.GetBytes(String.Join("\0", new[] { aName, aContent }.Concat(aOtherInputs.Select(i => i ?? String.Empty))));
            string digest = String.Concat(SHA256.Create().ComputeHash(inputs).Select(b => b.ToString("x2")));
            return Encoding.UTF8.GetBytes("<" + aName + " digest=\"" + digest + "\">" + aContent + "</" + aName + ">");
        }

        // An XML document's element without its declaration; nothing for none.
        private static string Element(string aXml)
        {
            if (String.IsNullOrEmpty(aXml))
            {
                return String.Empty;
            }
            var doc = new XmlDocument();
            doc.LoadXml(aXml);
            return doc.DocumentElement.OuterXml;
        }

        private static string Serialise(object aObject)
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(String.Empty, String.Empty);
            using (var writer = new StringWriter())
            {
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    new XmlSerializer(aObject.GetType()).Serialize(xml, aObject, namespaces);
                }
                return writer.ToString();
            }
        }
    }
}
