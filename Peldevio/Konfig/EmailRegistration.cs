/*
 * Registers a user's e-mail address for news of a speaker model with the registration service.
 * The environment variable KONFIG_REGISTRATION_URI replaces the service's address; it is read at
 * each registration.
 */
using System;
using System.Net;

using Newtonsoft.Json;

namespace Peldevio.Konfig
{
    public static class EmailRegistration
    {
        private const string kDefaultUri = "https://registration.example/konfig/register";

        /// <summary>Posts {email, manufacturerId, modelId} as JSON; a failure is logged, not thrown.</summary>
        public static void Register(string aEmail, string aManufacturerId, string aModelId)
        {
            string uri = Environment.GetEnvironmentVariable("KONFIG_REGISTRATION_URI") ?? kDefaultUri;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    client.UploadString(uri, "POST", JsonConvert.SerializeObject(new { email = aEmail, manufacturerId = aManufacturerId, modelId = aModelId }));
                }
            }
            catch (WebException e)
            {
                UserLog.WriteLine("EmailRegistration.Register " + uri + ": " + e.Message);
            }
        }
    }
}
