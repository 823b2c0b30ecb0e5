/*
 * Loads a JSON list of build artifacts from a stream and answers which combinations of bitstream,
 * compiler, speaker design and physical speaker design belong together for a given Exakt version
 * and pcas. The update-type flags decide which artifact qualities every query sees, and
 * SetUpdateTypes can change them after construction. GetRoomConfigurations pairs each bitstream
 * group by publish date with compilers, then speaker designs, then physical speaker designs, using
 * DateSorter at each stage. After each stage it drops pairs whose shared attributes differ.
 * DateSorter merges two lists on the union of their dates and pairs the items that were current at
 * each date.
 */
namespace Peldevio.ossExaktCompatibility
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Newtonsoft.Json;

	public class ExaktCompatability : IExaktCompatability
    {
		/// <summary>
		/// Pattern for artifact Date strings: unpadded day, abbreviated month name, four-digit year
		/// and 24-hour time, parsed with the invariant culture.
		/// </summary>
		public const String kDateFormat = "d MMM yyyy H:mm:ss";
		public const String kTypeBitstream = "bitstream";
		public const String kTypeFallback = "fallback";
		public const String kTypeSpeakerDesign = "speakerdesign";
		public const String kTypePhysicalSpeakerDesign = "physicalspeakerdesign";
		public const String kTypeCompiler = "compiler";

		/// <summary>
		/// The values are distinct bits, so several types can be OR-ed together; Quality tests each
		/// bit separately.
		/// </summary>
		public enum EUpdateType
		{
			Nightly = 1,
			Development = 2,
			Beta = 4,
			Stable = 8
		}

		private EUpdateType iUpdateTypes;
		private IEnumerable<IBuildArtifact> iArtifacts;

		/// <summary>
		/// Reads the whole stream as JSON into BuildArtifact objects and passes them to Validator
		/// before any query can run. Disposing the reader also disposes aStream, and malformed JSON
		/// throws during construction.
		/// </summary>
		public ExaktCompatability(Stream aStream, EUpdateType aUpdateTypes)
		{
			this.iUpdateTypes = aUpdateTypes;

			using (var lReader = new StreamReader(aStream))
			{
				var lJson = lReader.ReadToEnd();
				iArtifacts = JsonConvert.DeserializeObject<List<BuildArtifact>>(lJson);
			}
			var v = new Validator();
			v.Validate(iArtifacts);
		}

		/// <summary>
		/// Takes effect on the next enumeration of any query, including enumerables already
		/// returned by GetCompilers or GetPhysicalSpeakerDesigns, because those are deferred LINQ
		/// queries.
		/// </summary>
		public void SetUpdateTypes(EUpdateType aUpdateTypes)
		{
			this.iUpdateTypes = aUpdateTypes;
		}

		/// <summary>
		/// True when at least one speaker design of a selected quality has a pcas attribute equal
		/// to aExaktPcas; a qualifying speaker design without a pcas key throws
		/// KeyNotFoundException.
		/// </summary>
		public Boolean IsSupported(Pcas aExaktPcas)
		{
			IEnumerable<IBuildArtifact> lSupported = from a in iArtifacts
													where
														a.Type == kTypeSpeakerDesign &&
														this.Quality.Contains(a.Quality) &&
														aExaktPcas == new Pcas(a.Attributes["pcas"])
													select a;
			return lSupported.Count() > 0;
		}

		/// <summary>
		/// Partial combination built up in stages by GetRoomConfigurations; the later members stay
		/// null until their pairing stage fills them.
		/// </summary>
		private class SubConfiguration
		{
			public SubConfiguration(IBuildArtifact aBitstream, IBuildArtifact aCompiler, IBuildArtifact aSpeakerDesign, IBuildArtifact aPhysicalSpeakerDesign)
			{
				Bitstream = aBitstream;
				Compiler = aCompiler;
				SpeakerDesign = aSpeakerDesign;
				PhysicalSpeakerDesign = aPhysicalSpeakerDesign;
			}

			public IBuildArtifact Bitstream { get; private set; }
			public IBuildArtifact Compiler { get; private set; }
			public IBuildArtifact SpeakerDesign { get; private set; }
			public IBuildArtifact PhysicalSpeakerDesign { get; private set; }
		}

		/// <summary>
		/// Latest date among the members that are set, used to date a partial combination when it
		/// is paired with the next artifact type. It would throw on an empty list, but every
		/// SubConfiguration made through DateSorter has a bitstream and a compiler.
		/// </summary>
		private DateTime Date(SubConfiguration aSubCfg)
		{
			var lDates = new List<DateTime>();

			if (aSubCfg.Bitstream != null)
			{
				lDates.Add(aSubCfg.Bitstream.Date());
			}
			if (aSubCfg.Compiler != null)
			{
				lDates.Add(aSubCfg.Compiler.Date());
			}
			if (aSubCfg.SpeakerDesign != null)
			{
				lDates.Add(aSubCfg.SpeakerDesign.Date());
			}
			if (aSubCfg.PhysicalSpeakerDesign != null)
			{
				lDates.Add(aSubCfg.PhysicalSpeakerDesign.Date());
			}
			return lDates.Max();
		}

		/// <summary>
		/// Space-prefixed list of the selected quality names, rebuilt on each access; for example,
		/// Nightly | Stable gives " nightly stable". The filters use String.Contains on it, so an
		/// artifact's Quality matches as a substring.
		/// </summary>
		private String Quality
		{
			get
			{
				var lQuality = String.Empty;

				if ((this.iUpdateTypes & EUpdateType.Nightly) == EUpdateType.Nightly)
				{
					lQuality += " nightly";
				}
				if ((this.iUpdateTypes & EUpdateType.Development) == EUpdateType.Development)
				{
					lQuality += " development";
				}
				if ((this.iUpdateTypes & EUpdateType.Beta) == EUpdateType.Beta)
				{
					lQuality += " beta";
				}
				if ((this.iUpdateTypes & EUpdateType.Stable) == EUpdateType.Stable)
				{
					lQuality += " stable";
				}
				return lQuality;
			}
		}

		/// <summary>
		/// Returns an empty list when no bitstream of a selected quality matches both aExaktPcas
		/// and aExaktVersion, which is compared with the exaktlink attribute.
		/// </summary>
		public IEnumerable<RoomConfiguration> GetRoomConfigurations(String aExaktVersion, Pcas aExaktPcas)
		{
			var lConfigs = new List<RoomConfiguration>();

			//
			// Filter all build artifacts according to the desired update type (stable, nightly, development, ...)
			// A bitstream must have the same Exakt version as the requested one.
			// 
			var lFiltered = from e in iArtifacts
							where this.Quality.Contains(e.Quality)
							select e;

			var lBitstreams = from e in lFiltered
								where
									e.Type == kTypeBitstream &&
									aExaktPcas == new Pcas(e.Attributes["pcas"]) &&
									aExaktVersion == e.Attributes["exaktlink"]
								select e;
			// We cannot do anything without a bitstream
			if (lBitstreams.Count() == 0)
			{
				return lConfigs;
			}

			// Speaker designs must share the requested pcas, while physical speaker designs and
			// compilers are filtered only by type and quality.
			var lSpeakerDesigns = from e in lFiltered
									where
										e.Type == kTypeSpeakerDesign &&
										aExaktPcas == new Pcas(e.Attributes["pcas"])
									select e;
			var lPhysSpeakerDesigns = from e in lFiltered
										where e.Type == kTypePhysicalSpeakerDesign
										select e;
			var lCompilers = from e in lFiltered
								where e.Type == kTypeCompiler
								select e;

			// Partition bitstreams for sub-sorting later
			var lBitstreamGroups = from b in lBitstreams 
									group b by new { pcas = b.Attributes["pcas"], channels = b.Attributes["channels"] };
			// Partition speaker designs for sub-sorting later
			var lSpeakerDesignsGroups = from s in lSpeakerDesigns 
										group s by new { pcas = s.Attributes["pcas"], channels = s.Attributes["channels"], 
											speakertype = s.Attributes["speakertype"], streamid = s.Attributes["streamid"] };
			// Partition physical speaker designs
			var lPhysSpeakerDesignsGroups = from p in lPhysSpeakerDesigns 
										 group p by new { speakertype = p.Attributes["speakertype"] };

			//
			// Sort compilers, speaker designs and physical speaker designs by their publish dates.
			// Then match them with all the product and bitstream configurations.
			//
			foreach (var lBitstreamGroup in lBitstreamGroups)
			{
				// Sorter for compilers. We get dates from both bitstream and compilers,
				// sorted by date, and combine them into a merge of both objects.
				var lDateSorter = new DateSorter<IBuildArtifact, IBuildArtifact, SubConfiguration>(b => b.Date(), c => c.Date(), (b, c) => new SubConfiguration(b, c, null, null));
				// Each pair is a bitstream from this group with the compiler that was current at
				// one of their combined publish dates. The engine filter that follows runs after
				// pairing, so a mismatched pair is dropped rather than replaced by an older
				// matching compiler.
				var lBitstreamCompilerCfgs = lDateSorter.Sort(lBitstreamGroup, lCompilers);
				// Remove mixed engines
				lBitstreamCompilerCfgs = from sc in lBitstreamCompilerCfgs where sc.Bitstream.Attributes["exaktengine"] == sc.Compiler.Attributes["exaktengine"] select sc;

				// Only speaker-design groups with the same pcas and channels as this bitstream
				// group are combined; their key also holds speakertype and streamid, so one
				// bitstream group can match several groups.
				foreach (var lSpeakerDesignsGroup in lSpeakerDesignsGroups)
				{
					var lPcas = lSpeakerDesignsGroup.Key.pcas;
					var lChannels = lSpeakerDesignsGroup.Key.channels;
					if (lBitstreamGroup.Key.pcas != lPcas || lBitstreamGroup.Key.channels != lChannels)
					{
						continue;
					}
					// Partial combinations are dated by their latest member, so a speaker design
					// pairs with whichever bitstream-compiler combination was newest at its
					// publish date, and the reverse.
					var lDateSorter1 = new DateSorter<SubConfiguration, IBuildArtifact, SubConfiguration>(sc => this.Date(sc), sd => sd.Date(), (sc, sd) => new SubConfiguration(sc.Bitstream, sc.Compiler, sd, null));
					var lBitstreamCompilerSpeakerDesignCfgs = lDateSorter1.Sort(lBitstreamCompilerCfgs, lSpeakerDesignsGroup);
					// Remove product configurations where the compiler doesn't cope with the speaker design
					lBitstreamCompilerSpeakerDesignCfgs =from sc 
															 in lBitstreamCompilerSpeakerDesignCfgs
															 where sc.Compiler.Attributes["speakerdesignxml"] == sc.SpeakerDesign.Attributes["speakerdesignxml"]
															 select sc;

					// Physical speaker designs are grouped only by speakertype and must match the
					// speakertype of the current speaker-design group.
					foreach (var lPhysSpeakerDesignGroup in lPhysSpeakerDesignsGroups)
					{
						if (lPhysSpeakerDesignGroup.Key.speakertype != lSpeakerDesignsGroup.Key.speakertype)
						{
							continue;
						}
						var lDateSorter2 = new DateSorter<SubConfiguration, IBuildArtifact, SubConfiguration>(sc => this.Date(sc), p => p.Date(),
							(sc, p) => new SubConfiguration(sc.Bitstream, sc.Compiler, sc.SpeakerDesign, p));
						var lBitstreamCompilerSpeakerDesignPhysicalSpeakerDesignCfgs =
							lDateSorter2.Sort(lBitstreamCompilerSpeakerDesignCfgs, lPhysSpeakerDesignGroup);
						// Remove product configurations where the compilers doesn't cope with the physical speaker design
						lBitstreamCompilerSpeakerDesignPhysicalSpeakerDesignCfgs = 
							from sc 
							in lBitstreamCompilerSpeakerDesignPhysicalSpeakerDesignCfgs
							where sc.Compiler.Attributes["speakerphysicalmetricsxml"] == sc.PhysicalSpeakerDesign.Attributes["speakerphysicalmetricsxml"]
							select sc;

						// A bitstream with a fallbackversion attribute gets the fallback artifact
						// with the same version, looked up among all artifacts whatever their
						// quality. Single throws unless exactly one such fallback exists.
						lConfigs.AddRange(from sc in lBitstreamCompilerSpeakerDesignPhysicalSpeakerDesignCfgs
											select
												sc.Bitstream.Attributes.ContainsKey("fallbackversion") ?
													new RoomConfiguration(sc.Bitstream, (from a in iArtifacts where a.Type == kTypeFallback
																			where a.Attributes["fallbackversion"] == sc.Bitstream.Attributes["fallbackversion"]
																			select a).Single(), 
																sc.SpeakerDesign, sc.PhysicalSpeakerDesign, sc.Compiler)
													:
													new RoomConfiguration(sc.Bitstream, null, sc.SpeakerDesign, sc.PhysicalSpeakerDesign, sc.Compiler)
								);
					}
				}
			}
			return lConfigs;
		}

		/// <summary>
		/// Returns compilers of a selected quality for one exaktengine; the query is deferred, so
		/// the quality filter applies when it is enumerated.
		/// </summary>
		public IEnumerable<IBuildArtifact> GetCompilers(String aExaktEngine)
		{
			return from a in iArtifacts
								where
									a.Type == kTypeCompiler &&
									aExaktEngine == a.Attributes["exaktengine"] &&
									this.Quality.Contains(a.Quality)
								select a;
		}

		public IEnumerable<IBuildArtifact> GetPhysicalSpeakerDesigns()
		{
			return from a in iArtifacts
								where
									a.Type == kTypePhysicalSpeakerDesign &&
									this.Quality.Contains(a.Quality)
								select a;
		}

		/// <summary>
		/// Rebuilds one configuration from artifact ids. Unknown ids are skipped, and
		/// SingleOrDefault throws if two artifacts share an id. lArtifacts is deferred, so each
		/// lookup below scans the ids again.
		/// </summary>
		public RoomConfiguration GetRoomConfiguration(String[] aIds)
		{
			var lArtifacts = aIds.Select(id => this.iArtifacts.SingleOrDefault(a => a.Id == id)).Where(a => a != null);
			// The first artifact of each type in aIds order is used, and any further ones are
			// ignored.
			var lBitstream = lArtifacts.FirstOrDefault(a => a.Type == kTypeBitstream);
			var lFallback = lArtifacts.FirstOrDefault(a => a.Type == kTypeFallback);
			var lSpeakerDesign = lArtifacts.FirstOrDefault(a => a.Type == kTypeSpeakerDesign);
			var lPhysicalSpeakerDesign = lArtifacts.FirstOrDefault(a => a.Type == kTypePhysicalSpeakerDesign);
			var lCompiler = lArtifacts.FirstOrDefault(a => a.Type == kTypeCompiler);

			// Fallback is optional; a missing artifact of any other type gives null instead of a
			// partial configuration.
			if (lBitstream != null && lSpeakerDesign != null && lPhysicalSpeakerDesign != null && lCompiler != null)
			{
				return new RoomConfiguration(lBitstream, lFallback, lSpeakerDesign, lPhysicalSpeakerDesign, lCompiler);
			}
			return null;
		}
	}

	//
	// Sorts variables of two different list types by a third, sortable, type into a new list.
	//
	public class DateSorter<T,U,V>
	{
		/// <summary>
		/// Date extractors for the two input lists, plus the factory that merges one T and one U
		/// into a result.
		/// </summary>
		private Func<T, DateTime> iDateT;
		private Func<U, DateTime> iDateU;
		private Func<T, U, V> iFactory;

		public DateSorter(Func<T, DateTime> aDateT, Func<U, DateTime> aDateU, Func<T, U, V> aFactory)
		{
			iDateT = aDateT;
			iDateU = aDateU;
			iFactory = aFactory;
		}

		/// <summary>
		/// For each distinct date in either list, in ascending order, takes from each list the last
		/// item in list order dated no later than that date, and emits the factory result when both
		/// exist. Example: T dated t1 and t3, U dated t2. At t1 there is no U yet, at t2 the pair
		/// is (t1, u2), and at t3 the pair is (t3, u2). The date functions are called again for
		/// every item at every date.
		/// </summary>
		public IEnumerable<V> Sort(IEnumerable<T> aListT, IEnumerable<U> aListU)
		{
			var lSortedList = new List<V>();

			// If either list is empty, no pair can ever form, so the result is empty.
			if (aListT.Count() == 0 || aListU.Count() == 0)
			{
				return lSortedList;
			}

			IEnumerable<DateTime> lDatesT = from t in aListT select iDateT(t);
			IEnumerable<DateTime> lDatesU = from u in aListU select iDateU(u);
			IEnumerable<DateTime> lDatesDistinctSorted = (lDatesT.Concat(lDatesU)).Distinct().OrderBy(d => d);

			foreach (var lDate in lDatesDistinctSorted)
			{
				T t = (from _t in aListT where iDateT(_t) <= lDate select _t).LastOrDefault();
				U u = (from _u in aListU where iDateU(_u) <= lDate select _u).LastOrDefault();

				// For reference types this skips dates before the first item of either list; for
				// value types default is never null, so every date passes.
				if (t != null && u != null)
				{
					lSortedList.Add(this.iFactory(t, u));
				}
			}
			return lSortedList;
		}
	}
}
