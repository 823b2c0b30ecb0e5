/*
 * The application's identity (from the assembly's attributes), its folders, log and preferences.
 * Its data folder holds the settings file, the log and the caches; tests give it a temporary one.
 */
using System;
using System.IO;
using System.Reflection;
using CyreTro.Os.App;
using CyreTro.Xen;
using ohLog;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Application identity, folders, log, preferences and updater; the constructor builds them in
    /// order and Dispose releases them.
    /// </summary>
    public class AppKonfig : IApp
    {
        /// <summary>
        /// Set by the most recent constructor and cleared by Dispose, so it is null after Dispose.
        /// </summary>
        public static AppKonfig Instance { get; private set; }

        private readonly Assembly iAssembly;
        private readonly LogSingleFileAppender iLogAppender;

        public AppKonfig(string aDataPath)
        {
            // Assigned before anything else, so Instance already refers to this object while the
            // rest of the constructor runs, even if a later step throws.
            Instance = this;
            iAssembly = typeof(AppKonfig).Assembly;
            DataPath = aDataPath;
            AppPath = AppDomain.CurrentDomain.BaseDirectory;
            // Made before any storage is pointed at it; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(DataPath);
            AppFolder.LocalApplicationStorage = DataPath;

            var appenders = new AppenderHandler();
            // The log file is named after the product, e.g. product "Konfig" gives "Konfig.log".
            iLogAppender = new LogSingleFileAppender("Logs", Name + ".log", 1000);
            appenders.Add(iLogAppender);
            AppLog = new Log(appenders);
            Preferences = new Preferences(new evtaFen.Settings(AppLog, String.Empty, "Preferences.json"));
            Migrator = new Migrator();
            // Built last, because the AutoUpdater constructor reads Name, Version, Family,
            // Preferences and DataPath from this object.
            AutoUpdater = new AutoUpdater(this);
        }

        // The data folder of a normal start: the user's local application data.
        public static string DefaultDataPath
        {
            // The local application data folder with Peldevio\Konfig below it; the constructor
            // creates it if missing.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldevio", "Konfig"); }
        }

        /// <summary>
        /// Each of these reads the assembly attribute at every access and needs that attribute to
        /// be present.
        /// </summary>
        public string Name { get { return iAssembly.GetCustomAttribute<AssemblyProductAttribute>().Product; } }
        public string Company { get { return iAssembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company; } }
        public string Copyright { get { return iAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright; } }
        public string Version { get { return iAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion; } }
        /// <summary>
        /// The assembly's major version appended, e.g. version 3.x gives "Konfig3".
        /// </summary>
        public string Family { get { return "Konfig" + iAssembly.GetName().Version.Major; } }
        public EReleaseQuality ReleaseQuality { get { return EReleaseQuality.eReleaseQualityStable; } }

        public string NamePlusQuality()
        {
            // ReleaseQuality is fixed at stable, so this returns Name; a quality such as
            // eReleaseQualityBeta would give Name followed by " (Beta)".
            return (ReleaseQuality == EReleaseQuality.eReleaseQualityStable) ? Name : Name + " (" + ReleaseQuality.ToString().Substring("eReleaseQuality".Length) + ")";
        }

        public string AppPath { get; private set; }
        public string DataPath { get; private set; }
        public ILog AppLog { get; private set; }
        public Preferences Preferences { get; private set; }
        public IAutoUpdater AutoUpdater { get; private set; }
        public Migrator Migrator { get; private set; }

        public void Sleep()
        {
            AppLog.Write("Sleep");
            // Flushes the log file so entries up to the sleep are written out.
            iLogAppender.Flush();
        }

        public void Wake()
        {
            AppLog.Write("Wake");
        }

        public void Dispose()
        {
            // The updater and preferences are released before the log appender, and Instance is
            // cleared last.
            AutoUpdater.Dispose();
            Preferences.Dispose();
            iLogAppender.Dispose();
            Instance = null;
        }
    }
}
