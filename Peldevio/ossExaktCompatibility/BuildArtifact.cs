/*
 * Plain data object for one entry of the compatibility JSON, filled in by JsonConvert; Type
 * selects which Attributes keys the queries expect to find.
 */
namespace Peldevio.ossExaktCompatibility
{
    using System;
    using System.Collections.Generic;

    public class BuildArtifact : IBuildArtifact
    {
		#region IBuildArtifact Members

		public String Id { get; set; }
		/// <summary>
		/// Kept as text; the Date() extension parses it with kDateFormat.
		/// </summary>
		public String Date { get; set; }
		public String Name { get; set; }
		public String Description { get; set; }
		public String Type { get; set; }
		public String Author { get; set; }
		public String Version { get; set; }
		public String Quality { get; set; }
		public String Uri { get; set; }
		public String[] Notes { get; set; }
		/// <summary>
		/// Holds keys such as pcas, channels and exaktengine, which the queries read directly.
		/// </summary>
		public Dictionary<String, String> Attributes { get; set; }

		#endregion
	}
}
