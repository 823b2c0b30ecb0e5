/*
 * Keeps one room optimisation record in step with the current speakers and edits it from JSON. A
 * new document starts from fixed defaults, while one loaded from XML gets its missing filters
 * filled in. Both constructors end by calling SetSystem, which matches stored per-speaker
 * parameters to the live speakers. SetParameters, SetFilters and CalculateFilters change the
 * record and then call ApplyClamping, as XML loading does, so filter values stay within the
 * clampers' limits. Json and Xml turn the record into outgoing data, and Json relies on the
 * speaker list from the last SetSystem call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktOptimisation;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class OptimisationDocument
    {
        /// <summary>
        /// The record every public member reads or writes; Xml serialises this object as it stands.
        /// </summary>
        private OptimisationV4 iOptimisation;
        /// <summary>
        /// Stored speaker entries that no current speaker claimed in the last SetSystem call. They
        /// are kept out of Parameters.Speakers, so they are not serialised, but the next SetSystem
        /// call can still match them.
        /// </summary>
        private IEnumerable<OptimisationV4.Speaker> iUnusedSpeakerParameters;
        /// <summary>
        /// Speakers from the last SetSystem call. They are used to spot stored entries that only
        /// hold defaults, to fill serial number and flags in Json, and as input to the calculator.
        /// </summary>
        private IEnumerable<IExaktOptimiserSpeaker> iSpeakers;

        /// <summary>
        /// Shelf defaults serve as starting filters and as the reference values passed to ToJson. A
        /// new document is given these same instances as its filters.
        /// </summary>
        private FilterShelf1 iBassFilterDefault;
        private FilterShelf1 iTrebleFilterDefault;
        private FilterBell iCustomFilterDefault;

        /// <summary>
        /// Starts with empty speaker collections, so the first SetSystem call keeps every stored
        /// entry, because nothing matches the default-only check.
        /// </summary>
        private OptimisationDocument()
        {
            iUnusedSpeakerParameters = new OptimisationV4.Speaker[0];
            iSpeakers = new IExaktOptimiserSpeaker[0];

            iBassFilterDefault = new FilterShelf1 { FrequencyHz = 100, GainDb = 0, LowShelf = true };
            iTrebleFilterDefault = new FilterShelf1 { FrequencyHz = 8000, GainDb = 0, LowShelf = false };
            iCustomFilterDefault = new FilterBell { FrequencyHz = 100, GainDb = 0, Q = 0.5 };
        }

        public OptimisationDocument(IEnumerable<IExaktOptimiserSpeaker> aSpeakers) : this()
        {
            iOptimisation = new OptimisationV4();

            // HaveChanged starts true because no filters have been calculated for these parameters
            // yet.
            iOptimisation.Parameters = new OptimisationV4.RoomParameters();
            iOptimisation.Parameters.HaveChanged = true;
            // Dimensions and listening position stay null until SetParameters supplies them.
            iOptimisation.Parameters.RoomDimensions = null;
            iOptimisation.Parameters.ListeningPosition = null;
            // Six surfaces with no features and an unknown construction type. Json writes them in
            // this order, and SetParameters replaces the whole array.
            iOptimisation.Parameters.Surfaces = new[]
            {
                new OptimisationV4.Surface { Name = "Front Wall", Type = "wall", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
                new OptimisationV4.Surface { Name = "Rear Wall", Type = "wall", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
                new OptimisationV4.Surface { Name = "Left Wall", Type = "wall", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
                new OptimisationV4.Surface { Name = "Right Wall", Type = "wall", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
                new OptimisationV4.Surface { Name = "Floor", Type = "floor", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
                new OptimisationV4.Surface { Name = "Ceiling", Type = "ceiling", ConstructionType = "unknown", Features = new OptimisationV4.Feature[0] },
            };
            iOptimisation.Parameters.Speakers = new OptimisationV4.Speaker[0];
            iOptimisation.Parameters.AdditionalSubwoofers = new OptimisationV4.AdditionalSubwoofer[0];

            // While this is null, Json emits no room mode filters and ApplyClamping skips them.
            // Room mode entries can only be set through SetFilters once CalculateFilters or the
            // XML has supplied a value here.
            iOptimisation.RoomModeOptimisation = null;
            iOptimisation.BoundaryOptimisation = new OptimisationV4.BoundaryOpt[0];
            iOptimisation.TimeOfFlightOptimisations = new OptimisationV4.TimeOfFlightOpt[0];
            iOptimisation.SpeakerDelayOptimisations = new OptimisationV4.SpeakerDelayOpt[0];

            iOptimisation.BassFilter = iBassFilterDefault;
            iOptimisation.TrebleFilter = iTrebleFilterDefault;
            // Four custom filters, so names "Custom filter 1" to "Custom filter 4". All four slots
            // hold the one default instance until a filter or a clamp result replaces them.
            iOptimisation.CustomFilters = Enumerable.Repeat(iCustomFilterDefault, 4).ToArray();

            // Parameters.Speakers is empty here, so every speaker goes through the default step in
            // SetSystem.
            SetSystem(aSpeakers);
        }

        public OptimisationDocument(string aOptimisationXml, IEnumerable<IExaktOptimiserSpeaker> aSpeakers) : this()
        {
            // The factory builds the record from XML. Only subwoofers, bass and treble are patched
            // below when absent.
            iOptimisation = new OptimisationV4Factory().Create(aOptimisationXml);
            if (iOptimisation.Parameters.AdditionalSubwoofers == null)
            {
                // older versions didn't include this, so set to empty array by default
                iOptimisation.Parameters.AdditionalSubwoofers = new OptimisationV4.AdditionalSubwoofer[0];
            }
            if (iOptimisation.BassFilter == null)
            {
                // Without a bass filter, ApplyClamping and Json would have no filter to work on.
                iOptimisation.BassFilter = iBassFilterDefault;
            }
            if (iOptimisation.TrebleFilter == null)
            {
                iOptimisation.TrebleFilter = iTrebleFilterDefault;
            }

            // Clamping runs before SetSystem, so the bass clamper choice uses the speaker list
            // stored in the XML, not the one rebuilt from aSpeakers.
            ApplyClamping();

            SetSystem(aSpeakers);
        }

        /// <summary>
        /// Rebuilds Parameters.Speakers so each entry in aSpeakers has exactly one entry. First,
        /// stored entries that only hold defaults for an unchanged speaker are dropped, and
        /// leftovers from earlier calls are added back. Then matching runs in three passes: exact,
        /// then type and channel, then channel only. Any speaker still unmatched gets defaults. For
        /// example, a stored entry (device A, index 0, FrontLeft, type X, ideal position set) and a
        /// new speaker (device B, index 0, FrontLeft, type X) fail the first pass but match in the
        /// second. That gives device B A's positions.
        /// </summary>
        public void SetSystem(IEnumerable<IExaktOptimiserSpeaker> aSpeakers)
        {
            // Entries dropped here match what the default step below would rebuild for the same
            // speaker, so dropping them loses nothing.
            var unmatched = iOptimisation.Parameters.Speakers
                // remove any that no longer exist, or still exist but have been reconfigured
                .Where(p =>
                {
                    // see if this speaker still exists with the same parameters
                    var other = iSpeakers.FirstOrDefault(s => s.DeviceId == p.DeviceId && s.Index == p.Index);
                    if (other != null)
                    {
                        // "Unchanged" means the same type (both untyped with Unset space, or equal
                        // type with SpaceMeasured) and the same channel. It also requires that the
                        // entry is not enabled and has no final or ideal position.
                        if (((other.SpeakerTypeId == null && p.ManufacturerId == null && p.ModelId == null && p.SpaceType == ESpaceType.Unset)
                            || (other.SpeakerTypeId != null && other.SpeakerTypeId == new SpeakerTypeId(p.ManufacturerId, p.ModelId) && p.SpaceType == ESpaceType.SpaceMeasured))
                            && other.Channel == p.Channel
                            && !p.FinalEnabled && p.FinalPosition == null && p.IdealPosition == null)
                        {
                            // Dropping the entry means the speaker will be rebuilt with defaults
                            // later, or be claimed by another stored entry.
                            return false;
                        }
                    }
                    return true;
                })
                .Concat(iUnusedSpeakerParameters)
                .ToList();

            var matched = new List<OptimisationV4.Speaker>();
            
            // firstly match any that exactly match on all criteria
            var notMatched = aSpeakers.Where(speaker =>
            {
                var match = unmatched.FirstOrDefault(p =>
                    (speaker.SpeakerTypeId == null || speaker.SpeakerTypeId == new SpeakerTypeId(p.ManufacturerId, p.ModelId)) &&
                    speaker.Channel == p.Channel && speaker.DeviceId == p.DeviceId && speaker.Index == p.Index);
                if (match != null)
                {
                    // Removing the entry means each stored entry can be claimed by only one
                    // speaker. Pass one keeps the stored object itself, with all its values.
                    unmatched.Remove(match);
                    matched.Add(match);
                    return false;   // the speaker has matched, remove from collection
                }
                return true;
            }).ToList();

            // now try to match any that match on room and type
            notMatched = notMatched.Where(speaker =>
            {
                // Device and index are ignored here, so a replaced unit of the same type on the
                // same channel keeps the earlier positions under its own identity.
                var match = unmatched.FirstOrDefault(p =>
                    (speaker.SpeakerTypeId == null || speaker.SpeakerTypeId == new SpeakerTypeId(p.ManufacturerId, p.ModelId)) &&
                    speaker.Channel == p.Channel);
                if (match != null)
                {
                    unmatched.Remove(match);
                    matched.Add(new OptimisationV4.Speaker
                    {
                        // from the parameter
                        Channel = match.Channel,
                        ManufacturerId = match.ManufacturerId,
                        ModelId = match.ModelId,
                        SpaceType = match.SpaceType,
                        FinalEnabled = match.FinalEnabled,
                        FinalPosition = match.FinalPosition,
                        IdealPosition = match.IdealPosition,
                        // from the speaker
                        DeviceId = speaker.DeviceId,
                        Index = speaker.Index,
                    });
                    return false;   // the speaker has matched, remove from collection
                }
                return true;
            }).ToList();

            // now try to match any that match on room
            notMatched = notMatched.Where(speaker =>
            {
                // Only the channel has to agree. Positions come from the stored entry, while type
                // and space type are recomputed from the live speaker, as in the default step.
                var match = unmatched.FirstOrDefault(p => p.Channel == speaker.Channel);
                if (match != null)
                {
                    unmatched.Remove(match);
                    matched.Add(new OptimisationV4.Speaker
                    {
                        // from the parameter
                        Channel = match.Channel,
                        FinalEnabled = match.FinalEnabled,
                        FinalPosition = match.FinalPosition,
                        IdealPosition = match.IdealPosition,
                        // from the speaker
                        DeviceId = speaker.DeviceId,
                        Index = speaker.Index,
                        ManufacturerId = speaker.SpeakerTypeId != null ? speaker.SpeakerTypeId.ManufacturerId : null,
                        ModelId = speaker.SpeakerTypeId != null ? speaker.SpeakerTypeId.ModelId : null,
                        SpaceType = speaker.SpeakerTypeId != null ? ESpaceType.SpaceMeasured : ESpaceType.Unset,
                    });
                    return false;   // the speaker has matched, remove from collection
                }
                return true;
            }).ToList();

            // and finally anything left just gets the default values
            foreach (var speaker in notMatched)
            {
                // Defaults take identity, channel and type from the speaker, leave it disabled and
                // set no positions. The sort after this loop uses Single on aSpeakers, so two
                // speakers with the same DeviceId and Index would throw.
                matched.Add(new OptimisationV4.Speaker
                {
                    // from the speaker
                    DeviceId = speaker.DeviceId,
                    Index = speaker.Index,
                    Channel = speaker.Channel,
                    ManufacturerId = speaker.SpeakerTypeId != null ? speaker.SpeakerTypeId.ManufacturerId : null,
                    ModelId = speaker.SpeakerTypeId != null ? speaker.SpeakerTypeId.ModelId : null,
                    SpaceType = speaker.SpeakerTypeId != null ? ESpaceType.SpaceMeasured : ESpaceType.Unset,
                    // defaults
                    FinalEnabled = false,
                    FinalPosition = null,
                    IdealPosition = null,
                });
            }

            // non-subwoofers first, then sorted by channel
            iOptimisation.Parameters.Speakers = matched.OrderBy(p => aSpeakers.Single(s => s.DeviceId == p.DeviceId && s.Index == p.Index).IsSubwoofer).ThenBy(p => p.Channel).ToArray();

            // Entries left over here stay available for a later call instead of being discarded.
            iUnusedSpeakerParameters = unmatched;
            // Assigned last, so the drop check at the start of the next call compares against this
            // call's speakers.
            iSpeakers = aSpeakers;
        }

        public JsonObject Json
        {
            get
            {
                // Builds "roomParameters", then the filter groups and finally "nonZeroFilters".
                // The filter names produced here are the ones SetFilters parses back.
                var optimisation = new JsonObject();

                var parameters = new JsonObject();
                parameters.Add("HaveChanged", new JsonValueBool(iOptimisation.Parameters.HaveChanged));
                parameters.Add("RoomDimensions", iOptimisation.Parameters.RoomDimensions.ToJson());
                parameters.Add("ListeningPosition", iOptimisation.Parameters.ListeningPosition.ToJson());

                var surfaces = new JsonArray<JsonObject>();
                foreach (var surface in iOptimisation.Parameters.Surfaces)
                {
                    var json = new JsonObject();
                    json.Add("name", new JsonValueString(surface.Name));
                    json.Add("type", new JsonValueString(surface.Type));
                    json.Add("constructionType", new JsonValueString(surface.ConstructionType));
                    var featuresJson = new JsonArray<JsonObject>();
                    foreach (var feature in surface.Features)
                    {
                        var jsonFeature = new JsonObject();
                        // Feature fields are written only when present, which matches
                        // SetParameters, where each key is optional.
                        if (!string.IsNullOrEmpty(feature.Type))
                        {
                            jsonFeature.Add("type", new JsonValueString(feature.Type));
                        }
                        if (feature.Width != null)
                        {
                            jsonFeature.Add("width", new JsonValueDouble(feature.Width.Value));
                        }
                        if (feature.Height != null)
                        {
                            jsonFeature.Add("height", new JsonValueDouble(feature.Height.Value));
                        }
                        featuresJson.Add(jsonFeature);
                    }
                    json.Add("features", featuresJson);
                    surfaces.Add(json);
                }
                parameters.Add("Surfaces", surfaces);

                var subwoofers = new JsonArray<JsonObject>();
                foreach (var sub in iOptimisation.Parameters.AdditionalSubwoofers)
                {
                    var json = new JsonObject();
                    json.Add("Position", sub.Position.ToJson());
                    // TypeId is an object only when both ids are non-empty, and otherwise JSON
                    // null. SetParameters reads it back through HasValues.
                    if (!string.IsNullOrEmpty(sub.ManufacturerId) && !string.IsNullOrEmpty(sub.ModelId))
                    {
                        var id = new JsonObject();
                        id.Add("manufacturerId", new JsonValueString(sub.ManufacturerId));
                        id.Add("modelId", new JsonValueString(sub.ModelId));
                        json.Add("TypeId", id);
                    }
                    else
                    {
                        json.Add("TypeId", new JsonValueNull());
                    }
                    subwoofers.Add(json);
                }
                parameters.Add("Subwoofers", subwoofers);

                var speakers = new JsonArray<JsonObject>();
                foreach (var speaker in iOptimisation.Parameters.Speakers)
                {
                    var json = new JsonObject();
                    json.Add("DeviceId", new JsonValueString(speaker.DeviceId));
                    json.Add("Index", new JsonValueUint(speaker.Index));
                    json.Add("FinalEnabled", new JsonValueBool(speaker.FinalEnabled));
                    json.Add("IdealPosition", speaker.IdealPosition.ToJson());
                    json.Add("FinalPosition", speaker.FinalPosition.ToJson());

                    // these names are misleading and don't refect the actual parameters, but they match XAPP, so doesn't matter
                    if (speaker.Channel == EUserChannel.FrontLeft)
                    {
                        json.Add("Channel", new JsonValueString("Left"));
                    }
                    else if (speaker.Channel == EUserChannel.FrontRight)
                    {
                        json.Add("Channel", new JsonValueString("Right"));
                    }
                    else
                    {
                        json.Add("Channel", new JsonValueString(speaker.Channel.ToString()));
                    }

                    if (!string.IsNullOrEmpty(speaker.ManufacturerId) && !string.IsNullOrEmpty(speaker.ModelId))
                    {
                        var id = new JsonObject();
                        id.Add("manufacturerId", new JsonValueString(speaker.ManufacturerId));
                        id.Add("modelId", new JsonValueString(speaker.ModelId));
                        json.Add("TypeId", id);
                    }
                    else
                    {
                        json.Add("TypeId", new JsonValueNull());
                    }

                    // Space type is written as its enum name.
                    json.Add("spaceType", new JsonValueString(speaker.SpaceType.ToString()));

                    // Single throws unless exactly one current speaker has this DeviceId and
                    // Index. SetSystem builds every entry from a speaker in the list it stores,
                    // which provides that pairing.
                    var speakerParameters = iSpeakers.Single(s => s.DeviceId == speaker.DeviceId && s.Index == speaker.Index);
                    json.Add("SerialNumber", new JsonValueString(speakerParameters.SerialNumber));
                    json.Add("isExakt", new JsonValueBool(speakerParameters.IsExakt));
                    // True for subwoofers and for the front left channel, and false for every
                    // other channel.
                    json.Add("measureToLeftWall", new JsonValueBool(speakerParameters.IsSubwoofer || speaker.Channel == EUserChannel.FrontLeft));

                    speakers.Add(json);
                }
                parameters.Add("Speakers", speakers);
                optimisation.Add("roomParameters", parameters);

                var roomModeFilters = new JsonArray<JsonObject>();
                // Counts filters whose gain is not zero across room modes, bass, treble and custom
                // filters. For example, room modes at -3 dB and 0 dB, bass 0, treble +1 and all
                // custom filters at 0 give 2.
                uint nonZeroCount = 0;
                if (iOptimisation.RoomModeOptimisation != null)
                {
                    // AdjustedFilters is read with the same index as Outputs.RoomModes, so the two
                    // arrays are paired by position.
                    for (int i = 0; i < iOptimisation.RoomModeOptimisation.Outputs.RoomModes.Length; i++)
                    {
                        var roomMode = iOptimisation.RoomModeOptimisation.Outputs.RoomModes[i];
                        // Index 2 with order X>0, Y=0, Z>0 gives "Room mode 3: [L-H]". SetFilters
                        // reads back only the number before the colon.
                        var name = string.Format("Room mode {0}: [{1}{2}{3}]", i + 1,
                            roomMode.Order.X > 0 ? "L" : "-",
                            roomMode.Order.Y > 0 ? "W" : "-",
                            roomMode.Order.Z > 0 ? "H" : "-");

                        // The user-adjusted filter is written with the computed filter as its
                        // reference, and bounds come from a clamper built from that computed
                        // filter.
                        roomModeFilters.Add(ExaktFilterBell.ToJson(name, iOptimisation.RoomModeOptimisation.AdjustedFilters[i], roomMode.Filter, new ExaktFilterClamperRoomModes(roomMode.Filter)));

                        if (iOptimisation.RoomModeOptimisation.AdjustedFilters[i].GainDb != 0) nonZeroCount++;
                    }
                }
                optimisation.Add("roomModeFilters", roomModeFilters);

                // keltik needs wider clamping than other boxes
                var isKeltik = iOptimisation.Parameters.Speakers.Any(s => s.ModelId == "keltik");
                ExaktFilterClamperShelf1 bassClamper = isKeltik ? (ExaktFilterClamperShelf1)new ExaktFilterClamperBassKeltik() : new ExaktFilterClamperBass();
                optimisation.Add("bassFilter", ExaktFilterShelf1.ToJson("Bass Shelf", iOptimisation.BassFilter, iBassFilterDefault, bassClamper));
                if (iOptimisation.BassFilter.GainDb != 0) nonZeroCount++;
                optimisation.Add("trebleFilter", ExaktFilterShelf1.ToJson("Treble Shelf", iOptimisation.TrebleFilter, iTrebleFilterDefault, new ExaktFilterClamperTreble()));
                if (iOptimisation.TrebleFilter.GainDb != 0) nonZeroCount++;

                var customFilters = new JsonArray<JsonObject>();

                for (int i = 0; i < iOptimisation.CustomFilters.Length; i++)
                {
                    // Names run from "Custom filter 1" upward, and SetFilters turns them back into
                    // zero-based indices.
                    var name = string.Format("Custom filter {0}", i + 1);
                    customFilters.Add(ExaktFilterBell.ToJson(name, iOptimisation.CustomFilters[i], iCustomFilterDefault, new ExaktFilterClamperCustom()));
                    if (iOptimisation.CustomFilters[i].GainDb != 0) nonZeroCount++;
                }
                optimisation.Add("customFilters", customFilters);

                optimisation.Add("nonZeroFilters", new JsonValueUint(nonZeroCount));

                return optimisation;
            }
        }

        public string Xml
        {
            // Serialises the whole record, including filters and optimisation outputs, but not
            // iUnusedSpeakerParameters or iSpeakers.
            get { return Serialiser.Serialise(iOptimisation); }
        }

        public OptimisationV4.RoomParameters RoomParameters
        {
            get { return iOptimisation.Parameters; }
        }

        public void SetParameters(JObject aJson, SpaceConfigurator aSpaceConfigurator)
        {
            // Marks the parameters as newer than the calculated outputs, and CalculateFilters
            // clears the flag again.
            iOptimisation.Parameters.HaveChanged = true;
            iOptimisation.Parameters.RoomDimensions = aJson["RoomDimensions"].ToVectorNullable();
            iOptimisation.Parameters.ListeningPosition = aJson["ListeningPosition"].ToVectorNullable();
            // The height of the listening position is always overwritten with a fixed value,
            // whatever the JSON carried.
            iOptimisation.Parameters.ListeningPosition.Z = 0.92;

            // Surfaces and subwoofers are replaced in full from the JSON, while speakers are only
            // updated where they already exist.
            iOptimisation.Parameters.Surfaces = aJson["Surfaces"].Select(json => new OptimisationV4.Surface
            {
                Name = (string)json["name"],
                Type = (string)json["type"],
                ConstructionType = (string)json["constructionType"],
                Features = json["features"].Select(jsonFeature =>
                {
                    var feature = new OptimisationV4.Feature();
                    if (jsonFeature["type"] != null)
                    {
                        feature.Type = (string)jsonFeature["type"];
                    }
                    if (jsonFeature["width"] != null)
                    {
                        // Width and height are read as strings and converted with DoubleConverter.
                        feature.Width = DoubleConverter.ToDouble((string)jsonFeature["width"]);
                    }
                    if (jsonFeature["height"] != null)
                    {
                        feature.Height = DoubleConverter.ToDouble((string)jsonFeature["height"]);
                    }
                    return feature;
                }).ToArray()
            }).ToArray();

            // A null TypeId has no values, so both ids become null, which mirrors what Json
            // writes.
            iOptimisation.Parameters.AdditionalSubwoofers = aJson["Subwoofers"].Select(json =>
                new OptimisationV4.AdditionalSubwoofer
                {
                    Position = json["Position"].ToVectorNullable(),
                    ManufacturerId = json["TypeId"].HasValues ? (string)json["TypeId"]["manufacturerId"] : null,
                    ModelId = json["TypeId"].HasValues ? (string)json["TypeId"]["modelId"] : null,
                }).ToArray();

            // keep the speaker order, though don't need to preserve it
            foreach (var json in aJson["Speakers"])
            {
                var deviceId = (string)json["DeviceId"];
                var index = (uint)json["Index"];
                // Speakers in the JSON with no matching stored entry are ignored, and stored
                // entries missing from the JSON keep their values.
                var speaker = iOptimisation.Parameters.Speakers.SingleOrDefault(p => p.DeviceId == deviceId && p.Index == index);
                if (speaker != null)
                {
                    speaker.FinalEnabled = (bool)json["FinalEnabled"];
                    // A final position is kept only while the speaker is enabled.
                    speaker.FinalPosition = speaker.FinalEnabled ? json["FinalPosition"].ToVectorNullable() : null;
                    speaker.IdealPosition = json["IdealPosition"].ToVectorNullable();
                    speaker.ManufacturerId = json["TypeId"].HasValues ? (string)json["TypeId"]["manufacturerId"] : null;
                    speaker.ModelId = json["TypeId"].HasValues ? (string)json["TypeId"]["modelId"] : null;
                    // Space type comes from the design whose ids match. Single throws if no
                    // design, or more than one, has that pair.
                    speaker.SpaceType = string.IsNullOrEmpty(speaker.ManufacturerId) || string.IsNullOrEmpty(speaker.ModelId) ? ESpaceType.Unset :
                        aSpaceConfigurator.AllPhysicalSpeakerDesigns.Single(p => p.SpeakerTypeId.ManufacturerId == speaker.ManufacturerId && p.SpeakerTypeId.ModelId == speaker.ModelId).SpaceType;
                }
            }
            // Clamping runs after the speakers are updated, since a model change can switch the
            // bass clamper.
            ApplyClamping();
        }

        public void CalculateFilters(OptimisationCalculator aCalculator)
        {
            // Uses the current parameters and the speakers from the last SetSystem call.
            var result = aCalculator.CalculateFilters(iOptimisation.Parameters, iSpeakers);

            iOptimisation.Parameters.HaveChanged = false;
            // New room mode results replace the earlier adjusted room mode filters, and clamping
            // then fits them to the new modes.
            iOptimisation.RoomModeOptimisation = result.RoomModeOptimisation;
            iOptimisation.BoundaryOptimisation = result.BoundaryOptimisation;
            iOptimisation.TimeOfFlightOptimisations = result.TimeOfFlightOptimisations;
            iOptimisation.SpeakerDelayOptimisations = result.SpeakerDelayOptimisations;

            // Bass, treble and custom filters are not recalculated, but clamping still applies to
            // them.
            ApplyClamping();
        }

        /// <summary>
        /// Updates filters by the names Json produces. Entries are applied in order, so an unknown
        /// name throws after the earlier entries have already been stored, and clamping does not
        /// run.
        /// </summary>
        public void SetFilters(JArray aJson)
        {
            foreach (var json in aJson)
            {
                var name = (string)json["name"];

                if (name.StartsWith("Room mode "))
                {
                    // "Room mode " is 10 characters long. "Room mode 3: [L-H]" has its colon at
                    // 11, so Substring(10, 1) is "3" and the index is 2. Without a colon, "Room
                    // mode 12" gives index 11.
                    var index = int.Parse(name.IndexOf(':') != -1 ? name.Substring(10, name.IndexOf(':') - 10) : name.Substring(10), CultureInfo.InvariantCulture) - 1;
                    iOptimisation.RoomModeOptimisation.AdjustedFilters[index] = ExaktFilterBell.FromJson(json);
                }
                else if(name.StartsWith("Custom filter "))
                {
                    // "Custom filter " is 14 characters long, so "Custom filter 2" gives index 1.
                    var index = int.Parse(name.Substring(14), CultureInfo.InvariantCulture) - 1;
                    iOptimisation.CustomFilters[index] = ExaktFilterBell.FromJson(json);
                }
                else if(name == "Bass Shelf")
                {
                    iOptimisation.BassFilter = ExaktFilterShelf1.FromJson(json);
                }
                else if (name == "Treble Shelf")
                {
                    iOptimisation.TrebleFilter = ExaktFilterShelf1.FromJson(json);
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
            // Values from JSON are brought back within the clamper bounds before they are stored
            // for good.
            ApplyClamping();
        }

        /// <summary>
        /// Replaces each filter with its clamped result. Room modes use bounds from their own
        /// computed filter, the bass shelf uses the keltik-dependent clamper, and treble and custom
        /// filters each use a fixed clamper type.
        /// </summary>
        private void ApplyClamping()
        {
            if (iOptimisation.RoomModeOptimisation != null)
            {
                for (int i = 0; i < iOptimisation.RoomModeOptimisation.Outputs.RoomModes.Length; i++)
                {
                    ExaktFilterClamperBell clamper = new ExaktFilterClamperRoomModes(iOptimisation.RoomModeOptimisation.Outputs.RoomModes[i].Filter);
                    // Stays paired by index with Outputs.RoomModes, just as in Json.
                    iOptimisation.RoomModeOptimisation.AdjustedFilters[i] = clamper.Clamp(iOptimisation.RoomModeOptimisation.AdjustedFilters[i]);
                }
            }

            // keltik needs wider clamping than other boxes
            var isKeltik = iOptimisation.Parameters.Speakers.Any(s => s.ModelId == "keltik");
            ExaktFilterClamperShelf1 bassClamper = isKeltik ? (ExaktFilterClamperShelf1)new ExaktFilterClamperBassKeltik() : new ExaktFilterClamperBass();
            iOptimisation.BassFilter = bassClamper.Clamp(iOptimisation.BassFilter);

            ExaktFilterClamperShelf1 trebleClamper = new ExaktFilterClamperTreble();
            iOptimisation.TrebleFilter = trebleClamper.Clamp(iOptimisation.TrebleFilter);

            ExaktFilterClamperBell customClamper = new ExaktFilterClamperCustom();
            for (int i = 0; i < iOptimisation.CustomFilters.Length; i++)
            {
                iOptimisation.CustomFilters[i] = customClamper.Clamp(iOptimisation.CustomFilters[i]);
            }
        }
    }
}
