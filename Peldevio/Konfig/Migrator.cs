/*
 * Moves settings from the older Konfig folder under local application data into the current
 * preferences and data path, once: a MIGRATED marker file in the old folder stops later runs.
 * Preferences, optimisation settings and the file cache are each migrated in their own try block,
 * so one failure doesn't stop the rest, and the marker is written afterwards regardless. Every
 * failure is logged, and all but the file cache one are also kept in exception properties for the
 * caller to report.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using Peldevio.ossExaktXml;
using ohLog;


namespace Peldevio.Konfig
{

    public class Migrator
    {
        /// <summary>
        /// Mirrors the old options file: a Dictionary root holding Entry elements that each carry a
        /// Key and a Value.
        /// </summary>
        [XmlRoot("Dictionary")]
        public class OptionsXml
        {
            [XmlElement("Entry")]
            public Entry[] Entries { get; set; }

            public string GetString( string aKey, string aDefault )
            {
                // If keys repeat, the first matching entry wins; a missing key returns aDefault.
                Entry e = Entries.FirstOrDefault( x => x.Key == aKey );
                return ( e == null ? aDefault : e.Value );
            }

            public bool GetBool( string aKey, bool aDefault )
            {
                Entry e = Entries.FirstOrDefault( x => x.Key == aKey );
                bool value;
                // An unparsable value also falls back to the default: "True" or "false" parse, but
                // "yes" or "1" give aDefault.
                return ( e == null || !bool.TryParse( e.Value, out value ) ? aDefault : value );
            }

            public uint GetUint( string aKey, uint aDefault )
            {
                Entry e = Entries.FirstOrDefault( x => x.Key == aKey );
                uint value;
                // Likewise "42" gives 42, while "-1" or "abc" give aDefault.
                return ( e == null || !uint.TryParse( e.Value, out value ) ? aDefault : value );
            }

            public class Entry
            {
                public string Key { get; set; }
                public string Value { get; set; }
            }
        }

        
        public Migrator()
        {
            MigrationPerformed = false;
            PreferencesException = null;
            OptimisationSettingsException = null;
            MigratedFileException = null;
            MigrationShown = false;
        }

        /// <summary>
        /// True once Migrate finds the old folder without a marker, even if every step then fails.
        /// </summary>
        public bool MigrationPerformed { get; private set; }
        public Exception PreferencesException { get; private set; }
        public Exception OptimisationSettingsException { get; private set; }
        public Exception MigratedFileException { get; private set; }
        /// <summary>
        /// Set by the caller; Migrate never changes it.
        /// </summary>
        public bool MigrationShown { get; set; }

        public void Migrate( string aNewDataPath, Preferences aPreferences, ILog aLog )
        {
            if( !Directory.Exists( OldDataPath ) )
            {
                return;
            }

            string migratedFile = Path.Combine( OldDataPath, "MIGRATED" );
            if( File.Exists( migratedFile ) )
            {
                return;
            }

            // Set before any step runs, so the flag reports that a migration was attempted.
            MigrationPerformed = true;
            try
            {
                // migrate preferences
                string optionsFile = Path.Combine( OldDataPath, "Options.xml" );
                if( File.Exists( optionsFile ) )
                {
                    OptionsXml options = Serialiser.Deserialise< OptionsXml >( File.ReadAllText( optionsFile ) );
                    // Keys absent from the old file fall back to these defaults:
                    // AppCheckForUpdates to true, and the rest to false, 0 or empty.
                    aPreferences.FirmwareBeta                = options.GetBool( "konfig.firmwarebeta", false );
                    aPreferences.Network                     = options.GetUint( "konfig.network", 0 );
                    aPreferences.SelectedProductUdn          = options.GetString( "konfig.selectedproductudn", string.Empty );
                    aPreferences.ExaktFeed                   = options.GetString( "konfig.exaktfeed", string.Empty );
                    aPreferences.AssetFeed                   = options.GetString( "konfig.assetfeed", string.Empty );
                    aPreferences.DeviceFeed                  = options.GetString( "konfig.devicefeed", string.Empty );
                    aPreferences.AppFeed                     = options.GetString( "konfig.appfeed", string.Empty );
                    aPreferences.MasterFeed                  = options.GetString( "konfig.masterfeed", string.Empty );
                    aPreferences.OptimisationUiSettings      = options.GetString( "konfig.optimisationuisettings", string.Empty );
                    aPreferences.AppCheckForUpdates          = options.GetBool( "autoupdate", true );
                    aPreferences.AppBeta                     = options.GetBool( "beta", false );

                    string installId = options.GetString( "konfig.installId", string.Empty );
                    // An empty or missing install id leaves the current one untouched.
                    if( !string.IsNullOrEmpty( installId ) )
                    {
                        aPreferences.MigrateInstallId( installId );
                    }
                }
            }
            catch( Exception e )
            {
                PreferencesException = e;
                aLog.Write( "Preferences migration failed: " + e.ToString() );
            }

            // migrate optimisation settings
            try
            {
                CopyDirectory
                (
                    Path.Combine( OldDataPath, "OptimisationSettings" ), 
                    Path.Combine( aNewDataPath, "OptimisationSettings" )
                );
            }
            catch( Exception e )
            {
                OptimisationSettingsException = e;
                aLog.Write( "Optimisation settings migration failed: " + e.ToString() );
            }

            // migrate file cache
            try
            {
                CopyDirectory( Path.Combine( OldDataPath, "FileCache" ), Path.Combine( aNewDataPath, "FileCache" ) );
            }
            catch( Exception e )
            {
                // A file cache failure is only logged; no exception property records it.
                aLog.Write( "File cache migration failed: " + e.ToString() );
            }

            // write migration file
            try
            {
                // Written even when earlier steps failed, so a partial migration is not retried on
                // the next start; if this write fails, the next run migrates again.
                File.WriteAllText( migratedFile, "Data migrated on " + DateTime.Now );
            }
            catch( Exception e )
            {
                MigratedFileException = e;
                aLog.Write( "Writing migration file failed: " + e.ToString() );
            }
        }

        /// <summary>
        /// Recursive copy that overwrites same-named files, e.g. Old/OptimisationSettings/a/b.xml
        /// lands at New/OptimisationSettings/a/b.xml; a missing source folder is a no-op rather
        /// than an error.
        /// </summary>
        private void CopyDirectory( string aSrc, string aDest )
        {
            DirectoryInfo srcDir = new DirectoryInfo( aSrc );
            if( !srcDir.Exists )
            {
                return;
            }

            if( !Directory.Exists( aDest ) )
            {
                Directory.CreateDirectory( aDest );
            }

            foreach( FileInfo file in srcDir.GetFiles() )
            {
                string newFile = Path.Combine( aDest, file.Name );
                file.CopyTo( newFile, true );
            }

            foreach( DirectoryInfo srcSubDir in srcDir.GetDirectories() )
            {
                string newSubDir = Path.Combine( aDest, srcSubDir.Name );
                CopyDirectory( srcSubDir.FullName, newSubDir );
            }
        }

        /// <summary>
        /// Recomputed on each read from the current user's local application data folder.
        /// </summary>
        public string OldDataPath
        {
            get
            {
                return Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "Konfig" );
            }
        }
    }

}
