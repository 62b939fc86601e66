/*
 * Gathers entities for export in one object stamped with the UTC export time and the running
 * assembly version. The single-entity constructor first runs the parameterless one so that all
 * four lists exist. It then adds the entity to the list matching its type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.AspNet.Model.Config
{
	// The entities, not the sibling namespaces ProfileUnity.AspNet.Model.Filter and .Template.
	using Filter = ProfileUnity.Public.Entities.Filter;
	using Template = ProfileUnity.Public.Entities.Template;

	internal class ExportObject
	{
		public ExportObject(ProuEntity entity) : this()
		{
			DateExported = DateTime.UtcNow;
			ProuVersion = EnvironmentUtility.AssemblyVersion;

			// Types are tested in this order, and the first match returns. A null, or an entity of
			// any other type, leaves every list empty, though the date and version are still set.
			if (entity is Public.Entities.Configuration)
			{
				Configurations.Add(entity as Public.Entities.Configuration);
				return;
			}

			if (entity is Filter)
			{
				Filters.Add(entity as Filter);
				return;
			}

			if (entity is PortabilityRuleset)
			{
				PortabilityRulesets.Add(entity as PortabilityRuleset);
				return;
			}

			if (entity is Template)
			{
				Templates.Add(entity as Template);
				return;
			}
		}

		public ExportObject()
		{
			Configurations = new List<Public.Entities.Configuration>();
			Filters = new List<Filter>();
			PortabilityRulesets = new List<PortabilityRuleset>();
			Templates = new List<Template>();
		}

		public DateTime DateExported { get; set; }

		public string ProuVersion { get; set; }

		public List<Public.Entities.Configuration> Configurations { get; set; }

		public List<Filter> Filters { get; set; }

		public List<PortabilityRuleset> PortabilityRulesets { get; set; }

		public List<Template> Templates { get; set; }

		/// <summary>
		/// No constructor creates either settings collection, so both stay null until assigned.
		/// </summary>
		public IDictionary GlobalVariableProuSettings { get; set; }

		public IList PathOverrideProuSettings { get; set; }
	}
}
