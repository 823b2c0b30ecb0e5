/*
 * Builds the JSON for one filter: the filter's own fields at the top level, plus its name, type
 * tag, the default filter's fields and the clamper's limits.
 */
using CyreTro.Xapp;
using System;

namespace Peldevio.Konfig
{
    public class ExaktFilter<T>
    {
        public static JsonObject ToJson(string aName, string aType, T aFilter, T aDefaultFilter, ExaktFilterClamper<T> aClamper, Func<T, JsonObject> aFilterJson)
        {
            // The caller's converter supplies the base object, so the four added keys must not
            // clash with its field names.
            JsonObject ret = aFilterJson(aFilter);

            ret.Add("name", new JsonValueString(aName));
            ret.Add("type", new JsonValueString(aType));
            ret.Add("defaults", aFilterJson(aDefaultFilter));
            ret.Add("clamper", aClamper.Json);

            return ret;
        }
    }
}
