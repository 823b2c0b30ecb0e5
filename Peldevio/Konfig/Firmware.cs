/*
 * Holds one firmware release's details for a given variant as read-only values. They are copied
 * once from a parsed release record and nothing changes them after construction.
 */
using System;


namespace Peldevio.Konfig
{
    public class Firmware
    {
        /// <summary>
        /// Copies each field straight from aReleaseJson without checks, so null or empty strings in
        /// the record pass through unchanged. aVariant is supplied separately because it is not
        /// read from the record.
        /// </summary>
        public Firmware(VersionInfoJson.ReleaseJson aReleaseJson, string aVariant)
        {
            Variant = aVariant;
            Version = aReleaseJson.Version;
            MinKonfigVersion = aReleaseJson.MinKonfigVersion;
            Uri = aReleaseJson.Uri;
            // The record's quality is reduced to one flag: Stable gives true, and every other
            // quality gives false.
            IsStable = aReleaseJson.Quality() == VersionInfo.EUpdateType.Stable;
            ReleaseNotesUri = aReleaseJson.ReleaseNotesUri;
            PrivacyVersion = aReleaseJson.PrivacyVersion;
            PrivacyUri = aReleaseJson.PrivacyUri;
            LicenseUri = aReleaseJson.LicenseUri;
            ExaktLink = aReleaseJson.ExaktLink;
        }

        public string Variant
        {
            get;
            private set;
        }

        public string Version
        {
            get;
            private set;
        }
        
        public string MinKonfigVersion
        {
            get;
            private set;
        }
        
        public string Uri
        {
            get;
            private set;
        }
		
		public bool IsStable
        {
            get;
            private set;
        }
        
        public string ReleaseNotesUri
        {
            get;
            private set;
        }

        public uint PrivacyVersion
        {
            get;
            private set;
        }

        public string PrivacyUri
        {
            get;
            private set;
        }

        public string LicenseUri
        {
            get;
            private set;
        }

        public string ExaktLink
        {
            get;
            private set;
        }
    }
}
