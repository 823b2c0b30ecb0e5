/*
 * Checks build artifacts, given as a sequence or as a JSON array, against a fixed list of rules.
 * It throws ExaktJsonException at the first rule that fails and names the offending ids. The rules
 * run in this order: unique ids, required fields, Uri unless 'ptest' is present, a parseable date,
 * allowed type and quality, 'minkonfigversion', per-type attributes, unique fallback versions, and
 * an existing fallback for each bitstream that names one. Later rules depend on earlier ones: the
 * attribute and fallback queries only avoid null maps and missing keys because the earlier checks
 * have already passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldevio.ossExaktCompatibility
{
    public class Validator
    {
        public Validator() { }

        public void Validate(string aJson)
        {
            // Deserialises into concrete BuildArtifact objects, then applies the same checks used
            // for an in-memory sequence.
            Validate(JsonConvert.DeserializeObject<List<BuildArtifact>>(aJson));
        }

        /// <summary>
        /// Each deferred query below enumerates aArtifacts again, some of them more than once. The
        /// sequence must therefore give the same items on every pass. An empty sequence passes
        /// every check.
        /// </summary>
        public void Validate(IEnumerable<IBuildArtifact> aArtifacts)
        {
            // Every artifact has unique ids
            var nonUnique = from a in aArtifacts
                            group a by a.Id into g
                            where g.Count() > 1
                            select g.Key;
            // Each repeated id is listed once; for example, ids a,b,a report 'a'. Two artifacts
            // whose Id is null group together and are reported here, before the empty-field check
            // runs.
            if (nonUnique.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain non-unique ids: " + string.Join(",", nonUnique));
            }

            // Check Id, Date, Name, Description, Type, Author, Version, Quality, Notes are present and not empty
            // Uri is present and not empty for non-ptest artifacts
            var invalid = from a in aArtifacts
                          where (string.IsNullOrEmpty(a.Id) || string.IsNullOrEmpty(a.Date) || string.IsNullOrEmpty(a.Name) || string.IsNullOrEmpty(a.Description)
                              || string.IsNullOrEmpty(a.Type) || string.IsNullOrEmpty(a.Author) || string.IsNullOrEmpty(a.Version) || string.IsNullOrEmpty(a.Quality)
                              || a.Notes == null || a.Notes.Length == 0 || a.Attributes == null)
                          select a;
            // This check must come before the ones below, because they call ContainsKey and index
            // Attributes without a null check. Uri is left out here and handled separately next.
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain missing or empty fields: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Only the presence of the 'ptest' key matters, not its value, so an empty 'ptest'
            // value still lets Uri be empty.
            invalid = from a in aArtifacts
                      where string.IsNullOrEmpty(a.Uri) && (!a.Attributes.ContainsKey("ptest"))
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain missing or empty fields: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Date is parseable
            invalid = aArtifacts.Where(a =>
            {
                try
                {
                    // Any exception from the Date extension marks the artifact invalid. The parsed
                    // value is discarded.
                    BuildArtifactExtensions.Date(a);
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            });
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain invalid date format: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Type is bitstream, fallback, speakerdesign, physicalspeakerdesign or compiler
            invalid = from a in aArtifacts
                      where a.Type != "bitstream" && a.Type != "fallback"
                         && a.Type != "speakerdesign" && a.Type != "physicalspeakerdesign" && a.Type != "compiler"
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain invalid type: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Quality is stable,beta,development,nightly
            invalid = from a in aArtifacts
                      where a.Quality != "stable" && a.Quality != "beta" && a.Quality != "development" && a.Quality != "nightly"
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts contain invalid quality: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check artifact has attribute 'minkonfigversion'
            invalid = from a in aArtifacts
                      where (!CheckAttribute(a, "minkonfigversion"))
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt artifacts must contain 'minkonfigversion' attribute: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check bitstream artifacts
            invalid = from a in aArtifacts.Where(a => a.Type == "bitstream")
                      where (!CheckAttribute(a, "exaktlink")
                          || !CheckAttribute(a, "exaktengine")
                          || !CheckAttribute(a, "pcas")
                          || !CheckAttribute(a, "channels")
                          )
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt bitstream artifacts must contain 'exaktlink', 'exaktengine', 'pcas' and 'channels' attributes: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check fallback artifacts
            invalid = from a in aArtifacts.Where(a => a.Type == "fallback")
                      where (!CheckAttribute(a, "fallbackversion"))
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt fallback artifacts must contain 'fallbackversion' attribute: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check speakerdesign artifacts
            invalid = from a in aArtifacts.Where(a => a.Type == "speakerdesign")
                      where (!CheckAttribute(a, "speakerdesignxml") || !CheckAttribute(a, "pcas") || !CheckAttribute(a, "channels") || !CheckAttribute(a, "speakertype") || !CheckAttribute(a, "streamid"))
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt speaker design artifacts must contain 'speakerdesignxml', 'pcas', 'channels', 'speakertype' and 'streamid' attributes: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check physicalspeakerdesign artifacts
            invalid = from a in aArtifacts.Where(a => a.Type == "physicalspeakerdesign")
                      where (!CheckAttribute(a, "speakerphysicalmetricsxml") || !CheckAttribute(a, "speakertype"))
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt physical speaker design artifacts must contain 'speakerphysicalmetricsxml' and 'speakertype' attributes: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Check compiler artifacts
            invalid = from a in aArtifacts.Where(a => a.Type == "compiler")
                      where (!CheckAttribute(a, "exaktengine")
                          || !CheckAttribute(a, "speakerdesignxml")
                          || !CheckAttribute(a, "speakerphysicalmetricsxml")
                          || !CheckAttribute(a, "measurementxml")
                          )
                      select a;
            if (invalid.Count() > 0)
            {
                throw new ExaktJsonException("Exakt compiler artifacts must contain 'exaktengine', 'speakerdesignxml', 'speakerphysicalmetricsxml' and 'measurementxml' attributes: " + string.Join(",", invalid.Select(a => a.Id)));
            }

            // Every fallback, if any exist, has unique version
            var fbNonUnique = from fb in aArtifacts.Where(a => a.Type == "fallback")
                              group fb by fb.Attributes["fallbackversion"] into g
                              where g.Count() > 1
                              from a in g
                              select a.Id;
            if (fbNonUnique.Count() > 0)
            {
                throw new ExaktJsonException("Exakt fallback artifacts must have unique 'fallbackversion' attributes: " + string.Join(",", fbNonUnique));
            }

            // Every bitstream that has a fallback, its fallback exists
            var missingFallback = from bs in aArtifacts.Where(a => a.Type == "bitstream")
                                  where bs.Attributes.ContainsKey("fallbackversion")
                                  where aArtifacts.Where(a => a.Type == "fallback").Where(fb => fb.Attributes["fallbackversion"] == bs.Attributes["fallbackversion"]).Count() == 0
                                  select bs;
            if (missingFallback.Count() > 0)
            {
                throw new ExaktJsonException("Fallback does not exist for bitstreams: " + string.Join(",",missingFallback.Select(a => a.Id)));
            }
 
        }

        /// <summary>
        /// Returns true only when the key exists and its value is neither null nor empty.
        /// </summary>
        private bool CheckAttribute(IBuildArtifact aArtifact, string aAttribute)
        {
            return aArtifact.Attributes.ContainsKey(aAttribute) && !string.IsNullOrEmpty(aArtifact.Attributes[aAttribute]);
        }
    }
}
