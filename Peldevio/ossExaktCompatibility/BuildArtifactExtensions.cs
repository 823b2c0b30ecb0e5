/*
 * Parses an artifact's Date text with kDateFormat in the invariant culture; mismatched text throws
 * FormatException.
 */
namespace Peldevio.ossExaktCompatibility
{
	using System;
	using System.Globalization;

	public static class BuildArtifactExtensions
	{
		public static DateTime Date(this IBuildArtifact aBuildArtifact)
		{
			return DateTime.ParseExact(aBuildArtifact.Date, ExaktCompatability.kDateFormat, CultureInfo.InvariantCulture);
		}
	}
}
