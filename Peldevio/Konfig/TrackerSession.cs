/*
 * Gives a session a tracker, created from the preferences' tracker account and enabled at once,
 * and routes the tracker's outgoing messages through the session's Send.
 */
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class TrackerSession : CyreTro.Xapp.Session, ITrackerSender
    {
        public TrackerSession()
        {
            iTracker = new Tracker(Model.Instance.Preferences.TrackerAccount, this);
            iTracker.SetTracking(true);
        }

        public Tracker Tracker
        {
            get { return iTracker; }
        }

        void ITrackerSender.Send(string aName, JsonObject aValue)
        {
            Send(aName, aValue);
        }

        private Tracker iTracker;
    }
}
