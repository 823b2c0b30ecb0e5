/*
 * A settings page hands its sessions' activation and messages to a controller made for it by a
 * factory; the controller answers a session directly or every session through the page.
 */
using System;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public interface ISettingsControllerFactory
    {
        ISettingsController Create(ISettingsDialogPage aPage);
    }

    public interface ISettingsController : IDisposable
    {
        void OnSessionActivated(Session aSession);
        void OnSessionReceive(Session aSession, string aName, string aValue);
    }

    public interface ISettingsDialogPage
    {
        void SendJson(string aName, bool aValue);
        void SendJson(string aName, string aValue);
    }
}
