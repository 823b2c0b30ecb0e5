/*
 * Runs updates on a player and on a speaker sink attached to it, tracking each update's status and
 * pushing every change out as an event. DeviceUpdater wraps one IDeviceUpdate and checks its state
 * rules. It calls Prepare at once, then runs Apply on a background task under the device's update
 * lock. Each update stores a progress value and message that its Apply report callback sets, and
 * its Json property turns these, plus version and description data, into JSON for the UI. Status
 * moves from NotStarted to Started and then to Complete or Failed, and UpdateOkClicked puts it
 * back to NotStarted so the update can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using libReprog;
using CyreTro.Xapp;

using Peldevio.ossExaktCompatibility;


namespace Peldevio.Konfig
{
    /// <summary>
    /// Drives one IDeviceUpdate through its lifecycle and forwards every change, including those
    /// the device raises itself, through a single Changed event.
    /// </summary>
    public class DeviceUpdater : IUpdater, IDisposable
    {
        /// <summary>
        /// Subscribes to the device's Changed event so device state changes also show up as updater
        /// changes; Dispose must be called to remove that subscription, or the device's event keeps
        /// this updater reachable.
        /// </summary>
        public DeviceUpdater(ICpDeviceReprogrammable aDevice, IDeviceUpdate aUpdate, IUpdateListener aUpdateListener)
        {
            iDevice = aDevice;
            iUpdate = aUpdate;
            iUpdateListener = aUpdateListener;
            iStatus = EUpdaterStatus.NotStarted;
            iDevice.Changed += HandleChanged;
        }

        public void Dispose()
        {
            iDevice.Changed -= HandleChanged;
            // No OK reaches a disposed updater: it keeps the program updating only while its
            // update still runs.
            lock (iLock)
            {
                iDisposed = true;
                if (iStatus != EUpdaterStatus.Started)
                {
                    SetUpdating(false);
                }
            }
        }

        // IUpdater

        public string Id
        {
            get
            {
                return iUpdate.Id;
            }
        }

        public JsonObject Json
        {
            get
            {
                // Adds Status on top of the update's JSON; the Json getters of the update types
                // here build a fresh outer object on each read, so the key is not added twice.
                var v = iUpdate.Json;
                v.Add("Status", new JsonValueString(iStatus.ToString()));
                return v;
            }
        }

        public bool RequiresKonfigUpdate
        {
            get
            {
                return iUpdate.RequiresKonfigUpdate;
            }
        }

        public EUpdaterStatus Status
        {
            get
            {
                return iStatus;
            }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                return iUpdate.Parameters;
            }
        }

        public void SetParameter(string aKey, string aValue)
        {
            // Parameters may only change before an update starts; the change is raised so
            // listeners read Json again.
            Assert.Check(iStatus == EUpdaterStatus.NotStarted);
            iUpdate.SetParameter(aKey, aValue);
            HandleChanged(this, EventArgs.Empty);
        }

        public void Update(string aPrivacyDetails)
        {
            // Only allowed when the running app meets the update's minimum version and nothing is
            // in progress. Status becomes Started and Prepare resets progress synchronously, so
            // the caller already sees Started before the background work begins.
            Assert.Check(!RequiresKonfigUpdate);
            Assert.Check(iStatus == EUpdaterStatus.NotStarted);
            iStatus = EUpdaterStatus.Started;
            iUpdate.Prepare();
            HandleChanged(this, EventArgs.Empty);

            // The work runs on a pool task, so Update returns at once; callers follow the outcome
            // through Changed and Status.
            Task.Factory.StartNew(() =>
            {
                // Holding the device's update lock means updates that share this lock run one
                // after another and never touch the device at the same time.
                lock (iDevice.UpdateLock)
                {
                    SetUpdating(true);
                    UserLog.WriteLine("Starting update: " + iUpdate.Id);
                    try
                    {
                        // Apply calls this callback on each progress report, and each call becomes
                        // a Changed event so the UI can read Progress and Message again.
                        iUpdate.Apply(aPrivacyDetails, () =>
                        {
                            HandleChanged(this, EventArgs.Empty);
                        });
                    }
                    catch (Exception e)
                    {
                        // Any exception from Apply is logged and ends the task with Failed status;
                        // it is not rethrown, so it never escapes the task.
                        UserLog.WriteLine("Update failed: " + iUpdate.Id + "\n" + e);
                        lock (iLock)
                        {
                            iStatus = EUpdaterStatus.Failed;
                            if (iDisposed)
                            {
                                SetUpdating(false);
                            }
                        }
                        HandleChanged(this, EventArgs.Empty);
                        return;
                    }
                    UserLog.WriteLine("Update successful: " + iUpdate.Id);
                    iStatus = EUpdaterStatus.Complete;
                    SetUpdating(false);
                    HandleChanged(this, EventArgs.Empty);
                }
            });
        }

        /// <summary>
        /// Resets status to NotStarted whatever it was, after the user acknowledges the result, and
        /// clears the listener's updating flag, so the same updater can run again.
        /// </summary>
        public void UpdateOkClicked()
        {
            iStatus = EUpdaterStatus.NotStarted;
            SetUpdating(false);
            HandleChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// The updater holds one count of the listener's updating flag from its start until its
        /// end, or until the OK after a failure.
        /// </summary>
        private void SetUpdating(bool aUpdating)
        {
            lock (iLock)
            {
                if (iUpdating != aUpdating)
                {
                    iUpdating = aUpdating;
                    iUpdateListener.SetUpdating(aUpdating);
                }
            }
        }

        public event EventHandler<EventArgs> Changed;

        /// <summary>
        /// Shared by the device's Changed event and the internal status changes. The delegate is
        /// copied first so an unsubscribe on another thread between the check and the call cannot
        /// leave a null. The sender is always this updater.
        /// </summary>
        private void HandleChanged(object sender, EventArgs e)
        {
            var changed = Changed;
            if (changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }

        private readonly ICpDeviceReprogrammable iDevice;
        private readonly IDeviceUpdate iUpdate;
        private readonly IUpdateListener iUpdateListener;
        private readonly object iLock = new object();
        private EUpdaterStatus iStatus;
        private bool iUpdating;
        private bool iDisposed;
    }



    /// <summary>
    /// Firmware update for a player. It downloads and flashes the image, waits for the device to
    /// come back, updates the EQ on an internal sink if there is one, then sends privacy consent.
    /// </summary>
    public class DeviceUpdateDs : IDeviceUpdate
    {
        public DeviceUpdateDs(ICpDeviceReprogrammable aDevice,
                              Firmware aFirmware,
                              IFirmwareCache aFirmwareCache,
                              IExaktFirmwareCache aExaktFirmwareCache,
                              ICache aCache,
                              IExaktCompatability aExaktCompatibility,
                              IUpdateListener aUpdateListener)
        {
            iDevice = aDevice;
            iFirmware = aFirmware;
            iFirmwareCache = aFirmwareCache;
            iExaktFirmwareCache = aExaktFirmwareCache;
            iExaktCompatibility = aExaktCompatibility;
            iUpdateListener = aUpdateListener;
            iProgress = 0;
            iMessage = String.Empty;

            // The privacy text is fetched only when the firmware names a privacy document whose
            // version differs from the one the device has agreed to. .Result blocks the
            // constructor until the fetch ends, and a failed fetch throws from here.
            if (!String.IsNullOrEmpty(iFirmware.PrivacyUri) && iFirmware.PrivacyVersion != iDevice.PrivacyAgreedVersion)
            {
                var fetch = aCache.Fetch(new Uri(iFirmware.PrivacyUri), null, null).Result;
                iPrivacyContent = fetch.DataUtf8();
            }
            else
            {
                // Null content makes Json leave out PrivacyContent and makes Apply skip sending
                // privacy details.
                iPrivacyContent = null;
            }
        }

        // IDeviceUpdate

        public string Id
        {
            get
            {
                return iDevice.MacAddress;
            }
        }

        public JsonObject Json
        {
            get
            {
                // Starts from the device's own description JSON and adds the firmware links; a
                // missing URI becomes an empty string, so both keys are always present.
                var v = iDevice.Json;
                v.Add("ReleaseNotesUri", new JsonValueString(String.IsNullOrEmpty(iFirmware.ReleaseNotesUri) ? String.Empty : iFirmware.ReleaseNotesUri));
                v.Add("LicenseUri", new JsonValueString(String.IsNullOrEmpty(iFirmware.LicenseUri) ? String.Empty : iFirmware.LicenseUri));
                if (!String.IsNullOrEmpty(iPrivacyContent))
                {
                    v.Add("PrivacyContent", new JsonValueString(iPrivacyContent));
                    v.Add("PrivacyVersion", new JsonValueUint(iFirmware.PrivacyVersion));
                }

                JsonObject u = new JsonObject();
                u.Add("Type", new JsonValueString("DeviceUpdateDs"));
                u.Add("Id", new JsonValueString(Id));
                u.Add("Description", v);
                u.Add("Progress", new JsonValueUint(iProgress));
                u.Add("Message", new JsonValueString(iMessage));
                u.Add("NewVersion", new JsonValueString(ohAutoUpdate.VersionSupport.SoftwareVersionPretty(iFirmware.Version, true)));
                u.Add("MinKonfigVersion", new JsonValueString(iFirmware.MinKonfigVersion));
                u.Add("RequiresKonfigUpdate", new JsonValueBool(RequiresKonfigUpdate));
                u.Add("IsStable", new JsonValueBool(iFirmware.IsStable));
                // True only when the update crosses 4.50.0 upward: the device is below it and the
                // new firmware is at or above it. For example 4.49.2 to 4.50.1 gives true, and
                // 4.50.0 to 4.51.0 gives false.
                u.Add("IsVolkano1ToVolkano2", new JsonValueBool(SoftwareVersion.Compare(iDevice.SoftwareVersion, "4.50.0") < 0 && SoftwareVersion.Compare(iFirmware.Version, "4.50.0") >= 0));
                return u;
            }
        }

        public bool RequiresKonfigUpdate
        {
            get
            {
                // The update needs a newer app when the firmware names a minimum app version above
                // the running one; an empty minimum never requires it. For example, running 1.2
                // against a minimum of 1.3 makes Compare negative, so the result is true.
                return !String.IsNullOrEmpty(iFirmware.MinKonfigVersion) && SoftwareVersion.Compare(AppKonfig.Instance.Version, iFirmware.MinKonfigVersion) < 0;
            }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                // This update has no parameters: each read returns a new empty dictionary, and
                // SetParameter asserts, so it must not be called.
                return new Dictionary<string, string>();
            }
        }

        public void SetParameter(string aKey, string aValue)
        {
            Assert.Check(false);
        }

        public void Prepare()
        {
            // Clears the last run's progress so a rerun does not start by showing 100.
            iProgress = 0;
            iMessage = "Preparing to update...";
        }

        public void Apply(string aPrivacyDetails, Action aChanged)
        {
            // Each report stores progress and message before invoking the callback, so a listener
            // that reads Json inside the callback sees the new values.
            var report = new FlashSupport.ChangedHandler((m,p) =>
            {
                iProgress = p;
                iMessage = m;
                aChanged();
            });

            report("Downloading firmware...", 0);

            try
            {
                using (var firmware = iFirmwareCache.Firmware(new Uri(iFirmware.Uri)))
                {
                    // Blocks until the firmware is downloaded and unzipped, forwarding the
                    // download percentage under the same message.
                    firmware.WaitForDownloadAndUnzip(p => { report("Downloading firmware...", p); });

                    // Get the filename from the ROM database
                    var filename = FlashSupport.GetCollectionFile(firmware.UnzipPath, iFirmware.Variant);

                    // Program the kontroller
                    UserLog.WriteLine("Updating software on " + iDevice.MacAddress + " with " + filename);
                    // Progress drops back to zero as flashing begins; the reprogrammer reports its
                    // own stages through the same handler.
                    report("Please wait...", 0);

                    // Built with the device name, the image file and the report handler; the
                    // instance itself is not kept.
                    new FlashSupport.Reprogrammer(iDevice.UglyName, filename, false, report);

                    // Waits up to 30000 ms, 30 seconds, for the device before its sink list is
                    // read.
                    iDevice.WaitForMain(30000);

                    // update Exaks
                    var exakt = iDevice.ExaktDeviceList.FirstOrDefault(d => d is IExaktDeviceSinkInternal) as IExaktDeviceSinkInternal;
                    // Only the first internal sink found, if any, gets its EQ updated, using the
                    // same report handler.
                    if (exakt != null)
                    {
                        var reprogrammer = new FlashSupport.ReprogrammerExakt();
                        reprogrammer.UpdateEq(exakt, iExaktFirmwareCache, iExaktCompatibility, iUpdateListener, report);
                    }
                }
            }
            catch (FirmwareDownloadException e)
            {
                // Download and ROM lookup failures are reported as download failures and anything
                // else as an update failure. Each sets progress to 100 and rethrows, so
                // DeviceUpdater marks the update Failed.
                report("Software Download Failed (" + e.Message + ")", 100);
                throw;
            }
            catch (FlashSupport.GetRomFilenameFailed e)
            {
                report("Software Download Failed (" + e.Message + ")", 100);
                throw;
            }
            catch (Exception e)
            {
                report("Software Update Failed (" + e.Message + ")", 100);
                throw;
            }

            // after the device updates we have to do this or the privacy changes won't take effect
            try
            {
                // Privacy details are sent only when there was privacy content to agree to and the
                // caller supplied details.
                if (!String.IsNullOrEmpty(iPrivacyContent) && !String.IsNullOrEmpty(aPrivacyDetails))
                {
                    // The call is asynchronous. The success and failure callbacks both release the
                    // wait, but only success sets ok, so a failure or no answer within 10000 ms
                    // both lead to the exception below.
                    var wait = new System.Threading.ManualResetEvent(false);
                    var ok = false;
                    iDevice.SetPrivacyDetails(aPrivacyDetails, () => { ok = true; wait.Set(); }, () => { wait.Set(); });
                    wait.WaitOne(10000);
                    if (!ok)
                    {
                        throw new System.Exception("Failed to update privacy settings");
                    }
                }
            }
            catch (Exception)
            {
                // Reached when sending privacy details fails. The firmware is already installed,
                // so the message says so, yet the rethrow still marks the whole update Failed.
                report("The DS update was successful but Konfig failed to update the privacy options. These can be manually updated via the Configuration page.", 100); 
                throw;
            }
            report("Update successful", 100);
        }
        private readonly ICpDeviceReprogrammable iDevice;
        private readonly Firmware iFirmware;
        private readonly IFirmwareCache iFirmwareCache;
        private readonly IExaktFirmwareCache iExaktFirmwareCache;
        private readonly IExaktCompatability iExaktCompatibility;
        private readonly IUpdateListener iUpdateListener;
        /// <summary>
        /// Null when the device has already agreed to this privacy version or the firmware names
        /// none.
        /// </summary>
        private readonly string iPrivacyContent;
        /// <summary>
        /// Last reported progress and message, read by Json.
        /// </summary>
        private uint iProgress;
        private string iMessage;
    }

    /// <summary>
    /// Room configuration update for an external speaker sink on a player. It downloads the
    /// configuration, reprograms the sink with it and the listed measurements, and builds release
    /// notes for the UI.
    /// </summary>
    class DeviceUpdateExakt : IDeviceUpdate
    {
        /// <summary>
        /// Shown instead of the product variant's image when the sink reports Fallback.
        /// </summary>
        private static readonly string kImageUri = "images/FallbackIcon.png";

        public DeviceUpdateExakt(ICpDeviceReprogrammable aDevice, IExaktDeviceSinkExternal aExaktDevice, ExaktSoftwareUpdate aConfiguration, IAssetManager aAssetManager, IExaktFirmwareCache aCache, IUpdateListener aUpdateListener)
        {
            iDevice = aDevice;
            iExaktDevice = aExaktDevice;
            iConfiguration = aConfiguration;
            iAssetManager = aAssetManager;
            iCache = aCache;
            iUpdateListener = aUpdateListener;
            iUpdating = false;
            iProgress = 0;
            iMessage = string.Empty;
            // The Id joins the player's product id and the sink serial with a dash, so product "P"
            // and serial "123" give "P-123".
            Id = aDevice.ProductId + "-" + aExaktDevice.Serial;
        }

        // IDeviceUpdate

        public string Id { get; private set; }

        public JsonObject Json
        {
            get
            {
                // these pcas-s always need an amplifier
                var showAmpWarning = (iExaktDevice.Pcas == new Pcas("902") || iExaktDevice.Pcas == new Pcas("933") || iExaktDevice.Pcas == new Pcas("909")) 
                                     && (iExaktDevice.Configuration.RoomConfiguration == null || iExaktDevice.Configuration.RoomConfiguration.Fallback == null);

                var def = iAssetManager.GetProductVariant(iExaktDevice.Pcas);
                // NewVersion holds a phrase, not a bare version: design "D" gives " to D released
                // on" followed by the short date, with a leading space.
                var version = string.Format(" to {0} released on {1}", iConfiguration.RoomConfiguration.SpeakerDesign.Name, iConfiguration.RoomConfiguration.Date.ToShortDateString());
                // The release notes are rebuilt and added as a new server resource on every read
                // of Json.
                var releaseNotes = CreateReleaseNotes(iConfiguration.RoomConfiguration, iConfiguration.RoomConfiguration.SpeakerDesign.Name, iConfiguration.Measurements);

                var description = new JsonObject();
                description.Add("Model", new JsonValueString(def.Name));
                description.Add("ShowAmpOffWarning", new JsonValueBool(showAmpWarning));
                description.Add("Room", new JsonValueString(iDevice.Room));
                description.Add("Name", new JsonValueString(string.Empty));
                // Fallback sinks get the generic icon in place of the variant's image.
                description.Add("ImageUri", new JsonValueString(iExaktDevice.Fallback ? kImageUri : def.ImageUri));
                description.Add("Updating", new JsonValueBool(iUpdating));
                description.Add("ReleaseNotesUri", new JsonValueString(releaseNotes));
                
                JsonObject json = new JsonObject();
                json.Add("Type", new JsonValueString("DeviceUpdateExakt"));
                json.Add("Id", new JsonValueString(Id));
                json.Add("Description", description);
                json.Add("Progress", new JsonValueUint(iProgress));
                json.Add("Message", new JsonValueString(iMessage));
                json.Add("NewVersion", new JsonValueString(version));
                json.Add("MinKonfigVersion", new JsonValueString(iConfiguration.RoomConfiguration.MinKonfigVersion()));
                json.Add("RequiresKonfigUpdate", new JsonValueBool(RequiresKonfigUpdate));
                json.Add("IsStable", new JsonValueBool(iConfiguration.RoomConfiguration.IsStable()));
                return json;
            }
        }

        public bool RequiresKonfigUpdate 
        {
            get
            {
                // Same rule as the player update, using the room configuration's minimum app
                // version.
                return !string.IsNullOrEmpty(iConfiguration.RoomConfiguration.MinKonfigVersion()) && SoftwareVersion.Compare(AppKonfig.Instance.Version, iConfiguration.RoomConfiguration.MinKonfigVersion()) < 0;
            }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }

        public void SetParameter(string aKey, string aValue)
        {
            Assert.Check(false);
        }

        public void Prepare()
        {
            // Clears the last run's progress so a rerun does not start by showing 100.
            iProgress = 0;
            iMessage = "Preparing to update...";
        }

        public void Apply(string aPrivacyDetails, Action aChanged)
        {
            var report = new FlashSupport.ChangedHandler((m, p) =>
            {
                iProgress = p;
                iMessage = m;
                aChanged();
            });

            iUpdating = true;
            try
            {
                UserLog.WriteLine("Updating software on " + Id + " with " + iConfiguration.RoomConfiguration.Date);
                report("Downloading firmware...", 0);

                ExaktRoomConfiguration configuration;
                try
                {
                    // The cache returns a task, and Wait blocks the update thread until the
                    // configuration is downloaded. Any failure comes wrapped by the task, is reported
                    // as a download failure and is rethrown.
                    var waitFirmware = iCache.RoomConfiguration(iConfiguration.RoomConfiguration);
                    waitFirmware.Wait();
                    configuration = waitFirmware.Result;
                }
                catch (Exception)
                {
                    report("Software Download Failed", 100);
                    throw;
                }

                try
                {
                    report("Please wait...", 0);
                    var reprogrammer = new FlashSupport.ReprogrammerExakt();
                    // Only the measurement objects are passed on; the bool in each tuple is used only
                    // by the release notes.
                    reprogrammer.Reprogram(iExaktDevice, configuration, iConfiguration.Measurements.Select(t => t.Item1), iUpdateListener, report);
                    report("Update successful", 100);
                }
                catch (FlashSupport.ReprogrammerExakt.SkippedDevicesException)
                {
                    // A skipped-device exception gets its own message telling the user how to finish
                    // by hand. It is still rethrown, so DeviceUpdater records Failed.
                    report("To complete this update, go to 'Exakt Setup' in the 'Configuration' page and reconfigure your system", 100);
                    throw;
                }
                catch (Exception)
                {
                    report("Update failed", 100);
                    throw;
                }
            }
            finally
            {
                iUpdating = false;
            }
        }

        // Internals

        private string CreateReleaseNotes(RoomConfiguration aConfiguration, string aSpeakerDesignName, IEnumerable<Tuple<IExaktMeasurements, bool>> aMeasurements)
        {
            // Builds an HTML page from fixed templates, registers it and returns its URI. Build
            // artifacts are listed newest first. An artifact dated on the configuration's day
            // shows its notes; any other shows "No change". One entry per measurement follows, and
            // the lot is nested into the document and body templates.
            string releaseNotesResourceHead = @"
<html>
<head>
    <meta http-equiv=""Content-Type"" content=""text/html; charset=iso-8859-1"">
    <title>Update Release Notes</title>
    <META HTTP-EQUIV=""Expires"" CONTENT=""0"">
    <META HTTP-EQUIV=""Pragma"" CONTENT=""no-cache"">
    <META HTTP-EQUIV=""Cache-Control"" CONTENT=""no-cache"">
    <style type=""text/css"">
        body {
            font-family: Verdana, Arial, Helvetica, sans-serif;
            font-size: 11px;
            color: #000000;
            background-color: #FFFFFF;
            margin: 0px;
            padding: 0px;
        }
        h1 {
            font-family: Arial, Helvetica, sans-serif;
            font-size: 14px;
            font-weight: bold;
            text-transform: uppercase;
            color: #000000;
            margin: 0px;
            padding: 10px 0px 0px 15px;
        }
        h2, .date {
            font-family: Verdana, Arial, Helvetica, sans-serif;
            font-size: 10px;
            color: #333333;
            font-weight: normal;
            margin: 0px 0px 0px 15px;
            padding: 0px;
        }
        .date { margin: 0px; }
        .header {
            height: 46px;
            background-image: url(img/header_bg_2.jpg);
            background-repeat: repeat-x;
            margin: 0px;
            padding: 0px;
        }
        .headerImg {
            background-attachment: scroll;
            background-image: url(img/header_2.jpg);
            background-repeat: no-repeat;
            background-position: right top;
            height: 46px;
        }
        .content {
            margin: 0px;
            padding: 15px;
        }
        .extImg {
            float: right;
            background-image: url(img/extImg_2.jpg);
            background-repeat: no-repeat;
        }
        .linky {
            font-family: Verdana, Arial, Helvetica, sans-serif;
            font-size: 11px;
            color: #000000;
            cursor: hand;
        }
        ul, li {
            margin: 0px 0px 10px 15px;
            padding: 0px;
            list-style-type: square;
            color: #666666;
        }
        .details {
            padding: 0px;
            margin-top: 5px;
            margin-right: 15px;
            margin-bottom: 10px;
            margin-left: 20px;
        }
        a, a:visited, a:link {
            color: #000000; text-decoration:underline;
        }
        a:hover, a:active {
            color: #000000; text-decoration:underline;
        }
        .post_title { color: #404040; }
        .post_header {
            display: inline;
        }
        .post_pmbutton {
            font-family: Courier New;
            font-size: 12px;
            float: left;
        }
        .post_date {
            font-family: Verdana;
            font-size: 12px;
            float: left;
        }
        .post_content {
            font-family: Verdana;
            font-size: 12px;
            padding: 1px;
            padding-left: 25px;
            max-width: 600px;
        }
    </style>
</head>";

            // string.Format fills placeholders {0} to {3}. The head string holding the CSS braces
            // is joined on, not formatted, so its braces need no escaping.
            string releaseNotesResourceBody = @"
<body>
<div class=""header"">
<h1>{0}</h1>
<h2>{1}</h2>
</div>

<div class=""content"">
    {2}
</div>
</body>
</html>
";
            string releaseNotesDocument = @"
<div class=""post_header"">
    <div class=""post_date""><strong class=""post_title"">{0} Update Released</strong></div>
    <br clear=""all"">
</div>
<div class=""post_content"" id=""content"">
    <br>
    {1}
</div>
";
            // The two entry templates differ only in their list lead-in: changedElement gives a
            // line of text and nonChangedElement gives a line break. Both take the name, a version
            // suffix, a date and list items.
            var changedElement = @"
<b>{0}{1}</b>
<div class=""date"">{2}</div>
<ul style=""padding-bottom: 0px; margin-bottom: 0px;"">
    <p>The specific changes include:</p>
    {3}
</ul>
";
            var nonChangedElement = @"
<b>{0}{1}</b>
<div class=""date"">{2}</div>
<ul style=""padding-bottom: 0px; margin-bottom: 0px;"">
    <br>
    {3}
</ul>
";
            // construct the release notes using the new configuration
            var ordered = aConfiguration.BuildArtifacts().OrderByDescending(ba => ba.Date());
            var updatesString = string.Empty;
            foreach (var ba in ordered)
            {
                var name = ba.Name;
                // Design artifacts also show their author: name N and author A give "N by A".
                if (ba.Type == "speakerdesign" || ba.Type == "physicalspeakerdesign")
                {
                    name = string.Format("{0} by {1}", ba.Name, ba.Author);
                }

                var buildDate = ba.Date();
                // Only the calendar day is compared, so different times on the same day still
                // match.
                if (buildDate.Date == aConfiguration.Date.Date) 
                {
                    var notes = string.Empty;

                    foreach (var note in ba.Notes)
                    {
                        notes += string.Format("<li>{0}</li>", note);
                    }

                    // The version is parsed with the invariant culture, so "1" or "1.0" counts as
                    // a first version and gets no "specific changes" line, while "1.1" gets one.
                    if (float.Parse(ba.Version, System.Globalization.CultureInfo.InvariantCulture) == 1D)
                    {
                        // if it's a version 1 then it's the first version released on this date so don't show a change
                        updatesString += string.Format(nonChangedElement,
                                                       name,
                                                       string.Format(" ({0})", ba.Version),
                                                       buildDate.Date.ToString("MMM dd, yyyy"),
                                                       notes);
                    }
                    else
                    {
                        updatesString += string.Format(changedElement,
                                                       name,
                                                       string.Format(" ({0})", ba.Version),
                                                       buildDate.Date.ToString("MMM dd, yyyy"),
                                                       notes);
                    }
                }
                else
                {
                    // Artifacts from other days keep their version and date but get no notes.
                    updatesString += string.Format(nonChangedElement,
                                                   name,
                                                   string.Format(" ({0})", ba.Version),
                                                   buildDate.Date.ToString("MMM dd, yyyy"),
                                                   "<li>No change</li>");
                }
            }

            // create the measurement note using the measurements we'd maybe update and whether or not we did
            foreach (var measurement in aMeasurements)
            {
                // Measurement entries have no version suffix, and the tuple's bool chooses between
                // "Updated measurements" and "No change". The speaker name comes from the
                // configuration's speaker type, so it is the same for every entry.
                updatesString += string.Format(nonChangedElement,
                                               string.Format("{0} ({1}) Measurement Data", iAssetManager.GetSpeakerVariant(aConfiguration.SpeakerTypeId()).Name, measurement.Item1.SerialNumber),
                                               "",
                                               measurement.Item1.LastUpdate.ToString("MMM dd, yyyy"),
                                               measurement.Item2 ? "<li>Updated measurements</li>" : "<li>No change</li>");
            }

            // The title reads as the speaker design name followed by "Update Released".
            updatesString = string.Format(releaseNotesDocument, aSpeakerDesignName, updatesString);

            var releaseNotesResource = releaseNotesResourceHead +
                                       string.Format(releaseNotesResourceBody, aSpeakerDesignName, aConfiguration.Date.ToString("MMM dd, yyyy"), updatesString);

            // The page is stored in the iso-8859-1 its head declares on the local resource server,
            // and the returned URI string becomes ReleaseNotesUri in Json.
            return ExaktServer.Instance.AddResource(System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(releaseNotesResource)).OriginalString;
        }

        private readonly ICpDeviceReprogrammable iDevice;
        private readonly IExaktDeviceSinkExternal iExaktDevice;
        private readonly ExaktSoftwareUpdate iConfiguration;
        private readonly IAssetManager iAssetManager;
        private readonly IExaktFirmwareCache iCache;
        private readonly IUpdateListener iUpdateListener;
        private bool iUpdating;
        private uint iProgress;
        private string iMessage;
    }
}
