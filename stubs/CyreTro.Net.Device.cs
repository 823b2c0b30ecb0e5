/*
 * Stand-in for the hardware behind the UPnP stand-in (CyreTro.Net.ControlPoint.cs): simulated
 * players and their Exakt speakers, one per XML file in a folder (stubs/devices, copied beside the
 * assembly as devices/; the environment variable KONFIG_DEVICES names another folder; see
 * devices/README.md for the format). The state a file describes is held in memory while the file
 * stays unchanged; the proxies read and change it, and every change is evented to the proxies
 * subscribed to that service. Actions that hand the device a URI fetch it over HTTP (Fetch below)
 * and record the result: a new software version, a new bitstream, stored coefficients or EQ, a
 * playlist track. The Log of each device lists the actions that changed it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

using CyreTro.Net.ControlPoint;
using CyreTro.Net.Device.Providers;

namespace CyreTro.Net.Device
{
    public sealed class SimulatedDevice
    {
        public const string kFolderVariable = "KONFIG_DEVICES";

        private static readonly object sLock = new object();
        private static readonly Dictionary<string, SimulatedDevice> sDevices = new Dictionary<string, SimulatedDevice>();

        /// <summary>Raised when a device appears, goes or reboots.</summary>
        internal static event Action PresenceChanged;

        /// <summary>KONFIG_DEVICES if set, else devices/ beside this assembly, else stubs/devices above it.</summary>
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(kFolderVariable);
                if (!String.IsNullOrEmpty(folder))
                {
                    return Path.GetFullPath(folder);
                }
                var assembly = typeof(SimulatedDevice).Assembly;
                var dir = Path.GetDirectoryName(assembly.CodeBase != null ? new Uri(assembly.CodeBase).LocalPath : assembly.Location);
                var beside = Path.Combine(dir, "devices");
                for (var d = new DirectoryInfo(dir); d != null && !Directory.Exists(beside); d = d.Parent)
                {
                    if (Directory.Exists(Path.Combine(d.FullName, "stubs", "devices")))
                    {
                        return Path.Combine(d.FullName, "stubs", "devices");
                    }
                }
                return beside;
            }
        }

        /// <summary>Reads the folder again: new files become devices, removed or changed files end theirs.</summary>
        internal static void Scan()
        {
            var folder = Folder;
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml") : new string[0];
            var changed = false;
            lock (sLock)
            {
                foreach (var path in sDevices.Keys.ToList())
                {
                    var info = new FileInfo(path);
                    var device = sDevices[path];
                    if (!files.Contains(path) || !info.Exists || info.LastWriteTimeUtc != device.iStamp || info.Length != device.iLength)
                    {
                        lock (device.iLock)
                        {
                            device.iGone = true;
                        }
                        sDevices.Remove(path);
                        changed = true;
                    }
                }
                foreach (var path in files.Where(f => !sDevices.ContainsKey(f)))
                {
                    try
                    {
                        sDevices[path] = Load(path);
                        changed = true;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Simulated device " + path + " not read: " + e.Message);
                    }
                }
            }
            if (changed)
            {
                RaisePresenceChanged();
            }
        }

        internal static List<SimulatedDevice> Present()
        {
            lock (sLock)
            {
                return sDevices.Values.Where(d => !d.iRebooting).OrderBy(d => d.Udn, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>The device with this UDN among the files last read, or null.</summary>
        public static SimulatedDevice Find(string aUdn)
        {
            lock (sLock)
            {
                return sDevices.Values.FirstOrDefault(d => d.Udn == aUdn);
            }
        }

        private static void RaisePresenceChanged()
        {
            var handler = PresenceChanged;
            if (handler != null)
            {
                handler();
            }
        }

        public string Udn { get; private set; }
        public string File { get; private set; }

        /// <summary>One line per action that changed the device, oldest first.</summary>
        public string[] Log
        {
            get { lock (iLock) { return iLog.ToArray(); } }
        }

        internal readonly object iLock = new object();
        internal readonly Dictionary<string, string> iAttributes = new Dictionary<string, string>();
        internal CpDevice iCpDevice;
        private readonly List<CpProxy> iSubscribers = new List<CpProxy>();
        private readonly List<string> iLog = new List<string>();
        private DateTime iStamp;
        private long iLength;
        private bool iGone;
        private bool iRebooting;
        private int iRebootMs;

        // Volkano
        internal string iProductId, iSoftwareVersion, iMacAddress, iUglyName, iBootMode, iPcbNumbers;
        // Product
        internal string iProductAttributes, iProductRoom, iProductName, iProductImageUri, iModelName;
        internal bool iStandby;
        internal uint iSourceIndex;
        // Privacy
        internal uint iPolicyVersion, iPolicyAgreed;
        internal string iPolicyDetails;
        // Exakt
        internal string iExaktVersion, iConnectionStatus, iDeviceList;
        internal readonly Dictionary<string, string> iDeviceSettings = new Dictionary<string, string>();
        private int iBusyMs;
        // Configuration
        internal string iParameterXml;
        // Volume
        internal uint iVolume, iVolumeMax;
        internal bool iMute;
        // Playlist
        internal readonly List<Track> iTracks = new List<Track>();
        internal uint iNextId = 1, iId;
        internal string iTransportState;
        internal bool iRepeat;

        internal class Track
        {
            public uint Id;
            public string Uri, Metadata, Error;
            public int Bytes;
        }

        private SimulatedDevice() { }

        private static SimulatedDevice Load(string aPath)
        {
            var info = new FileInfo(aPath);
            var root = XDocument.Load(aPath).Root;
            var d = new SimulatedDevice { File = aPath, iStamp = info.LastWriteTimeUtc, iLength = info.Length };

            var xml = root.Element("DeviceXml").Elements().First();
            var ns = xml.Name.Namespace;
            var description = xml.Element(ns + "device");
            d.Udn = ((string)description.Element(ns + "UDN") ?? "").Trim().Replace("uuid:", "");
            if (d.Udn.Length == 0)
            {
                throw new InvalidDataException("device XML has no UDN");
            }
            d.iAttributes["Upnp.DeviceXml"] = xml.ToString(SaveOptions.DisableFormatting);
            foreach (var a in new[] { "FriendlyName:friendlyName", "ModelName:modelName", "Type:deviceType", "PresentationUrl:presentationURL" })
            {
                var value = (string)description.Element(ns + a.Split(':')[1]);
                if (value != null)
                {
                    d.iAttributes["Upnp." + a.Split(':')[0]] = value.Trim();
                }
            }
            foreach (var serviceType in xml.Descendants(ns + "serviceType"))
            {
                var parts = serviceType.Value.Trim().Split(':');
                if (parts.Length == 5)
                {
                    d.iAttributes["Upnp.Service." + parts[1].Replace('.', '-') + "." + parts[3]] = parts[4];
                }
            }
            d.iRebootMs = (int)Number(root, "rebootMs", 1000);

            var v = root.Element("Volkano") ?? new XElement("Volkano");
            d.iProductId = Text(v, "productId");
            d.iSoftwareVersion = Text(v, "softwareVersion");
            d.iMacAddress = Text(v, "macAddress");
            d.iUglyName = Text(v, "uglyName");
            d.iBootMode = Text(v, "bootMode", "Main");
            d.iPcbNumbers = String.Join(" ", v.Elements("PcbNumber").Select(e => e.Value.Trim()));

            var p = root.Element("Product") ?? new XElement("Product");
            d.iProductRoom = Text(p, "room");
            d.iProductName = Text(p, "name");
            d.iProductImageUri = Text(p, "imageUri");
            d.iModelName = Text(p, "modelName");
            d.iProductAttributes = Text(p, "attributes");
            d.iStandby = Text(p, "standby") == "true";
            d.iSourceIndex = Number(p, "sourceIndex", 0);

            var privacy = root.Element("Privacy") ?? new XElement("Privacy");
            d.iPolicyVersion = Number(privacy, "policyVersion", 0);
            d.iPolicyAgreed = Number(privacy, "policyAgreed", 0);
            d.iPolicyDetails = privacy.Value.Trim();

            var exakt = root.Element("Exakt") ?? new XElement("Exakt");
            d.iExaktVersion = Text(exakt, "version");
            d.iConnectionStatus = Text(exakt, "connectionStatus", "Ready");
            d.iBusyMs = (int)Number(exakt, "busyMs", 300);
            d.iDeviceList = (exakt.Element("DeviceList") ?? new XElement("DeviceList")).ToString(SaveOptions.DisableFormatting);
            foreach (var settings in exakt.Elements("DeviceSettings"))
            {
                d.iDeviceSettings[((string)settings.Element("id")).Trim()] = settings.ToString(SaveOptions.DisableFormatting);
            }

            var configuration = root.Element("Configuration") ?? new XElement("Configuration");
            d.iParameterXml = (configuration.Element("ParameterList") ?? new XElement("ParameterList")).ToString(SaveOptions.DisableFormatting);

            var volume = root.Element("Volume") ?? new XElement("Volume");
            d.iVolume = Number(volume, "volume", 0);
            d.iVolumeMax = Number(volume, "volumeMax", 100);
            d.iMute = Text(volume, "mute") == "true";

            var playlist = root.Element("Playlist") ?? new XElement("Playlist");
            d.iTransportState = Text(playlist, "transportState", "Stopped");
            d.iRepeat = Text(playlist, "repeat") == "true";
            foreach (var track in playlist.Elements("Track"))
            {
                d.iTracks.Add(new Track { Id = d.iNextId++, Uri = Text(track, "uri"), Metadata = track.Value, Bytes = -1 });
            }
            d.iId = d.iTracks.Count > 0 && d.iTransportState != "Stopped" ? d.iTracks[0].Id : 0;

            d.iCpDevice = new CpDevice(d);
            return d;
        }

        private static string Text(XElement aElement, string aAttribute, string aDefault = "")
        {
            return ((string)aElement.Attribute(aAttribute) ?? aDefault).Trim();
        }

        private static uint Number(XElement aElement, string aAttribute, uint aDefault)
        {
            var value = (string)aElement.Attribute(aAttribute);
            return value == null ? aDefault : UInt32.Parse(value.Trim());
        }

        internal void CheckReachable()
        {
            lock (iLock)
            {
                if (iGone || iRebooting)
                {
                    throw new ProxyError(ProxyError.kUnreachable, "Device " + Udn + " not reachable");
                }
            }
        }

        internal void AddSubscriber(CpProxy aProxy)
        {
            lock (iLock)
            {
                iSubscribers.Add(aProxy);
            }
        }

        internal void RemoveSubscriber(CpProxy aProxy)
        {
            lock (iLock)
            {
                iSubscribers.Remove(aProxy);
            }
        }

        /// <summary>Events the properties to the proxies subscribed to the service, in order, on the event thread.</summary>
        private void Changed(string aService, params string[] aProperties)
        {
            CpProxy[] subscribers;
            lock (iLock)
            {
                subscribers = iSubscribers.Where(s => s.iService == aService).ToArray();
            }
            foreach (var proxy in subscribers)
            {
                Events.Queue.Post(() =>
                {
                    foreach (var property in aProperties)
                    {
                        proxy.Fire(property);
                    }
                });
            }
        }

        private void Record(string aLine)
        {
            lock (iLock)
            {
                iLog.Add(aLine);
            }
        }

        /// <summary>The device goes from the network for rebootMs (none if 0) and comes back.</summary>
        private void Reboot()
        {
            if (iRebootMs <= 0)
            {
                return;
            }
            lock (iLock)
            {
                iRebooting = true;
            }
            RaisePresenceChanged();
            Task.Delay(iRebootMs).ContinueWith(t =>
            {
                lock (iLock)
                {
                    iRebooting = false;
                }
                RaisePresenceChanged();
            });
        }

        // Product

        internal void SetStandby(bool aValue)
        {
            lock (iLock)
            {
                Record("Product.SetStandby " + aValue);
                if (iStandby != aValue)
                {
                    iStandby = aValue;
                    Changed("Product", "Standby");
                }
            }
        }

        internal void SetSourceIndex(uint aValue)
        {
            lock (iLock)
            {
                Record("Product.SetSourceIndex " + aValue);
                if (iSourceIndex != aValue)
                {
                    iSourceIndex = aValue;
                    Changed("Product", "SourceIndex");
                }
            }
        }

        // Volkano

        /// <summary>
        /// Flashes the image at the URI: its version is the first "version" number in it (e.g.
        /// version="4.2.1" or Version: 4.2.1); the device then boots into main mode, off the
        /// network for rebootMs.
        /// </summary>
        internal void SoftwareUpdate(string aUri)
        {
            var data = Fetch.Get(aUri);
            var version = Fetch.Version(data);
            if (version == null)
            {
                Record("Volkano.SoftwareUpdate rejected " + Fetch.Describe(aUri, data));
                throw new ProxyError(ProxyError.kRejected, "Not a software image: it names no version");
            }
            lock (iLock)
            {
                iSoftwareVersion = version;
                iBootMode = "Main";
                Record("Volkano.SoftwareUpdate " + version + " " + Fetch.Describe(aUri, data));
            }
            Reboot();
        }

        // Privacy

        internal void SetPolicyDetails(string aDetails)
        {
            lock (iLock)
            {
                iPolicyDetails = aDetails;
                iPolicyAgreed = CpPeldevioCoUkPrivacy1.PolicyDetails.AgreedVersion(aDetails) ?? iPolicyVersion;
                Record("Privacy.SetPolicyDetails agreed " + iPolicyAgreed);
                Changed("Privacy", "PolicyDetails", "PolicyAgreed");
            }
        }

        // Exakt

        internal string DeviceSettings(string aDeviceId)
        {
            lock (iLock)
            {
                string settings;
                if (aDeviceId == null || !iDeviceSettings.TryGetValue(aDeviceId, out settings))
                {
                    throw new ProxyError(ProxyError.kInvalidArgument, "No Exakt device " + aDeviceId);
                }
                return settings;
            }
        }

        /// <summary>
        /// Main bitstream: the device runs it (bitstream Exaktbin); a firmware element in the
        /// data replaces the stored one. Fallback bitstream: the first version number in the data
        /// becomes the device's Version in the device list.
        /// </summary>
        internal void ExaktReprogram(string aDeviceId, string aUri, bool aFallback)
        {
            ExaktProgram(aDeviceId, aUri, aFallback ? "ReprogramFallback" : "Reprogram", data =>
            {
                if (aFallback)
                {
                    var version = Fetch.Version(data);
                    if (version != null)
                    {
                        var list = new XmlDocument();
                        list.LoadXml(iDeviceList);
                        foreach (XmlNode device in list.SelectNodes("/DeviceList/Device"))
                        {
                            if (device["Id"] != null && device["Id"].InnerText == aDeviceId && device["Version"] != null)
                            {
                                device["Version"].InnerText = version;
                            }
                        }
                        iDeviceList = list.OuterXml;
                        Changed("Exakt", "DeviceList");
                    }
                }
                else
                {
                    SetSettingsElement(aDeviceId, "bitstream", "<bitstream>Exaktbin</bitstream>");
                    var firmware = Fetch.Element(data, "firmware");
                    if (firmware != null)
                    {
                        SetSettingsElement(aDeviceId, "firmware", firmware);
                    }
                }
            });
        }

        /// <summary>
        /// Bank 0 stores the coefficients as the settings' xover, bank 1 the EQ as eq: an xover/eq
        /// element in the data as it is; otherwise the Configuration (and, for eq, Optimisation)
        /// elements in it, wrapped; otherwise an empty element with the data's size and MD5.
        /// </summary>
        internal void ExaktSet(string aDeviceId, uint aBankId, string aUri, bool aMute, bool aPersist)
        {
            if (aBankId > 1)
            {
                throw new ProxyError(ProxyError.kInvalidArgument, "No bank " + aBankId);
            }
            var name = aBankId == 0 ? "xover" : "eq";
            ExaktProgram(aDeviceId, aUri, "Set " + name + (aPersist ? " persist" : ""), data =>
            {
                var element = Fetch.Element(data, name);
                if (element == null)
                {
                    var parts = (aBankId == 0 ? new[] { "Configuration" } : new[] { "Optimisation", "Configuration" })
                        .Select(n => Fetch.Element(data, n)).Where(e => e != null).ToArray();
                    element = parts.Length > 0
                        ? "<" + name + ">" + String.Concat(parts) + "</" + name + ">"
                        : "<" + name + " bytes=\"" + data.Length + "\" md5=\"" + Fetch.Md5(data) + "\" />";
                }
                SetSettingsElement(aDeviceId, name, element);
            });
        }

        /// <summary>
        /// Checks and accepts the action (ConnectionStatus Busy; 801 if it already is), then
        /// fetches and applies the data in the background and after at least busyMs goes back to
        /// Ready, or Error if the fetch or the data failed.
        /// </summary>
        private void ExaktProgram(string aDeviceId, string aUri, string aAction, Action<byte[]> aApply)
        {
            lock (iLock)
            {
                DeviceSettings(aDeviceId);
                if (iConnectionStatus == "Busy")
                {
                    throw new ProxyError(ProxyError.kBusy, "Busy");
                }
                iConnectionStatus = "Busy";
                Changed("Exakt", "ConnectionStatus");
            }
            Task.Run(() =>
            {
                var started = DateTime.UtcNow;
                var status = "Ready";
                try
                {
                    var data = Fetch.Get(aUri);
                    lock (iLock)
                    {
                        aApply(data);
                        Record("Exakt." + aAction + " " + aDeviceId + " " + Fetch.Describe(aUri, data));
                    }
                }
                catch (Exception e)
                {
                    status = "Error";
                    Record("Exakt." + aAction + " " + aDeviceId + " failed: " + e.Message);
                }
                var rest = iBusyMs - (int)(DateTime.UtcNow - started).TotalMilliseconds;
                if (rest > 0)
                {
                    Thread.Sleep(rest);
                }
                lock (iLock)
                {
                    iConnectionStatus = status;
                    Changed("Exakt", "ConnectionStatus");
                }
            });
        }

        private void SetSettingsElement(string aDeviceId, string aName, string aElementXml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(iDeviceSettings[aDeviceId]);
            var info = doc.SelectSingleNode("/DeviceSettings/info");
            var fragment = doc.CreateDocumentFragment();
            fragment.InnerXml = aElementXml;
            var old = info.SelectSingleNode(aName);
            if (old != null)
            {
                info.ReplaceChild(fragment, old);
            }
            else
            {
                info.AppendChild(fragment);
            }
            iDeviceSettings[aDeviceId] = doc.OuterXml;
        }

        // Configuration

        /// <summary>Sets the Value of the Parameter with this Target and Name (800 if none, or if the value is not in its AllowedValueList).</summary>
        internal void SetParameter(string aTarget, string aName, string aValue)
        {
            lock (iLock)
            {
                var doc = new XmlDocument();
                doc.LoadXml(iParameterXml);
                var parameter = doc.SelectNodes("//Parameter").Cast<XmlNode>()
                    .FirstOrDefault(n => n["Target"] != null && n["Target"].InnerText == aTarget && n["Name"] != null && n["Name"].InnerText == aName);
                if (parameter == null)
                {
                    throw new ProxyError(ProxyError.kInvalidArgument, "No parameter " + aTarget + "/" + aName);
                }
                var allowed = parameter.SelectNodes("AllowedValueList/Value").Cast<XmlNode>().Select(n => n.InnerText).ToList();
                if (allowed.Count > 0 && !allowed.Contains(aValue))
                {
                    throw new ProxyError(ProxyError.kInvalidArgument, "Value " + aValue + " not allowed for " + aTarget + "/" + aName);
                }
                var value = parameter["Value"] ?? (XmlElement)parameter.AppendChild(doc.CreateElement("Value"));
                Record("Configuration.SetParameter " + aTarget + "/" + aName + " " + aValue);
                if (value.InnerText != aValue)
                {
                    value.InnerText = aValue;
                    iParameterXml = doc.OuterXml;
                    Changed("Configuration", "ParameterXml");
                }
            }
        }

        // Volume

        internal void SetVolume(uint aValue)
        {
            lock (iLock)
            {
                if (aValue > iVolumeMax)
                {
                    throw new ProxyError(ProxyError.kInvalidArgument, "Volume above " + iVolumeMax);
                }
                Record("Volume.SetVolume " + aValue);
                if (iVolume != aValue)
                {
                    iVolume = aValue;
                    Changed("Volume", "Volume");
                }
            }
        }

        internal void SetMute(bool aValue)
        {
            lock (iLock)
            {
                Record("Volume.SetMute " + aValue);
                if (iMute != aValue)
                {
                    iMute = aValue;
                    Changed("Volume", "Mute");
                }
            }
        }

        // Playlist

        /// <summary>Fetches the track as the device would; a track that failed to fetch does not play.</summary>
        internal uint Insert(uint aAfterId, string aUri, string aMetadata)
        {
            lock (iLock)
            {
                if (aAfterId != 0 && !iTracks.Any(t => t.Id == aAfterId))
                {
                    throw new ProxyError(ProxyError.kInvalidArgument, "No track " + aAfterId);
                }
            }
            var track = new Track { Uri = aUri, Metadata = aMetadata, Bytes = -1 };
            try
            {
                track.Bytes = Fetch.Get(aUri).Length;
            }
            catch (ProxyError e)
            {
                track.Error = e.Description;
            }
            lock (iLock)
            {
                track.Id = iNextId++;
                iTracks.Insert(aAfterId == 0 ? 0 : iTracks.FindIndex(t => t.Id == aAfterId) + 1, track);
                Record("Playlist.Insert " + track.Id + " " + aUri + (track.Error == null ? " bytes=" + track.Bytes : " failed: " + track.Error));
                return track.Id;
            }
        }

        internal void DeleteAll()
        {
            lock (iLock)
            {
                Record("Playlist.DeleteAll");
                iTracks.Clear();
                SetTransport(0, "Stopped");
            }
        }

        internal void Play()
        {
            lock (iLock)
            {
                var track = iTracks.FirstOrDefault(t => t.Id == iId) ?? iTracks.FirstOrDefault();
                Record("Playlist.Play " + (track == null ? "(empty)" : track.Id.ToString()));
                if (track != null)
                {
                    SetTransport(track.Id, track.Error == null ? "Playing" : "Stopped");
                }
            }
        }

        internal void Stop()
        {
            lock (iLock)
            {
                Record("Playlist.Stop");
                SetTransport(iId, "Stopped");
            }
        }

        private void SetTransport(uint aId, string aState)
        {
            var changed = new List<string>();
            if (iId != aId)
            {
                iId = aId;
                changed.Add("Id");
            }
            if (iTransportState != aState)
            {
                iTransportState = aState;
                changed.Add("TransportState");
            }
            if (changed.Count > 0)
            {
                Changed("Playlist", changed.ToArray());
            }
        }

        internal void SetRepeat(bool aValue)
        {
            lock (iLock)
            {
                Record("Playlist.SetRepeat " + aValue);
                if (iRepeat != aValue)
                {
                    iRepeat = aValue;
                    Changed("Playlist", "Repeat");
                }
            }
        }
    }
}

namespace CyreTro.Net.Device.Providers
{
    /// <summary>What a device does with a URI it is handed: fetch it over HTTP and look inside.</summary>
    public static class Fetch
    {
        public static byte[] Get(string aUri)
        {
            Uri uri;
            if (!Uri.TryCreate(aUri, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
            {
                throw new ProxyError(ProxyError.kInvalidArgument, "Not an http URI: " + aUri);
            }
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var data = new MemoryStream())
                {
                    stream.CopyTo(data);
                    return data.ToArray();
                }
            }
            catch (Exception e)
            {
                throw new ProxyError(ProxyError.kDownloadFailed, "Download of " + aUri + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// The first dotted number after a word "version" (version="1.2", Version: 1.2,
        /// "version": "1.2"; an XML declaration does not count), or null.
        /// </summary>
        public static string Version(byte[] aData)
        {
            var text = Regex.Replace(Encoding.UTF8.GetString(aData), "<\\?xml[^>]*\\?>", "");
            var match = Regex.Match(text, "\\bversion\\b[\"']?\\s*[=:]\\s*[\"']?(\\d+(?:\\.\\d+)+)", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>The first well-formed element of this name in the data (as UTF-8 text), or null.</summary>
        public static string Element(byte[] aData, string aName)
        {
            var pattern = "<" + aName + "(\\s[^>]*)?(/>|>.*?</" + aName + ">)";
            foreach (Match match in Regex.Matches(Encoding.UTF8.GetString(aData), pattern, RegexOptions.Singleline))
            {
                try
                {
                    new XmlDocument().LoadXml(match.Value);
                    return match.Value;
                }
                catch (XmlException)
                {
                }
            }
            return null;
        }

        public static string Md5(byte[] aData)
        {
            using (var md5 = MD5.Create())
            {
                return String.Concat(md5.ComputeHash(aData).Select(b => b.ToString("x2")));
            }
        }

        public static string Describe(string aUri, byte[] aData)
        {
            return aUri + " bytes=" + aData.Length + " md5=" + Fetch.Md5(aData);
        }
    }
}
