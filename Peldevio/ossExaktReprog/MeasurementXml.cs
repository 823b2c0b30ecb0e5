/*
 * Loads measurement XML as a string, either from an HTTP resource that asks for a versioned media
 * type or from a local file, and records the root path it came from.
 */
using System;
using System.IO;
using System.Net;

namespace Peldevio.ossExaktReprog
{
    public class MeasurementXml : IMeasurementXml
    {
        public MeasurementXml(Uri aUri, UInt32 aVersion)
        {
            var request = (HttpWebRequest)WebRequest.Create(aUri);
            // The requested version travels as a parameter of the Accept media type, so version 2
            // sends "...+xml; version=2".
            request.Accept = "application/vnd.peldevio.device-measurements+xml; version="+aVersion;
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
            {
                Xml = reader.ReadToEnd();
            }
            // For the HTTP source RootPath is the full URI, not a directory.
            RootPath = aUri.AbsoluteUri;
        }

        public MeasurementXml(string aFilename)
        {
            Xml = System.Text.Encoding.UTF8.GetString(System.IO.File.ReadAllBytes(aFilename));
            // For the file source RootPath is the absolute directory containing the file.
            RootPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(aFilename));
        }

        public string Xml { get; private set; }
        public string RootPath { get; private set; }
    }
}
