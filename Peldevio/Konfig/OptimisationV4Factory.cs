/*
 * Turns optimisation XML into an OptimisationV4 object. The factory is built with version 4 and an
 * OptimisationV3Factory, and its Migrate override copies a V3 object field by field into V4 types.
 * Create first checks for version 5 XML: it rewrites the version attribute to 4 and passes the
 * result to the base Create, and it passes every other version to the base Create unchanged.
 */
using System.Linq;
using System.Xml;

using Peldevio.ossExaktXml;


namespace Peldevio.Konfig
{
	/// <summary>
	/// Create is declared with new, so it hides the base Create rather than overriding it; a call
	/// through a variable typed as the base class skips the version 5 rewrite.
	/// </summary>
	public class OptimisationV4Factory : OptimisationVnFactory<OptimisationV4, OptimisationV3>
	{
		/// <summary>Initialises a new instance of the <see cref="OptimisationV4Factory"/> class.</summary>
		public OptimisationV4Factory()
			: base(4, new OptimisationV3Factory())
		{
		}

		/// <summary>Creates a version 4 optimisation from XML.</summary>
		/// <param name="aOptimisationXml">The XML string to parse and convert to a version 4 optimisation object.</param>
		/// <returns>A <see cref="OptimisationV4"/> object.</returns>
		/// <remarks>Version 5 optimisation files are treated as version 4: their version attribute is
		/// rewritten to 4 before they are parsed.</remarks>
		public new OptimisationV4 Create(string aOptimisationXml)
		{
			if (Optimisation.GetVersion(aOptimisationXml) == 5)
			{
				var doc = new XmlDocument();
				doc.LoadXml(aOptimisationXml);
				// The XPath needs a root element named Optimisation with a version attribute;
				// otherwise SelectSingleNode returns null and setting Value throws.
				doc.SelectSingleNode("/Optimisation/@version").Value = "4";

				// OuterXml serialises the edited document again, so the base Create reads version
				// 4 while every other element stays as it was.
				return base.Create(doc.OuterXml);
			}

			return base.Create(aOptimisationXml);
		}

		/// <summary>Migrates a version 3 optimisation object to a version 4 object.</summary>
		/// <param name="aOptimisationPrev">The optimisation to migrate.</param>
		/// <returns>A <see cref="OptimisationV4"/> object.</returns>
		protected override OptimisationV4 Migrate(OptimisationV3 aOptimisationPrev)
		{
			// Filters and Outputs objects are assigned by reference, so the V4 object shares them
			// with the V3 one. A null SpeakerDelayOptimisations becomes an empty array because
			// EqInputsFactory calls SingleOrDefault on it without a null check.
			// BoundaryOptimisation, TimeOfFlightOptimisations, Surfaces, Features, Speakers and
			// each Delays must not be null, since Select throws on null.
			return new OptimisationV4
			{
				BassFilter = aOptimisationPrev.BassFilter,
				TrebleFilter = aOptimisationPrev.TrebleFilter,
				CustomFilters = aOptimisationPrev.CustomFilters,
				Parameters = new OptimisationV4.RoomParameters
				{
					HaveChanged = aOptimisationPrev.Parameters.HaveChanged,
					RoomDimensions = aOptimisationPrev.Parameters.RoomDimensions,
					Surfaces = aOptimisationPrev.Parameters.Surfaces.Select(s => new OptimisationV4.Surface{
						Name = s.Name,
						Type = s.Type,
						ConstructionType = s.ConstructionType,
						Features = s.Features.Select(f => new OptimisationV4.Feature {
							Type = f.Type,
							Width = f.Width,
							Height = f.Height
						}).ToArray()
					}).ToArray(),
					ListeningPosition = aOptimisationPrev.Parameters.ListeningPosition,
					Speakers = aOptimisationPrev.Parameters.Speakers.Select(s => new OptimisationV4.Speaker {
						DeviceId = s.DeviceId,
						Index = s.Index,
						Channel = s.Channel,
						ManufacturerId = s.ManufacturerId,
						ModelId = s.ModelId,
						SpaceType = s.SpaceType,
						FinalEnabled = s.FinalEnabled,
						IdealPosition = s.IdealPosition,
						FinalPosition = s.FinalPosition
					}).ToArray(),
					AdditionalSubwoofers = aOptimisationPrev.Parameters.AdditionalSubwoofers == null ? null :
						aOptimisationPrev.Parameters.AdditionalSubwoofers.Select(s => new OptimisationV4.AdditionalSubwoofer {
							ManufacturerId = s.ManufacturerId,
							ModelId = s.ModelId,
							Position = s.Position
						}).ToArray()
				},
				RoomModeOptimisation = aOptimisationPrev.RoomModeOptimisation == null ? null :
					new OptimisationV4.RoomModeOpt {
						Outputs = aOptimisationPrev.RoomModeOptimisation.Outputs,
						AdjustedFilters = aOptimisationPrev.RoomModeOptimisation.AdjustedFilters
					},
				BoundaryOptimisation = aOptimisationPrev.BoundaryOptimisation.Select(b => new OptimisationV4.BoundaryOpt {
						DeviceId = b.DeviceId,
						SpeakerIndex = b.SpeakerIndex,
						Outputs = b.Outputs
					}
				).ToArray(),
				TimeOfFlightOptimisations = aOptimisationPrev.TimeOfFlightOptimisations.Select(t => new OptimisationV4.TimeOfFlightOpt {
						DeviceId = t.DeviceId,
						SpeakerIndex = t.SpeakerIndex,
						Outputs = t.Outputs
					}
				).ToArray(),
				SpeakerDelayOptimisations = aOptimisationPrev.SpeakerDelayOptimisations == null ? new OptimisationV4.SpeakerDelayOpt[0] :
					aOptimisationPrev.SpeakerDelayOptimisations.Select(s => new OptimisationV4.SpeakerDelayOpt {
						DeviceId = s.DeviceId,
						SpeakerIndex = s.SpeakerIndex,
						Delays = s.Delays.Select(d => new OptimisationV4.SpeakerDelayOpt.SpeakerDelay {
							SampleRate = d.SampleRate,
							Microseconds = d.Microseconds
						}).ToArray()
					}
				).ToArray()
			};
		}
	}
}
