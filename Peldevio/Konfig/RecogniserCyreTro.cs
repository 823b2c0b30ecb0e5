/*
 * Recognises CyreTro devices found by the control point from their UPnP device description.
 * Recognise reads the device XML attribute and checks that it parses. It then requires the
 * av-cyretro-org Product service, and only then builds a CpDeviceRecognisedCyreTro, handing over
 * the two callbacks and every dependency the constructor stored. Any other device, or one without
 * a device description, yields null.
 */
using System;
using System.Xml;

using CyreTro.Net.ControlPoint;
using CyreTro.Net.Core;


namespace Peldevio.Konfig
{
    class RecogniserCyreTro : IRecogniser
    {
        /// <summary>
        /// Devices whose Udn starts with this prefix have description parse errors rethrown rather
        /// than skipped.
        /// </summary>
        public static readonly string kUdnPeldevioPrefix = "4c494e4e-";

        public RecogniserCyreTro(ExaktCompatabilityFeed aExaktCompatibilityFeed, IExaktFirmwareCache aCache, AssetManagerFeed aAssetManagerFeed, IExaktOptimisationSettingsManager aSettingsManager, IExaktOptimisationUiSettingsManager aUiSettingsManager, IUpdateListener aUpdateListener, Preferences aPreferences, INcsi aNcsi)
        {
            iExaktCompatibilityFeed = aExaktCompatibilityFeed;
            iCache = aCache;
            iAssetManagerFeed = aAssetManagerFeed;
            iSettingsManager = aSettingsManager;
            iUiSettingsManager = aUiSettingsManager;
            iUpdateListener = aUpdateListener;
            iPreferences = aPreferences;
            iNcsi = aNcsi;
        }

        /// <summary>
        /// Held only to be passed unchanged to each recognised device.
        /// </summary>
        private readonly ExaktCompatabilityFeed iExaktCompatibilityFeed;
        private readonly IExaktFirmwareCache iCache;
        private readonly AssetManagerFeed iAssetManagerFeed;
        private readonly IExaktOptimisationSettingsManager iSettingsManager;
        private readonly IExaktOptimisationUiSettingsManager iUiSettingsManager;
        private readonly IUpdateListener iUpdateListener;
        private readonly Preferences iPreferences;
        private readonly INcsi iNcsi;
        
        public ICpDeviceRecognised Recognise(ICpDevice aDevice, Action<ICpDeviceRecognised> aRecognisedOk, Action<ICpDeviceRecognised> aRecognisedError)
        {
            string lXml = null;
            // A device with no description attribute falls through to the final null.
            if (aDevice.GetAttribute("Upnp.DeviceXml", out lXml))
            {
                // Make sure that all namespaces are correctly configured.
                XmlNamespaceManager lXmlNamespaceManager = new XmlNamespaceManager(new NameTable());
                lXmlNamespaceManager.AddNamespace("ns", "urn:schemas-upnp-org:device-1-0");
                XmlDocument lXmlDocument = new XmlDocument(lXmlNamespaceManager.NameTable);

                try
                {
                    // A malformed description stops recognition here, before the Product service
                    // is looked at.
                    lXmlDocument.LoadXml(lXml);
                }
                catch (Exception e)
                {
                    UserLog.WriteLine("RecogniserCyreTro.  Exception caught recognising device xml: " + e);
                    UserLog.WriteLine(lXml);

                    // Other devices with bad XML are logged and ignored by returning null;
                    // prefixed ones propagate the error to the caller, and throw keeps the
                    // original stack trace.
                    if (aDevice.Udn().StartsWith(kUdnPeldevioPrefix))
                    {
                        throw;
                    }

                    return null;
                }

                string lValue;
                // Only the presence of the Product service attribute matters; its value is not
                // inspected.
                if (aDevice.GetAttribute("Upnp.Service.av-cyretro-org.Product", out lValue))
                {
                    UserLog.WriteLine("RecogniserCyreTro: Device+             Udn{" + aDevice.Udn() + "}");
                    return new CpDeviceRecognisedCyreTro(aDevice, aRecognisedOk, aRecognisedError, iExaktCompatibilityFeed, iCache, iAssetManagerFeed, iSettingsManager, iUiSettingsManager, iUpdateListener, iPreferences, iNcsi);
                }
            }

            return null;
        }
    }
}
