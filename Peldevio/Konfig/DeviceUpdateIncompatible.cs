/*
 * Offers a choice between two alternative sets of device updates, each tied to a version string,
 * and runs only the chosen set. The choice lives in iDo1, which starts true and is read and
 * changed through the do1 parameter. Prepare, Apply and RequiresKonfigUpdate all read it to pick
 * iUpdates1 or iUpdates2. The JSON lists both sets with their versions, or only the first when no
 * second set was given.
 */
namespace Peldevio.Konfig
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Peldevio.ossExaktCompatibility;

    using CyreTro.Xapp;

    internal class DeviceUpdateIncompatible : IDeviceUpdate
    {
        private ICpDeviceReprogrammable iDevice;
        private IEnumerable<IDeviceUpdate> iUpdates1;
        private IEnumerable<IDeviceUpdate> iUpdates2;

        private string iVersion1;
        private string iVersion2;

        private bool iDo1;

        /// <summary>
        /// Single-option form: the second set and its version are null, so the JSON carries only
        /// Updates1 and Version1.
        /// </summary>
        public DeviceUpdateIncompatible(ICpDeviceReprogrammable aDevice, IEnumerable<IDeviceUpdate> aUpdates1, string aVersion1)
            : this(aDevice, aUpdates1, null, aVersion1, null)
        {
        }

        public DeviceUpdateIncompatible(
            ICpDeviceReprogrammable aDevice,
            IEnumerable<IDeviceUpdate> aUpdates1,
            IEnumerable<IDeviceUpdate> aUpdates2,
            string aVersion1,
            string aVersion2)
        {
            this.iDevice = aDevice;
            // ToArray takes a snapshot of each sequence, so later loops see a fixed list and do
            // not rerun a deferred query.
            this.iUpdates1 = aUpdates1.ToArray();
            this.iUpdates2 = aUpdates2 != null ? aUpdates2.ToArray() : null;
            this.iVersion1 = aVersion1;
            this.iVersion2 = aVersion2;
            this.iDo1 = true;
            // Follows the MAC-based Id pattern of the atomic update, with its own suffix.
            this.Id = aDevice.MacAddress + "-incompatible";
        }

        public string Id { get; private set; }

        public JsonObject Json
        {
            get
            {
                var json = new JsonObject();
                json.Add("Type", new JsonValueString("DeviceUpdateIncompatible"));
                json.Add("Id", new JsonValueString(this.Id));
                json.Add("RequiresKonfigUpdate", new JsonValueBool(this.RequiresKonfigUpdate));
                json.Add("Description", this.iDevice.Json);
                // Do1 reports the current choice so a client can see which set Prepare and Apply
                // would use.
                json.Add("Do1", new JsonValueBool(this.iDo1));

                var updates1 = new JsonArray<JsonObject>();
                foreach (IDeviceUpdate u in this.iUpdates1)
                {
                    updates1.Add(u.Json);
                }

                json.Add("Updates1", updates1);
                json.Add("Version1", new JsonValueString(this.iVersion1));

                if (this.iUpdates2 != null)
                {
                    var updates2 = new JsonArray<JsonObject>();
                    foreach (IDeviceUpdate u in this.iUpdates2)
                    {
                        updates2.Add(u.Json);
                    }

                    json.Add("Updates2", updates2);
                    json.Add("Version2", new JsonValueString(this.iVersion2));
                }

                return json;
            }
        }

        public bool RequiresKonfigUpdate
        {
            get
            {
                // iDo1 is read on each call, so the answer follows the latest SetParameter; for
                // example, after do1=false only iUpdates2 is checked.
                return (this.iDo1 ? this.iUpdates1 : this.iUpdates2).Any(u => u.RequiresKonfigUpdate);
            }
        }

        public Dictionary<string, string> Parameters
        {
            get
            {
                // A fresh dictionary on each read; bool.ToString gives "True" or "False", which
                // bool.Parse in SetParameter accepts back.
                return new Dictionary<string, string>
                    {
                        { "do1", this.iDo1.ToString() }
                    };
            }
        }

        public void SetParameter(string aKey, string aValue)
        {
            if (aKey == "do1")
            {
                // bool.Parse throws FormatException for any text other than true or false
                // (case-insensitive), and iDo1 then keeps its old value.
                this.iDo1 = bool.Parse(aValue);
                return;
            }

            // Any key other than do1 fails the assertion.
            Assert.Check(false);
        }

        public void Prepare()
        {
            foreach (IDeviceUpdate u in this.iDo1 ? this.iUpdates1 : this.iUpdates2)
            {
                u.Prepare();
            }
        }

        public void Apply(string aPrivacyDetails, Action aChanged)
        {
            foreach (IDeviceUpdate u in this.iDo1 ? this.iUpdates1 : this.iUpdates2)
            {
                u.Apply(aPrivacyDetails, aChanged);
            }
        }
    }
}
