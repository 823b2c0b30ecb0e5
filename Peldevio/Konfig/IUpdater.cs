/*
 * One software update the update screen offers for a player: its JSON for the screen, its status,
 * the parameters the user may set before it starts (as the choice of an incompatible pair), the
 * start with the privacy details the user agreed to, and the OK that acknowledges its end.
 */
using System;
using System.Collections.Generic;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public interface IUpdater : IDisposable
    {
        string Id { get; }
        JsonObject Json { get; }
        bool RequiresKonfigUpdate { get; }
        EUpdaterStatus Status { get; }
        Dictionary<string, string> Parameters { get; }

        void SetParameter(string aKey, string aValue);
        void Update(string aPrivacyDetails);
        void UpdateOkClicked();

        event EventHandler<EventArgs> Changed;
    }
}
