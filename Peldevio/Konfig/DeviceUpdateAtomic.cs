/*
 * Bundles several device updates into one that runs as a unit: the Exakt updates passed in,
 * followed by one more update appended last. Prepare and Apply forward to each child in that
 * order, the Konfig flag is true when any child needs it, and the JSON nests every child's JSON
 * under Updates next to the device description.
 */
namespace Peldevio.Konfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Peldevio.ossExaktCompatibility;

    using CyreTro.Xapp;

    internal class DeviceUpdateAtomic : IDeviceUpdate
    {
        private ICpDeviceReprogrammable iDevice;
        private IEnumerable<IDeviceUpdate> iUpdates;

        public DeviceUpdateAtomic(
            ICpDeviceReprogrammable aDevice,
            IDeviceUpdate aDsUpdate,
            IEnumerable<IDeviceUpdate> aExaktUpdates)
        {
            this.iDevice = aDevice;

            // Copying into a new list leaves the given sequence unchanged, and appending aDsUpdate
            // last means it is prepared and applied after every Exakt update.
            var updates = new List<IDeviceUpdate>(aExaktUpdates);
            updates.Add(aDsUpdate);
            this.iUpdates = updates;

            // The suffix keeps this Id distinct from the -incompatible update built for the same
            // MAC address.
            this.Id = aDevice.MacAddress + "-atomic";
        }

        public string Id { get; private set; }

        public JsonObject Json
        {
            get
            {
                var updates = new JsonArray<JsonObject>();

                foreach (IDeviceUpdate u in this.iUpdates)
                {
                    updates.Add(u.Json);
                }

                var json = new JsonObject();
                json.Add("Type", new JsonValueString("DeviceUpdateAtomic"));
                json.Add("Id", new JsonValueString(this.Id));
                json.Add("Updates", updates);
                json.Add("RequiresKonfigUpdate", new JsonValueBool(this.RequiresKonfigUpdate));
                json.Add("Description", this.iDevice.Json);
                return json;
            }
        }

        public bool RequiresKonfigUpdate
        {
            get
            {
                // True as soon as one child needs a Konfig update; the list is never empty because
                // aDsUpdate is always added.
                return this.iUpdates.Any(u => u.RequiresKonfigUpdate);
            }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// This update takes no parameters, so any call fails the assertion.
        /// </summary>
        public void SetParameter(string aKey, string aValue)
        {
            // No parameters
            Assert.Check(false);
        }

        public void Prepare()
        {
            foreach (IDeviceUpdate u in this.iUpdates)
            {
                u.Prepare();
            }
        }

        public void Apply(string aPrivacyDetails, Action aChanged)
        {
            foreach (IDeviceUpdate u in this.iUpdates)
            {
                u.Apply(aPrivacyDetails, aChanged);
            }
        }
    }
}
