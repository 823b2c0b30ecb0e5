using System.Xml.Serialization;

using Peldevio.ossExaktXml;


namespace Peldevio.Konfig
{
	/// <summary>
	/// Represents configuration details associated with an <see cref="Optimisation"/>.
	/// </summary>
	[XmlType("Configuration")]
	public class OptimisationConfiguration : Versioned<OptimisationConfiguration>
	{
		/// <summary>Gets the version associated with a configuration XML document.</summary>
		/// <param name="aXml">The serialised configuration XML.</param>
		/// <returns>The configuration object's version.</returns>
		public static int GetVersion(string aXml)
		{
			if (string.IsNullOrEmpty(aXml))
			{
				return -1;
			}

			var config = Serialiser.Deserialise<OptimisationConfiguration>(aXml);
			return (int)config.Version;
		}
	}


	[XmlType("Configuration")]
	public class OptimisationConfigurationV1 : VersionChecked
	{
		/// <summary>Initialises a new instance of the <see cref="OptimisationConfigurationV1"/> class.</summary>
		public OptimisationConfigurationV1()
			: base(1)
		{
		}


		/// <summary>Gets or sets the settings id.</summary>
		public string SettingsId { get; set; }
	}


	[XmlType("Configuration")]
	public class OptimisationConfigurationV2 : VersionChecked
	{
		/// <summary>Initialises a new instance of the <see cref="OptimisationConfigurationV2"/> class.</summary>
		public OptimisationConfigurationV2()
			: base(2)
		{
		}


		/// <summary>Gets or sets a value indicating whether optimisations are enabled.</summary>
		public bool Enabled { get; set; }
	}


	/// <summary>
	/// Factory for producing V2 optimisation configuration objects.
	/// </summary>
	public class OptimisationConfigurationV2Factory
	{
		/// <summary>The version number of objects produced by this factory.</summary>
		public int Version { get { return 2; } }


		/// <summary>Create an optimisation configuration object from an optimisation and
		/// it's configuration XML.</summary>
		/// <param name="aOptimisationConfigurationXml">The serialised configuration object.</param>
		/// <param name="aOptimisationXml">The serialised optimisation corresponding to the configuration object.</param>
		/// <returns>An <see cref="OptimisationConfigurationV2"/> object.</returns>
		public OptimisationConfigurationV2 Create(string aOptimisationConfigurationXml, string aOptimisationXml)
		{
			int configurationVersion = OptimisationConfiguration.GetVersion(aOptimisationConfigurationXml);
			Assert.Check(configurationVersion > 0 && configurationVersion <= Version);

			if (configurationVersion == 1)
			{
				int optimisationVersion = Optimisation.GetVersion(aOptimisationXml);
				if (optimisationVersion > 0 && optimisationVersion <= 3)
				{
					var optimisation = new OptimisationV3Factory().Create(aOptimisationXml);
					return new OptimisationConfigurationV2{ Enabled = optimisation.Enabled };
				}
				else
				{
					return new OptimisationConfigurationV2 { Enabled = true };
				}
			}
			else if (configurationVersion == 2)
			{
				return Serialiser.Deserialise<OptimisationConfigurationV2>(aOptimisationConfigurationXml);
			}
			else
			{
				return null;
			}
		}
	}
}
