/*
 * Holds one compatible set of artifacts: bitstream, speaker design, physical speaker design,
 * compiler and an optional fallback. Its Date is the latest publish date among them, and
 * RepresentedBy compares its ids with a given set.
 */
namespace Peldevio.ossExaktCompatibility
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public class RoomConfiguration
	{
		private IEnumerable<IBuildArtifact> iBuildArtifacts;

		public RoomConfiguration(IBuildArtifact aBitstream, IBuildArtifact aFallback, IBuildArtifact aSpeakerDesign, IBuildArtifact aPhysicalSpeakerDesign, IBuildArtifact aCompiler)
		{
			this.Bitstream = aBitstream;
			this.Fallback = aFallback;
			this.SpeakerDesign = aSpeakerDesign;
			this.PhysicalSpeakerDesign = aPhysicalSpeakerDesign;
			this.Compiler = aCompiler;

			var lList = new List<IBuildArtifact>();
			lList.Add(aBitstream);
			lList.Add(aSpeakerDesign);
			lList.Add(aPhysicalSpeakerDesign);
			lList.Add(aCompiler);
			if (aFallback != null)
			{
				lList.Add(aFallback);
			}
			this.iBuildArtifacts = lList.ToArray();
			this.Date = (from b in iBuildArtifacts select b.Date()).Max();
		}

		public IBuildArtifact Bitstream { get; private set; }
		public IBuildArtifact Fallback { get; private set; }
		public IBuildArtifact SpeakerDesign { get; private set; }
		public IBuildArtifact PhysicalSpeakerDesign { get; private set; }
		public IBuildArtifact Compiler { get; private set; }
		public DateTime Date { get; private set; }

		/// <summary>
		/// Both id lists are sorted and compared element by element, so order is ignored but count
		/// matters; for example, four ids give false when a fallback is present.
		/// </summary>
		public Boolean RepresentedBy(IEnumerable<String> aIds)
		{
			return aIds.OrderBy(id => id).SequenceEqual(
				(from b in iBuildArtifacts select b.Id).OrderBy(id => id));
		}
	}
}
