/*
 * Sends what a user tells about his speakers to the analytics service. The environment variable
 * KONFIG_ANALYTICS_URI replaces the service's address; it is read at each submission.
 */
using System;
using System.Net;

using Newtonsoft.Json;

namespace Peldevio.Konfig
{
    public static class Analytics
    {
        private const string kDefaultUri = "https://analytics.example/konfig/speakerinfo";

        public class UserSpeakerAdditionalInfoJson
        {
            public string DsSerialNumber { get; set; }
            public string DsFirmwareVersion { get; set; }
            public UserSubmissionJson UserSubmission { get; set; }

            public class UserSubmissionJson
            {
                public string SpeakerVendor { get; set; }
                public string SpeakerType { get; set; }
                public string AdditionalInfo { get; set; }
            }
        }

        /// <summary>Posts the info as JSON to the service address followed by /serial; a failure is logged, not thrown.</summary>
        public static void UserSpeakerAdditionalInfo(string aSerialNumber, UserSpeakerAdditionalInfoJson aInfo)
        {
            string uri = (Environment.GetEnvironmentVariable("KONFIG_ANALYTICS_URI") ?? kDefaultUri).TrimEnd('/') + "/" + Uri.EscapeDataString(aSerialNumber ?? string.Empty);
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(uri, "POST", JsonConvert.SerializeObject(aInfo));
                }
            }
            catch (WebException e)
            {
                UserLog.WriteLine("Analytics.UserSpeakerAdditionalInfo " + uri + ": " + e.Message);
            }
        }
    }
}
