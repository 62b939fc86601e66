/*
 * Produces a portability ruleset summary report: the constructor keeps the ruleset for SubjectName
 * and sets the confidentiality flag, then adds system details and the ruleset section, in that
 * order.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Report.Data
{
	internal class PortabilityRulesetReportData : ReportData
	{
		private readonly PortabilityRuleset _portabilityRuleset;

		public PortabilityRulesetReportData(PortabilityRuleset portabilityRuleset, bool confidential = false)
		{
			_portabilityRuleset = portabilityRuleset;
			Confidential = confidential;
			Run(portabilityRuleset);
		}

		public override string ReportName => "Portability Ruleset Summary";
		public override string SubjectName => _portabilityRuleset.Name;
		private void Run(PortabilityRuleset portabilityRuleset)
		{
			// Wrapping the ruleset in an array reuses the base method that formats any number of
			// rulesets.
			ReportSection portabilityRulesets = GetPortabilityRulesets(new[] { portabilityRuleset });
			ReportSection systemEvent         = GetSystemDetails();

			Data.Add(systemEvent);
			Data.Add(portabilityRulesets);
		}
	}
}
