/*
 * Writes the speaker catalogue into a caller-supplied JSON object. The space configurator's
 * physical speaker designs are grouped by manufacturer id and the groups are sorted by id, with
 * the "peldevio" group moved first. Each group becomes a manufacturer entry whose nested models
 * are sorted by the name of the asset manager's variant for each design. A fixed "Other Speaker"
 * entry is then built from the configurator's other design. Both collaborators are supplied at
 * construction and read again on each AddToJson call, which adds the keys speakerTypes and
 * otherSpeakerType.
 */
using System.Collections.Generic;
using System.Linq;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class OptimisationSpeakerTypes
    {
        public OptimisationSpeakerTypes(SpaceConfigurator aSpaceConfigurator, IAssetManager aAssetManager)
        {
            iSpaceConfigurator = aSpaceConfigurator;

            iAssetManager = aAssetManager;
        }

        public void AddToJson(JsonObject aJson)
        {
            var grouped = iSpaceConfigurator.PhysicalSpeakerDesigns.GroupBy(psd => psd.SpeakerTypeId.ManufacturerId).OrderBy(g => g.Key).ToList();

            // move peldevio to front
            var peldevio = grouped.SingleOrDefault(g => g.Key == "peldevio");
            // GroupBy makes keys unique, so at most one group matches and SingleOrDefault returns
            // null when no design has that manufacturer. For example, keys [acme, peldevio, zed]
            // become [peldevio, acme, zed].
            if (peldevio != null)
            {
                grouped.Remove(peldevio);
                grouped.Insert(0, peldevio);
            }

            

            var jsonSpeakerTypes = new JsonArray<JsonObject>();

            foreach (var group in grouped)
            {
                // get speaker models sorted by name
                var speakerModels = group.OrderBy(spkr => iAssetManager.GetSpeakerVariant(spkr.SpeakerTypeId).Name);

                var jsonSpeakerModels = new JsonArray<JsonObject>();

                foreach (var speakerModel in speakerModels)
                {
                    // The variant is fetched a second time here, after the lookups made for
                    // sorting, to read its name and image.
                    var speakerType = iAssetManager.GetSpeakerVariant(speakerModel.SpeakerTypeId);

                    var metrics = speakerModel.SpeakerMetrics;

                    var jsonSpeakerModel = new JsonObject();

                        jsonSpeakerModel.Add("id", new JsonValueString(speakerModel.SpeakerTypeId.ModelId));
                        jsonSpeakerModel.Add("name", new JsonValueString(speakerType.Name));
                        jsonSpeakerModel.Add("imageUri", new JsonValueString(speakerType.ImageUri));
                        jsonSpeakerModel.Add("xyMeasurement", new JsonValueString(metrics.XYMeas));
                        jsonSpeakerModel.Add("zMeasurement", new JsonValueString(metrics.ZMeas));
                        // Any space type other than SpaceMeasured is reported as "point".
                        jsonSpeakerModel.Add("optimisationType", new JsonValueString(speakerModel.SpaceType == ESpaceType.SpaceMeasured ? "space" : "point"));

                    jsonSpeakerModels.Add(jsonSpeakerModel);
                }

                // The group key is the manufacturer id shared by every design in the group, so one
                // manufacturer lookup serves all its models.
                var manufacturerType = iAssetManager.GetManufacturerInfo(group.Key);

                var jsonSpeakerType = new JsonObject();

                    jsonSpeakerType.Add("id", new JsonValueString(manufacturerType.Id));
                    jsonSpeakerType.Add("name", new JsonValueString(manufacturerType.Name));
                    jsonSpeakerType.Add("imageUri", new JsonValueString(manufacturerType.ImageUri));
                    jsonSpeakerType.Add("models", jsonSpeakerModels);

                jsonSpeakerTypes.Add(jsonSpeakerType);
            }

            // Manufacturers appear in the reordered list order, each carrying its nested models
            // array.
            aJson.Add("speakerTypes", jsonSpeakerTypes);

            // add other speaker option
            var jsonOtherSpeaker = new JsonObject();

                // Unlike the catalogue entries, the names and image here are fixed strings rather
                // than asset-manager lookups. The keys also differ: manufacturerId, modelId,
                // manufacturerName and modelName replace id and name.
                jsonOtherSpeaker.Add("manufacturerId", new JsonValueString(iSpaceConfigurator.OtherPhysicalSpeakerDesign.SpeakerTypeId.ManufacturerId));
                jsonOtherSpeaker.Add("modelId", new JsonValueString(iSpaceConfigurator.OtherPhysicalSpeakerDesign.SpeakerTypeId.ModelId));
                jsonOtherSpeaker.Add("manufacturerName", new JsonValueString(""));
                jsonOtherSpeaker.Add("modelName", new JsonValueString("Other Speaker"));
                jsonOtherSpeaker.Add("imageUri", new JsonValueString("../images/SpeakerUnknown.png"));
                jsonOtherSpeaker.Add("xyMeasurement", new JsonValueString(iSpaceConfigurator.OtherPhysicalSpeakerDesign.SpeakerMetrics.XYMeas));
                jsonOtherSpeaker.Add("zMeasurement", new JsonValueString(iSpaceConfigurator.OtherPhysicalSpeakerDesign.SpeakerMetrics.ZMeas));
                jsonOtherSpeaker.Add("optimisationType", new JsonValueString(iSpaceConfigurator.OtherPhysicalSpeakerDesign.SpaceType == ESpaceType.SpaceMeasured ? "space" : "point"));

            aJson.Add("otherSpeakerType", jsonOtherSpeaker);
        }

        private SpaceConfigurator iSpaceConfigurator;
        private IAssetManager iAssetManager;
    }
}
