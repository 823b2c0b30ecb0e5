/*
 * Declares stored optimisation settings and their manager. Each setting has read-only properties:
 * a Guid id, a date, a room, a description, hardware and the setting text. The manager saves new
 * settings, deletes them by id string or by object, imports and exports them as files, and raises
 * SettingsChanged. Separate UI settings are read and written per hub UDN.
 */
using System;
using System.Collections.Generic;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using ohLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IExaktOptimisationSetting
        {
            Guid Id { get; }
            DateTime Date { get; }

            string Room { get; }
            string Description { get; }
            string Hardware { get; }

            string Setting { get; }
        }

        public
        interface IExaktOptimisationSettingsManager
        {
            IEnumerable<IExaktOptimisationSetting> Settings { get; }

            event EventHandler<EventArgs> SettingsChanged;

            IExaktOptimisationSetting Save(string aRoom, string aDescription, string aHardware, string aSetting);
            void Delete(string aId);
            void Delete(IExaktOptimisationSetting aSetting);
            uint Import(string aFilename);

            uint Export(string aFilename, IEnumerable<string> aIds);
        }

        public interface IExaktOptimisationUiSettingsManager
        {
            ExaktOptimisationUiSettings Get(string aHubUdn);
            void Set(ExaktOptimisationUiSettings aSettings);
        }
    }
}
