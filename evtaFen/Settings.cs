/*
 * Keeps key/value settings in an in-memory dictionary and persists them as JSON in a file under
 * local application storage. The constructor opens or creates that file, loads it, and then hands
 * Flush to a moderator. Each AddOrUpdateValue reserializes the whole dictionary into a cached JSON
 * string, marks it dirty and signals the moderator. Flush later writes that cached string to disk.
 * Reads convert stored values to the requested type or fall back to the caller's default, and
 * Dispose flushes pending changes before disposing the moderator.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyreTro.Os.App;
using ohLog;
using ohLog.Interfaces;
using ohLog.Helpers.Moderator;
using CyreTro.Xen;
using CyreTro.Xen.Storage;

namespace evtaFen
{
    public interface ISettings
    {
        string ToJson { get; }
        T GetValueOrDefault<T>(string aKey, T aDefault);
        void AddOrUpdateValue<T>(string aKey, T aValue);
    }

    public class Settings : ISettings, IDisposable
    {
        /// <summary>
        /// Passed to the moderator as its timeout, in milliseconds.
        /// </summary>
        internal const uint kModeratorTimeoutMilliseconds = 250;
        private const string kDefaultSettingsFilename = "settings.json";
        /// <summary>
        /// An empty folder name makes CreateSettingsFile put the file directly in the storage root.
        /// </summary>
        private const string kDefaultSettingsFolder = "";

        private IDictionary<string, object> iSettings;
        /// <summary>
        /// Latest serialized form of iSettings; ToJson returns it and Flush writes it.
        /// </summary>
        private string iJsonOutput;
        private ILog iLog;
        private CyreTro.Xen.IFile iFile;
        private object iSettingsLock;

        private IModerator iModerator;
        /// <summary>
        /// Set by Save and cleared by Flush under the lock, so a flush with no new changes skips
        /// the file write.
        /// </summary>
        private bool iDirty;

        #region object lifetime methods
        public Settings(ILog aLog, string aFolder, string aFile)
        {
            iSettingsLock = new object();
            iSettings = new Dictionary<string, object>();
            iLog = aLog;
            // Blocks until the file is opened or created; a failure here is thrown from the
            // constructor as an AggregateException.
            iFile = Task.Run(() => CreateSettingsFile(aFolder, aFile)).Result;
            Load();
            iModerator = new ModeratorWaitUntilQuiet(kModeratorTimeoutMilliseconds, Flush);
        }
        public Settings(ILog aLog) : this(aLog, kDefaultSettingsFolder, kDefaultSettingsFilename) { }
        #endregion object lifetime methods

        #region Setting Access methods
        public T GetValueOrDefault<T>(string aKey, T aDefault)
        {
            lock (iSettingsLock)
            {
                if (iSettings.ContainsKey(aKey))
                {
                    var value = iSettings[aKey];

                    // After a reload, Json.NET returns whole numbers stored as object as long, so
                    // a saved int 5 fails this test and Convert.ChangeType turns it back into int
                    // 5.
                    if (value is T)
                        return (T)value;
                    try
                    {
                        return (T)Convert.ChangeType(value, typeof(T));
                    }
                    catch (InvalidCastException)
                    {
                        try
                        {
                            // Reached for enums: converting long 2 to an enum type throws
                            // InvalidCastException, and Enum.ToObject gives the member with value
                            // 2; a non-enum T throws ArgumentException here, so the default is
                            // returned.
                            return (T)Enum.ToObject(typeof(T), value);
                        }
                        catch (ArgumentException)
                        {
                            return aDefault;
                        }
                    }
                }
                return aDefault;
            }
        }

        public void AddOrUpdateValue<T>(string aKey, T aValue)
        {
            lock (iSettingsLock)
            {
                iSettings[aKey] = aValue;
                // Save takes the same lock again, which works because C# locks are reentrant on
                // the same thread.
                Save();
            }
        }
        #endregion Setting Access methods

        #region Serialization methods
        public string ToJson
        {
            get
            {
                lock (iSettingsLock)
                {
                    return iJsonOutput;
                }
            }
        }

        internal void Load()
        {
            lock (iSettingsLock)
            {
                try
                {
                    iJsonOutput = Task.Run(() => iFile.ReadAllTextAsync()).Result;

                    // A newly created file is empty and yields an empty dictionary.
                    if (iJsonOutput != string.Empty)
                    {
                        var settings = new JsonSerializerSettings
                        {
                            TypeNameHandling = TypeNameHandling.Auto
                        };
                        // TypeNameHandling.Auto adds $type only where a value's runtime type
                        // differs from object, so custom classes round-trip while primitives stay
                        // untagged.
                        iSettings = JsonConvert.DeserializeObject<Dictionary<string, object>>(iJsonOutput, settings);
                    }
                    else
                    {
                        iSettings = new Dictionary<string, object>();
                    }
                }
                catch (AggregateException ae)
                {
                    // Returning true marks every inner exception handled, so nothing is rethrown;
                    // iSettings and iJsonOutput keep their earlier values.
                    ae.Handle(e =>
                    {
                        return (true);
                    });
                    iLog.Write("Settings failed to load:", ae.GetBaseException());
                }
                catch (JsonException e)
                {
                    iLog.Write("Settings failed to deserialize:", e);
                }
            }
        }

        private void Save()
        {
            lock (iSettingsLock)
            {
                try
                {
                    var settings = new JsonSerializerSettings
                    {
                        TypeNameHandling = TypeNameHandling.Auto,
                        Formatting = Formatting.Indented
                    };
                    // The whole dictionary is reserialized on every single change.
                    iJsonOutput = JsonConvert.SerializeObject(iSettings, settings);
                    iDirty = true;

                    // Inform the moderator we're dirty and have a flush pending.
                    // The moderator will invoke our preset callback when quiescent.
                    iModerator.Signal();
                }
                catch (JsonException e)
                {
                    iLog.Write("Settings failed to serialize:" + e);
                }
            }
        }

        private void Flush()
        {
            // Takes a snapshot under the lock and writes outside it, so setters are not blocked
            // during file I/O; a Save made during the write sets iDirty again and signals again.
            string jsonToFlush = string.Empty;
            bool dirty = false;

            lock (iSettingsLock)
            {
                // We first save the current json and dirty state to local
                jsonToFlush = iJsonOutput;
                // We now reset the dirty state
                dirty = iDirty;
                iDirty = false;
            }
            if (dirty)
            {
                try
                {
                    // Waits for the write to finish on the thread that called Flush.
                    Task.Run(() => iFile.WriteAllTextAsync(jsonToFlush)).Wait();
                }
                catch (AggregateException ae)
                {
                    ae.Handle(e =>
                    {
                        return (true);
                    });
                    iLog.Write("Settings failed to write to file:", ae.GetBaseException());
                }
            }
        }
        #endregion Serialization methods

        #region file methods
        private async Task<CyreTro.Xen.IFile> CreateSettingsFile(string aFolderName, string aFilename)
        {
            var folder = await (new FileSystem()).CreateLocalApplicationStorage();

            if (!string.IsNullOrEmpty(aFolderName))
            {
                // Each path segment is opened or created in turn, so "a/b" creates b inside a.
                foreach (var part in aFolderName.Split(PCLPath.DirectorySeparatorChar))
                {
                    folder = await folder.CreateFolderAsync(part, EFileSystemCollisionOption.OpenIfExists);
                }
            }

            // OpenIfExists keeps an existing settings file, so saved values survive restarts.
            return await folder.CreateFileAsync(aFilename, EFileSystemCollisionOption.OpenIfExists);
        }

        #endregion file methods

        #region Dispose
        public void Dispose()
        {
            // Flushes synchronously before the moderator is disposed, so a change still waiting on
            // the moderator is written.
            Flush();
            iModerator.Dispose();
        }
        #endregion
    }
}
