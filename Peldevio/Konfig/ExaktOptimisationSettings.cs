/*
 * Keeps a folder of saved optimisation settings, one XML file per setting named after its Guid,
 * and mirrors them in a list kept newest first. ExaktOptimisationSetting reads and writes one
 * file. ExaktOptimisationSettingsManager loads the folder at start-up, saves and deletes settings,
 * and moves files in and out of zip archives. Save, both Deletes and Import change the folder and
 * the list together and then raise SettingsChanged; Save and Import re-sort the list first. The
 * Json extension summarises a setting's metadata without its Setting markup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using CyreTro.Xapp;


namespace Peldevio.Konfig
{
    public static class ExaktOptimisationSettingExtensions
    {
        public static JsonObject Json(this IExaktOptimisationSetting aSetting)
        {
            JsonObject json = new JsonObject();
            json.Add("id", new JsonValueString(aSetting.Id.ToString()));
            json.Add("date", new JsonValueString(aSetting.Date.ToString("dd/MM/yy H:mm:ss")));
            json.Add("room", new JsonValueString(aSetting.Room));
            json.Add("description", new JsonValueString(aSetting.Description));
            json.Add("hardware", new JsonValueString(aSetting.Hardware));
            return json;
        }
    }

    class ExaktOptimisationSetting : IExaktOptimisationSetting
    {
        /// <summary>
        /// Compared as a string, so a file marked 1.00 is rejected.
        /// </summary>
        private const string kVersion = "1.0";

        /// <summary>
        /// A version other than kVersion throws NotSupportedException before any parsing. Id, Date,
        /// Room, Hardware and Setting are required: a missing node fails on InnerText, and bad text
        /// fails in Guid.Parse or ParseExact. Description may be absent because Save writes an
        /// empty description as an element with no text node.
        /// </summary>
        public ExaktOptimisationSetting(string aFilename)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(aFilename);
            XmlNode versionNode = doc.SelectSingleNode("/OptimisationSetting/@version");
            // Marks a file that has no version attribute: its parse errors are reported as
            // unsupported, and a successful parse rewrites it in the current format.
            bool write = false;
            if (versionNode != null)
            {
                if (versionNode.Value != kVersion)
                {
                    throw new NotSupportedException(String.Format("Setting file version {0} is not supported", versionNode.Value));
                }
            }
            else
            {
                write = true;
            }
            try
            {
                XmlNode idNode = doc.SelectSingleNode("/OptimisationSetting/Id/text()");
                iId = Guid.Parse(idNode.InnerText);
                XmlNode dateNode = doc.SelectSingleNode("/OptimisationSetting/Date/text()");
                // Uses the invariant culture and the exact pattern that Save writes, so any other
                // layout throws.
                iDate = DateTime.ParseExact(dateNode.InnerText, "dd/MM/yy H:mm:ss", CultureInfo.InvariantCulture);
                XmlNode roomNode = doc.SelectSingleNode("/OptimisationSetting/Room/text()");
                iRoom = roomNode.InnerText;
                XmlNode descriptionNode = doc.SelectSingleNode("/OptimisationSetting/Description/text()");
                if (descriptionNode != null)
                {
                    iDescription = descriptionNode.InnerText;
                }
                else
                {
                    iDescription = string.Empty;
                }
                XmlNode hardwareNode = doc.SelectSingleNode("/OptimisationSetting/Hardware/text()");
                iHardware = hardwareNode.InnerText;
                XmlNode settingNode = doc.SelectSingleNode("/OptimisationSetting/Setting");
                // Kept as raw markup, the counterpart of Save assigning it back through InnerXml.
                iSetting = settingNode.InnerXml;
            }
            catch (Exception)
            {
                if (write)
                {
                    throw new NotSupportedException("Setting file has no version information");
                }
                else
                {
                    throw;
                }
            }
            if (write)
            {
                // Writes Id.xml next to the original, overwriting it when the original already has
                // that name.
                Save(Path.GetDirectoryName(aFilename));
                // The rewritten file is named after the Id: a file of another name goes.
                if (Path.GetFileName(aFilename) != Id.ToString() + ".xml")
                {
                    File.Delete(aFilename);
                }
            }
        }

        /// <summary>
        /// Exists only in memory, with a fresh Guid and the local time, until Save writes it.
        /// </summary>
        public ExaktOptimisationSetting(string aRoom, string aDescription, string aHardware, string aSetting)
        {
            iId = System.Guid.NewGuid();
            iDate = DateTime.Now;
            iRoom = aRoom;
            iDescription = aDescription;
            iHardware = aHardware;
            iSetting = aSetting;
        }

        public Guid Id { get { return iId; } }
        public DateTime Date { get { return iDate; } }
        public string Room { get { return iRoom; } }
        public string Description { get { return iDescription; } }
        public string Hardware { get { return iHardware; } }
        public string Setting { get { return iSetting; } }

        /// <summary>
        /// Writes Id.xml into aDirectory, replacing any file of that name. Setting is inserted as
        /// markup, so it must be a well-formed XML fragment; otherwise the InnerXml assignment
        /// throws before anything is written.
        /// </summary>
        public void Save(string aDirectory)
        {
            XmlDocument doc = new XmlDocument();
            // Create the root element <OptimisationSetting version="...">
            XmlElement root = doc.CreateElement("OptimisationSetting");
            root.SetAttribute("version", kVersion);
            var elemId = doc.CreateElement("Id");
            elemId.AppendChild(doc.CreateTextNode(this.Id.ToString()));
            root.AppendChild(elemId);
            var elemDate = doc.CreateElement("Date");
            elemDate.AppendChild(doc.CreateTextNode(this.Date.ToString("dd/MM/yy H:mm:ss", CultureInfo.InvariantCulture)));
            root.AppendChild(elemDate);
            var elemRoom = doc.CreateElement("Room");
            elemRoom.AppendChild(doc.CreateTextNode(this.Room));
            root.AppendChild(elemRoom);
            var elemDescription = doc.CreateElement("Description");
            elemDescription.AppendChild(doc.CreateTextNode(this.Description));
            root.AppendChild(elemDescription);
            var elemHardware = doc.CreateElement("Hardware");
            elemHardware.AppendChild(doc.CreateTextNode(this.Hardware));
            root.AppendChild(elemHardware);
            var elemSetting = doc.CreateElement("Setting");
            elemSetting.InnerXml = this.Setting;
            root.AppendChild(elemSetting);
            // Finally, append the <OptimisationSetting> element to the document
            doc.AppendChild(root);
            doc.Save(Path.Combine(aDirectory, Id.ToString() + ".xml"));
        }

        private readonly Guid iId;
        private readonly DateTime iDate;
        private readonly string iRoom;
        private readonly string iDescription;
        private readonly string iHardware;
        private readonly string iSetting;
    }

    public class ExaktOptimisationSettingsManager : IExaktOptimisationSettingsManager, IDisposable
    {
        /// <summary>
        /// Errors from creating the folder are ignored. Each *.xml file is loaded in turn. A file
        /// that fails to load, such as one with an unsupported version, is skipped and left on
        /// disk, while an unversioned one may be rewritten under its Id.
        /// </summary>
        public ExaktOptimisationSettingsManager(string aApplicationDataPath)
        {
            iOptimisationSettingsPath = Path.Combine(aApplicationDataPath, "OptimisationSettings");

            // Make sure the directory exists
            try
            {
                if (!Directory.Exists(iOptimisationSettingsPath))
                {
                    Directory.CreateDirectory(iOptimisationSettingsPath);
                }
            }
            catch (Exception)
            {
            }

            iSettings = new List<IExaktOptimisationSetting>();
            foreach (string file in Directory.GetFiles(iOptimisationSettingsPath, "*.xml"))
            {
                try
                {
                    iSettings.Add(new ExaktOptimisationSetting(file));
                }
                catch (Exception)
                {
                }
            }
            SortList();
        }

        /// <summary>
        /// Empties the list only; no files are touched.
        /// </summary>
        public void Dispose()
        {
            iSettings.Clear();
        }

        /// <summary>
        /// Returns the live list, so callers see later additions, removals and re-sorting.
        /// </summary>
        public IEnumerable<IExaktOptimisationSetting> Settings { get { return iSettings; } }

        /// <summary>
        /// The setting is added to the list and sorted before its file is written, and subscribers
        /// are told last.
        /// </summary>
        public IExaktOptimisationSetting Save(string aRoom, string aDescription, string aHardware, string aSetting)
        {
            ExaktOptimisationSetting setting = new ExaktOptimisationSetting(aRoom, aDescription, aHardware, aSetting);
            iSettings.Add(setting);
            SortList();
            setting.Save(iOptimisationSettingsPath);
            if (SettingsChanged != null)
            {
                SettingsChanged(this, EventArgs.Empty);
            }
            return setting;
        }

        /// <summary>
        /// SettingsChanged fires even when the file could not be deleted and the setting stayed in
        /// the list.
        /// </summary>
        public void Delete(IExaktOptimisationSetting aSetting)
        {
            DeleteNoEvent(aSetting);
            if (SettingsChanged != null)
            {
                SettingsChanged(this, EventArgs.Empty);
            }
        }
      
        /// <summary>
        /// aId must match Guid.ToString(), the lowercase hyphenated form; First throws
        /// InvalidOperationException when nothing matches.
        /// </summary>
        public void Delete(string aId)
        {
            Delete(iSettings.Where(s => s.Id.ToString() == aId).First());
        }

        /// <summary>
        /// The list entry is removed only after File.Delete returns, so a failed delete changes
        /// nothing. File.Delete does not throw for a missing file, so a setting whose file is
        /// already gone is still removed.
        /// </summary>
        private void DeleteNoEvent(IExaktOptimisationSetting aSetting)
        {
            try
            {
                File.Delete(Path.Combine(iOptimisationSettingsPath, aSetting.Id.ToString() + ".xml"));
                iSettings.Remove(aSetting);
            }
            catch { } // ignore errors - leave the setting where it is
        }

        public event EventHandler<EventArgs> SettingsChanged;

        /// <summary>
        /// Entry paths are cut to their file name, which flattens any folders in the archive. An
        /// entry whose name already exists in the folder is skipped and not counted. Returns the
        /// number of settings added; SettingsChanged is raised even when that number is zero.
        /// </summary>
        public uint Import(string aFilename)
        {
            uint count = 0;
            using (FileStream fs = File.OpenRead(aFilename))
            {
                var zip = new ZipFile(fs);
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile)
                    {
                        continue;
                    }
                    string file = Path.Combine(iOptimisationSettingsPath, Path.GetFileName(entry.Name));
                    try
                    {
                        if (!File.Exists(file))
                        {
                            using (FileStream filestream = File.Create(file))
                            {
                                using (Stream stream = zip.GetInputStream(entry))
                                {
                                    stream.CopyTo(filestream);
                                }
                            }
                            // Loading an unversioned file can rewrite it as Id.xml and delete the
                            // extracted copy, so the file behind the listed setting may not be the
                            // one just created.
                            iSettings.Add(new ExaktOptimisationSetting(file));
                            ++count;
                        }
                    }
                    catch (Exception) // ignore the file if it can't be decoded or saved - it may be a corrupt or alien file
                    {
                        // the file written for it goes too (an existing file is never written)
                        File.Delete(file);
                    }
                }
                zip.Close();
            }

            SortList();

            if (SettingsChanged != null)
            {
                SettingsChanged(this, EventArgs.Empty);
            }

            return count;
        }

        /// <summary>
        /// Creates or overwrites the zip at aFilename with one Id.xml entry per setting whose Id
        /// string is in aIds; ids with no matching setting are ignored. Each file is read from the
        /// folder, so a setting whose file is missing makes File.OpenRead throw.
        /// </summary>
        public uint Export(string aFilename, IEnumerable<string> aIds)
        {
            uint count = 0;
            using (var zipstream = new ZipOutputStream(File.Create(aFilename)))
            {
                zipstream.SetLevel(9);

                foreach (var setting in iSettings.Where(s => aIds.Contains(s.Id.ToString())))
                {
                    var file = Path.Combine(iOptimisationSettingsPath, setting.Id.ToString() + ".xml");

                    // Using GetFileName makes the result compatible with XP
                    var entry = new ZipEntry(Path.GetFileName(file));
                    zipstream.PutNextEntry(entry);

                    byte[] buffer = new byte[4096];
                    using (var fs = File.OpenRead(file))
                    {
                        int sourceBytes;
                        // The final pass reads 0 bytes and writes nothing, ending the loop once
                        // the file is copied.
                        do
                        {
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            zipstream.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                        ++count;
                    }
                }

                zipstream.Finish();
                zipstream.Close();
            }
            return count;
        }

        private void SortList()
        {
            // b is compared to a, so later dates sort first; List.Sort is unstable, so settings
            // with equal dates keep no set order.
            iSettings.Sort(delegate(IExaktOptimisationSetting a, IExaktOptimisationSetting b) { return b.Date.CompareTo(a.Date); });
        }

        private readonly String iOptimisationSettingsPath;
        private readonly List<IExaktOptimisationSetting> iSettings;
    }
}
