/*
 * Wraps the Exakt, Configuration and Volkano service proxies for one hub and exposes its device
 * list, channel map and speaker configuration. The caller's ready action runs after three proxy
 * callbacks in total. Whenever the configuration parameter XML changes, it is parsed into a new
 * channel map and speaker profile, which replace the stored state and raise
 * EventConfigurationChanged only if they differ. Device list changes are relayed as
 * EventDeviceListChanged, and settings reads, channel writes and reprogramming go through the
 * proxies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;

using CyreTro.Net.ControlPoint;

namespace Peldevio.Konfig
{
    public class ExaktHubState : IExaktHubState, IDisposable
    {
        private readonly ProxyExakt iProxyExakt;
        private readonly ProxyConfiguration iProxyConfiguration;
        private readonly ProxyVolkano iProxyVolkano;

        /// <summary>
        /// Counts down from three; each proxy passes both of its construction callbacks to Release.
        /// </summary>
        private CountdownNotifier iNotifier;

        private Dictionary<string, IEnumerable<EExaktChannel>> iChannelMap;
        private EExaktSpeakerConfig iSpeakerConfig;
        private IEnumerable<EExaktSpeakerConfig> iAvailableSpeakerConfigs;

        // Configuration parsing constants
        private const string kNameSpeakerChannels = "Channels";
        private const string kCollectionSpeakers = "Speakers";

        private const string kTargetSpeakers = "Speaker";

        private const string kNameSpeakerConfig = "Profile";

        public ExaktHubState(IExaktHubFactory aFactory, Action aReady)
        {
            iNotifier = new CountdownNotifier(3, aReady);

            iChannelMap = new Dictionary<string, IEnumerable<EExaktChannel>>();
            // Defaults held until the first configuration XML arrives.
            iSpeakerConfig = EExaktSpeakerConfig.Stereo20;
            iAvailableSpeakerConfigs = new EExaktSpeakerConfig[] { };

            iProxyExakt = new ProxyExakt(aFactory.CreateExakt(), (ProxyExakt e) => iNotifier.Release(), (ProxyExakt e) => iNotifier.Release());
            iProxyExakt.EventDeviceListChanged += ExaktDeviceListChanged;

            iProxyConfiguration = new ProxyConfiguration(aFactory.CreateConfiguration(), (ProxyConfiguration c) => iNotifier.Release(), (ProxyConfiguration c) => iNotifier.Release());
            iProxyConfiguration.EventParameterXmlChanged += ConfigurationParameterXmlChanged;

            iProxyVolkano = new ProxyVolkano(aFactory.CreateVolkano(), (ProxyVolkano v) => iNotifier.Release(), (ProxyVolkano v) => iNotifier.Release());
        }

        public void Dispose()
        {
            iProxyExakt.EventDeviceListChanged -= ExaktDeviceListChanged;
            iProxyExakt.Dispose();

            iProxyConfiguration.EventParameterXmlChanged -= ConfigurationParameterXmlChanged;
            iProxyConfiguration.Dispose();

            iProxyVolkano.Dispose();
        }

        public ExaktReprogDevice CreateReprogDevice(string aDeviceId, bool aPersist)
        {
            // Single throws InvalidOperationException when no device, or more than one, has this
            // id.
            DeviceListV1.Device info = iProxyExakt.DeviceList.Devices.Single(d => d.Id == aDeviceId);
            return new ExaktReprogDevice(info, iProxyExakt, aPersist);
        }

        public void SetChannel(string aDeviceId, IEnumerable<EExaktChannel> aChannels, Action aCallback)
        {
            // Channels are written as a colon list, e.g. FrontLeft then Center becomes "FL:C";
            // aCallback runs from either proxy callback, so it does not tell which outcome
            // occurred.
            iProxyConfiguration.SetParameter(kNameSpeakerChannels, aDeviceId, ChannelParser.ChannelsToString(aChannels), (ProxyConfiguration c) => aCallback(), (ProxyConfiguration c) => aCallback());
        }

        public string ProductId { get { return iProxyVolkano.ProductId; } }
        public string FirmwareVersion { get { return iProxyVolkano.SoftwareVersion; } }
        public string ExaktLinkVersion { get { return iProxyExakt.ExaktLinkVersion; } }

        public DeviceListV1 DeviceList { get { return iProxyExakt.DeviceList; } }
        /// <summary>
        /// Returns the live dictionary; it is replaced rather than edited when the configuration
        /// changes, so a held reference keeps the older map.
        /// </summary>
        public Dictionary<string, IEnumerable<EExaktChannel>> ChannelMap { get { return iChannelMap; } }
        public EExaktSpeakerConfig SpeakerConfig { get { return iSpeakerConfig; } }
        public IEnumerable<EExaktSpeakerConfig> AvailableSpeakerConfigs { get { return iAvailableSpeakerConfigs; } }

        public void DeviceSettings(Action<Dictionary<string, string>> aOk)
        {
            // Requests settings for every device currently in the list in one call and hands the
            // resulting dictionary to aOk.
            iProxyExakt.DeviceSettings(iProxyExakt.DeviceList.Devices.Select(d => d.Id).ToArray(), (ProxyExakt p, Dictionary<string, string> r) => aOk(r));
        }

        public event EventHandler EventDeviceListChanged;
        public event EventHandler EventConfigurationChanged;

        private void ExaktDeviceListChanged(object sender, EventArgs e)
        {
            var handler = EventDeviceListChanged;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void ConfigurationParameterXmlChanged(object sender, EventArgs e)
        {
            String xml = iProxyConfiguration.ParameterXml;

            XmlDocument doc = new XmlDocument();
            // With no resolver, the loaded XML cannot pull in external documents or DTDs.
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            // extract channel map

            Dictionary<string, IEnumerable<EExaktChannel>> channelMap = new Dictionary<string, IEnumerable<EExaktChannel>>();

            // Matches Parameter elements whose Target is Channels and whose Collection is
            // Speakers; Name holds the device id and Value the colon channel list. A repeated Name
            // makes Add throw.
            foreach (XmlNode node in doc.SelectNodes("//Parameter[Target[text()='" + kNameSpeakerChannels + "'] and Collection[text()='" + kCollectionSpeakers + "']]"))
            {
                string id = node.SelectSingleNode("Name").InnerText;
                string channel = node.SelectSingleNode("Value").InnerText;

                channelMap.Add(id, ChannelParser.ParseChannels(channel));
            }

            // extract speaker config data

            EExaktSpeakerConfig speakerConfig;
            List<EExaktSpeakerConfig> availableSpeakerConfigs = new List<EExaktSpeakerConfig>();

            // The Speaker/Profile parameter carries the current layout in Value, such as "5.1",
            // and the selectable ones under AllowedValueList.
            XmlNode profileNode = doc.SelectSingleNode("//Parameter[Target[text()='" + kTargetSpeakers + "'] and Name[text()='" + kNameSpeakerConfig + "']]");
            if (profileNode != null)
            {
                speakerConfig = SpeakerConfigParser.ParseSpeakerConfig(profileNode.SelectSingleNode("Value").InnerText);

                foreach (XmlNode valueNode in profileNode.SelectNodes("AllowedValueList/Value"))
                {
                    EExaktSpeakerConfig availableSpeakerConfig = SpeakerConfigParser.ParseSpeakerConfig(valueNode.InnerText);

                    // Unrecognised allowed values are dropped, although an unrecognised current
                    // value is still stored as Unknown.
                    if (availableSpeakerConfig != EExaktSpeakerConfig.Unknown)
                        availableSpeakerConfigs.Add(availableSpeakerConfig);
                }
            }
            else
            {
                // Without a profile parameter the hub is treated as stereo only.
                speakerConfig = EExaktSpeakerConfig.Stereo20;
                availableSpeakerConfigs.Add(EExaktSpeakerConfig.Stereo20);
            }

            // update state and notify any listeners

            EventHandler handler = null;

            // Key sets are compared both ways first, so the per-key check only runs when both maps
            // share the same keys and the lookup in iChannelMap cannot miss. Sequences are
            // ordered, so "FL:FR" against "FR:FL" counts as a change.
            if (iChannelMap.Keys.Except(channelMap.Keys).Count() != 0
             || channelMap.Keys.Except(iChannelMap.Keys).Count() != 0
             || channelMap.Keys.Where(k => !channelMap[k].SequenceEqual(iChannelMap[k])).Count() != 0)
            {
                iChannelMap = channelMap;
                handler = EventConfigurationChanged;
            }

            // Allowed lists are compared as sets, so 2.0, 5.1 against 5.1, 2.0 is no change and
            // the stored array keeps its old order.
            if (iSpeakerConfig != speakerConfig
             || iAvailableSpeakerConfigs.Except(availableSpeakerConfigs).Count() != 0
             || availableSpeakerConfigs.Except(iAvailableSpeakerConfigs).Count() != 0)
            {
                iSpeakerConfig = speakerConfig;
                iAvailableSpeakerConfigs = availableSpeakerConfigs.ToArray();
                handler = EventConfigurationChanged;
            }

            // One event is raised after both parts are stored, even when both changed.
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
