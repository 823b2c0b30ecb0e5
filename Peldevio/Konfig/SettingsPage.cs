/*
 * The settings screen: a page whose sessions are served by the controller its factory makes.
 */
using System;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Forwards each session's activation and received messages to the controller that aFactory
    /// makes for this page, and lets that controller push bool or string values out through the
    /// page's Send; disposing the page disposes the controller.
    /// </summary>
    public class SettingsPage : Page, ISettingsDialogPage, IDisposable
    {
        private readonly ISettingsController iController;

        public SettingsPage(string aViewFolder, ISettingsControllerFactory aFactory)
            : base("settings", aViewFolder)
        {
            // Create gets the page while it is still being constructed, so the controller holds it
            // before iController is assigned.
            iController = aFactory.Create(this);
        }

        public override void OnActivated(Session aSession)
        {
            iController.OnSessionActivated(aSession);
        }

        public override void OnReceive(Session aSession, string aName, string aValue)
        {
            iController.OnSessionReceive(aSession, aName, aValue);
        }

        public void SendJson(string aName, bool aValue)
        {
            Send(aName, aValue);
        }

        public void SendJson(string aName, string aValue)
        {
            Send(aName, aValue);
        }

        public void Dispose()
        {
            iController.Dispose();
        }
    }
}
