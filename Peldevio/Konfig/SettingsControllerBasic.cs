/*
 * A factory gives each settings page its own controller, and every controller shares the same
 * preferences and updating manager. When a session activates, the controller sends it the app
 * header details, the beta-firmware flag, whether beta can be toggled, and the feed address. Event
 * handlers then forward later changes to the page. Messages from the page set the beta flag or a
 * new feed address; an address is stored only when it is empty or a well-formed absolute URI.
 * Dispose removes the handlers that the constructor adds.
 */
using System;
using Newtonsoft.Json;
using Peldevio;

namespace Peldevio.Konfig
{
	public class SettingsControllerFactoryBasic : ISettingsControllerFactory
	{
		private Preferences iPreferences;
		private IUpdatingManager iUpdatingManager;
		
		public SettingsControllerFactoryBasic(Preferences aPreferences, IUpdatingManager aUpdatingManager)
		{
			iPreferences = aPreferences;
			iUpdatingManager = aUpdatingManager;
		}
		
		public ISettingsController Create(ISettingsDialogPage aPage)
		{
			return new SettingsControllerBasic(aPage, iPreferences, iUpdatingManager);
		}
	}

    public class SettingsControllerBasic : ISettingsController, IDisposable
    {
	    private ISettingsDialogPage iPage;
	    private Preferences iPreferences;
	    private IUpdatingManager iUpdatingManager;

        public SettingsControllerBasic(ISettingsDialogPage aPage, Preferences aPreferences, IUpdatingManager aUpdatingManager)
        {
            iPage = aPage;
            iPreferences = aPreferences;
            // These subscriptions keep the controller referenced by the preferences and the
            // updating manager until Dispose removes them.
            iPreferences.EventFirmwareBetaChanged += FirmwareBetaChanged;
            iPreferences.EventMasterFeedChanged += MasterFeedChanged;
            iUpdatingManager = aUpdatingManager;
            iUpdatingManager.EventIsUpdatingChanged += IsUpdatingChanged;
            }

        public void Dispose()
        {
            iPreferences.EventFirmwareBetaChanged -= FirmwareBetaChanged;
            iPreferences.EventMasterFeedChanged -= MasterFeedChanged;
            iUpdatingManager.EventIsUpdatingChanged -= IsUpdatingChanged;
        }

		public void OnSessionActivated(CyreTro.Xapp.Session aSession)
		{
            // HeaderChanged
            CyreTro.Xapp.JsonObject headerChangedData = new CyreTro.Xapp.JsonObject();
            headerChangedData.Add("Title", new CyreTro.Xapp.JsonValueString(AppKonfig.Instance.NamePlusQuality()));
            headerChangedData.Add("Version", new CyreTro.Xapp.JsonValueString(AppKonfig.Instance.Version));
            headerChangedData.Add("Family", new CyreTro.Xapp.JsonValueString(AppKonfig.Instance.Family));
            headerChangedData.Add("Copyright", new CyreTro.Xapp.JsonValueString(AppKonfig.Instance.Copyright));
            headerChangedData.Add("Company", new CyreTro.Xapp.JsonValueString(AppKonfig.Instance.Company));
            aSession.Send("SettingsHeaderChanged", headerChangedData);

            // FirmwareBetaChanged
            aSession.Send("SettingsFirmwareBetaChanged", iPreferences.FirmwareBeta);

            // EnableFirmwareBeta
            aSession.Send("SettingsEnableFirmwareBeta", !iUpdatingManager.IsUpdating);

            // MasterFeedChanged
            aSession.Send("SettingsMasterFeedChanged", iPreferences.MasterFeed);
        }

		public void OnSessionReceive(CyreTro.Xapp.Session aSession, String aName, String aValue)
        {
            // Message names other than the two handled below are ignored.
            if(aName == "SettingsFirmwareBeta")
            {
                // bool.Parse throws on anything other than "true" or "false" in any letter case,
                // and in that case the preference is left unchanged.
                iPreferences.FirmwareBeta = bool.Parse(aValue);
                return;
            }

            if (aName == "SettingsMasterFeed")
            {
                // Null and empty values pass, so the feed can be cleared; a relative value such as
                // "feed.xml" fails the absolute check and gets the invalid reply instead.
                if (String.IsNullOrEmpty(aValue) || Uri.IsWellFormedUriString(aValue, UriKind.Absolute))
                {
                    iPreferences.MasterFeed = aValue;
                    return;
                }
                // The rejected value is never stored, so the previous feed address stays in
                // preferences.
                aSession.Send("SettingsMasterFeedInvalid", String.Empty);
                return;
            }
        }

        private void FirmwareBetaChanged(object sender, EventArgs e)
        {
            iPage.SendJson("SettingsFirmwareBetaChanged", iPreferences.FirmwareBeta);
        }

        private void MasterFeedChanged(object sender, EventArgs e)
        {
            iPage.SendJson("SettingsMasterFeedChanged", iPreferences.MasterFeed);
        }

        private void IsUpdatingChanged(object sender, EventArgs e)
        {
            // Beta toggling is enabled only while no update is running, which matches the value
            // sent on activation.
            iPage.SendJson("SettingsEnableFirmwareBeta", !iUpdatingManager.IsUpdating);
        }
    }
}
