using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using System.Collections.Generic;

namespace ProfileUnity.Mongo.Db.Prou
{
	/// <summary>
	/// Formatter classes are used to restructure data in the database.  
	/// The purpose is to make it easier for upgrade scripts to manipulate 
	/// the desired data.  These classes do not get seated in the database
	/// but are used temporarily until the migration is complete.  Do not
	/// use these classes for storing data.
	/// </summary>
	public abstract class MongoDbUpgradeScript : IMongoDbUpgradeScript
	{
		/// <summary>
		/// Returns the version the database reached after the script ran.
		/// </summary>
		public abstract System.Version Run(MongoDatabaseManager mongoDatabaseManager);

		public abstract System.Version Version { get; }

		/// <summary>
		/// Mirrors the stored template document shape so scripts can read and rewrite fields
		/// without the current entity types.
		/// </summary>
		protected class TemplateDataProxy
		{
			public string Configuration { get; set; }
			public bool DeployGpo { get; set; }

			public bool EnableLoopback { get; set; }

			public string GpoName { get; set; }

			public string IniPath { get; set; }

			public string LogoffScriptName { get; set; }

			public string LogoffScriptParameter { get; set; }

			public bool ProfileDiskDeploy { get; set; }
			public string ProfileDiskDeploymentPath { get; set; }
			public int ProfileDiskSizeInGb { get; set; }
			public int ProfileDiskVdType { get; set; }
			public string ProfileDiskVirtualDiskPath { get; set; }

			public string StartupScriptName { get; set; }

			public string StartupScriptParameter { get; set; }

			public List<TemplateDataVariableProxy> Variables { get; set; }
		}

		protected class TemplateDataVariableProxy
		{
			public string Description { get; set; }
			public string Name { get; set; }
			public string Variable { get; set; }
		}

		/// <summary>
		/// Adds Filters and PortabilityRulesets to a Configuration so an import can carry those
		/// related items together for migration.
		/// </summary>
		protected class ConfigurationImportProxy : Configuration
		{
			public List<Filter> Filters { get; set; }
			public List<PortabilityRuleset> PortabilityRulesets { get; set; }
		}
	}
}
