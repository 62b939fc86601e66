/*
 * Base for report data made of an ordered list of key-value sections. Subclasses name the report
 * and its subject, then call the protected builders and append the returned sections to Data in
 * the order they are added. Each builder returns a new section whose Objects list holds one string
 * dictionary per item: one per filter or ruleset, or a single one for system or license details.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Report.Data
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	internal abstract class ReportData : IReportData
	{
		/// <summary>
		/// Data returns this list itself, not a copy, so subclasses append sections directly
		/// through it.
		/// </summary>
		private readonly List<ReportSection> _sections = new List<ReportSection>();

		public abstract string ReportName { get; }

		public abstract string SubjectName { get; }

		public List<ReportSection> Data => _sections;

		/// <summary>
		/// Only derived classes can set this; the shown ones take it from an optional constructor
		/// argument that defaults to false.
		/// </summary>
		public bool Confidential { get; protected set; }

		protected ReportSection GetFilters(IEnumerable<Filter> filters)
		{
			ReportSection section = new ReportSection {
				Header = "Filter"
			};

			// Each filter adds one dictionary, so an empty sequence gives a section with a header
			// and no objects.
			foreach (Filter filter in filters) {
				// Filter Rules puts each rule on its own line as condition type name, match type
				// and value, and is an empty string when there are no rules.
				Dictionary<string, string> dict = new Dictionary<string, string> {
					{ "Name", filter.Name },
					{ "Comments", filter.Comments },
					{ "Date Created", filter.DateCreated.ToPreferredLabel() },
					{ "Date Last Modified", filter.DateLastModified.ToPreferredLabel() },
					{
						"Rule Aggregate",
						filter.RuleAggregate.GetName()
					},
					{
						"Filter Rules",
						string.Join(Environment.NewLine,
							filter.FilterRules.Select(x => "{0} {1} {2}".F(x.ConditionType.GetName(),
								x.MatchType, x.Value)))
					},
					{ "Machine Classes", filter.MachineClasses.GetName() },
					{ "System Events", filter.SystemEvents.GetName() },
					{ "Operating Systems", filter.OperatingSystems.GetName() },
					{ "Connections", filter.Connections.GetName() },
					{ "Disabled", filter.Disabled.ToString() }
				};

				section.Objects.Add(dict);
			}

			return section;
		}

		protected ReportSection GetPortabilityRulesets(IEnumerable<PortabilityRuleset> portabilityRulesets)
		{
			ReportSection section = new ReportSection {
				Header = "Portability Ruleset"
			};

			foreach (PortabilityRuleset portabilityRuleset in portabilityRulesets) {
				// Each registry rule line shows operation, scope, hive and path; the hive is cast
				// to a nullable type before GetName, and ?? turns a null name into an empty
				// string.
				Dictionary<string, string> dict = new Dictionary<string, string> {
					{ "Name", portabilityRuleset.Name },
					{ "Comments", portabilityRuleset.Comments },
					{ "Date Created", portabilityRuleset.DateCreated.ToPreferredLabel() },
					{ "Date Last Modified", portabilityRuleset.DateLastModified.ToPreferredLabel() },
					{
						"Registry Rules",
						string.Join(Environment.NewLine,
							portabilityRuleset.RegistryRules.Select(x => "{0} {1} {2} {3}".F(x.Operation.GetName(),
								x.Scope.GetName(), ((PortabilityRegistryHiveType?)x.Hive).GetName() ?? "", x.Path)))
					},
					{
						"Filesystem Rules",
						string.Join(Environment.NewLine,
							portabilityRuleset.FilesystemRules.Select(x => "{0} {1} {2}".F(x.Operation.GetName(),
								x.Folder.GetName(), x.Path)))
					},
					{ "Disabled", portabilityRuleset.Disabled.ToString() }
				};

				section.Objects.Add(dict);
			}

			return section;
		}

		protected ReportSection GetSystemDetails()
		{
			ReportSection section = new ReportSection {
				Header = "System Details"
			};

			// Report Runtime uses local time formatted with the invariant culture, so the layout
			// does not change with regional settings.
			Dictionary<string, string> dict = new Dictionary<string, string> {
				{ "ProfileUnity Version", EnvironmentUtility.ProductVersion },
				{ "Machine Name", EnvironmentUtility.MachineName },
				{ "Operating System", Environment.OSVersion.ToString() },
				{ "Is 64-bit", EnvironmentUtility.Is64BitOs.ToString() },
				{ "Domain", EnvironmentUtility.DomainName },
				{ "Report Runtime", DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture) }
			};

			section.Objects.Add(dict);

			return section;
		}

		protected ReportSection GetLicenseDetails(IEnumerable<ILicenseInfo> licenseInfo)
		{
			ReportSection section = new ReportSection {
				Header = "License Details"
			};

			var dict = new Dictionary<string, string>();
			var licenseInfos = licenseInfo.ToList();

			// Exactly one license reports its fields directly; any other count, including zero,
			// goes to the combined branch.
			if (licenseInfos.Count() == 1)
			{
				dict["Registered To"] = licenseInfos[0].RegisteredTo;
				dict["Licensed Mode"] = licenseInfos[0].LicenseMode;
				dict["Licensed Product"] = licenseInfos[0].LicenseProduct;
				dict["Support Ends"] = licenseInfos[0].SupportEnds;
				// The string "0" is shown as Unlimited; any other text is copied unchanged.
				if (licenseInfos[0].TotalLicenses == "0")
				{
					dict["Total Licenses"] = "Unlimited";
				}
				else
				{
					dict["Total Licenses"] = licenseInfos[0].TotalLicenses;
				}
				dict["Used Licenses"] = licenseInfos[0].UsedLicenses;
			}
			else
			{
				var registeredTo = "";
				var licenseMode = "";
				var licenseProducts = "";
				var supportEnd = "";
				var totalLicenses = "";
				var usedLicenses = "";
				// Registered To, Licensed Mode and Licensed Product collect each license's value
				// plus a space, e.g. licenses registered to A and B give "A B "; with no licenses
				// every field stays empty.
				foreach (var license in licenseInfos)
				{
					registeredTo += license.RegisteredTo + " ";
					licenseMode += license.LicenseMode + " ";
					licenseProducts += license.LicenseProduct + " ";
					supportEnd = license.SupportEnds + " ";
					totalLicenses = license.TotalLicenses + " ";
					usedLicenses = license.UsedLicenses + " ";
				}

				dict["Registered To"] = registeredTo;
				dict["Licensed Mode"] = licenseMode;
				dict["Licensed Product"] = licenseProducts;
				dict["Support Ends"] = supportEnd;
				dict["Total Licenses"] = totalLicenses;
				dict["Used Licenses"] = usedLicenses;
			}

			section.Objects.Add(dict);

			return section;
		}
	}
}
