/*
 * Builds a catalogue for each of three surface kinds (wall, floor and ceiling). Each catalogue
 * holds the asset manager's constructions and features whose SurfaceType matches that kind or
 * "any". Json exposes the catalogues keyed by kind. GetSurfaceAbsorption maps an OptimisationV4
 * surface to absorption data by finding its construction and each of its features by type in the
 * matching catalogue. Filtering runs once, in the constructor, so later changes to the asset
 * manager's collections do not alter the catalogues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldevio.ossExaktOptimisation;
using CyreTro.Xapp;
using CpPeldevioCoUkPrivacy1;

namespace Peldevio.Konfig
{
    public class OptimisationSurfaceTypes
    {
        public OptimisationSurfaceTypes(IAssetManager aAssetManager)
        {
            iSurfaceTypes = new Dictionary<string, SurfaceType>();
            iSurfaceTypes.Add("wall", new SurfaceType("wall", aAssetManager));
            iSurfaceTypes.Add("floor", new SurfaceType("floor", aAssetManager));
            iSurfaceTypes.Add("ceiling", new SurfaceType("ceiling", aAssetManager));
        }

        public JsonObject Json
        {
            get
            {
                var json = new JsonObject();

                foreach (var pair in iSurfaceTypes)
                {
                    json.Add(pair.Key, pair.Value.Json);
                }

                return json;
            }
        }

        public SurfaceAbsorption GetSurfaceAbsorption(OptimisationV4.Surface aSurface)
        {
            // The dictionary uses case-sensitive matching, so any type other than exactly wall,
            // floor or ceiling throws KeyNotFoundException.
            var surfaceType = iSurfaceTypes[aSurface.Type];

            // Single throws if no construction matches or if more than one does, for example when
            // an "any" entry and a kind-specific entry share a type.
            var construction = surfaceType.AvailableConstructions.Single(c => c.Type == aSurface.ConstructionType);

            // Select is lazy. The feature lookups and the Width and Height reads run only when the
            // sequence is enumerated, and again on each enumeration, so an unknown feature type
            // fails at that point rather than here.
            var features = aSurface.Features.Select(feature =>
            {
                var availableFeature = surfaceType.AvailableFeatures.Single(f => f.Type == feature.Type);
                return new SurfaceAbsorption.Feature(feature.Width.Value, feature.Height.Value, availableFeature.Absorption);
            });

            return new SurfaceAbsorption(construction.Absorption, features);
        }

        private class SurfaceType
        {
            public SurfaceType(string aName, IAssetManager aAssetManager)
            {
                Name = aName;
                // Shared "any" entries sit alongside the kind's own entries, in the asset
                // manager's order.
                AvailableConstructions = aAssetManager.SurfaceConstructions.Where(s => s.SurfaceType == "any" || s.SurfaceType == aName).ToArray();
                AvailableFeatures = aAssetManager.SurfaceFeatures.Where(s => s.SurfaceType == "any" || s.SurfaceType == aName).ToArray();
            }

            public JsonObject Json
            {
                get
                {
                    var json = new JsonObject();

                    json.Add("surfaceType", new JsonValueString(Name));

                    json.Add("availableConstructions", SurfaceInfos(AvailableConstructions));
                    json.Add("availableFeatures", SurfaceInfos(AvailableFeatures));

                    return json;
                }
            }

            /// <summary>
            /// Constructions and features are emitted in the same shape with only type, name and
            /// description. Absorption values are not sent.
            /// </summary>
            private JsonArray<JsonObject> SurfaceInfos(IEnumerable<SurfaceInfo> aSurfaceInfos)
            {
                var jsonSurfaceInfos = new JsonArray<JsonObject>();

                foreach (var constr in aSurfaceInfos)
                {
                    var jsonConstruction = new JsonObject();
                    jsonConstruction.Add("type", new JsonValueString(constr.Type));
                    jsonConstruction.Add("name", new JsonValueString(constr.Name));
                    jsonConstruction.Add("description", new JsonValueString(constr.Description));

                    jsonSurfaceInfos.Add(jsonConstruction);
                }

                return jsonSurfaceInfos;
            }

            public string Name { get; private set; }
            public IEnumerable<SurfaceInfo> AvailableConstructions { get; private set; }
            public IEnumerable<SurfaceInfo> AvailableFeatures { get; private set; }
        }


        private Dictionary<string, SurfaceType> iSurfaceTypes;
    }
}
