/*
 * Explicit values leave a gap before MachineGroupMembership = 35; default(FilterRuleConditionType)
 * is GroupMembership, not Na.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public enum FilterRuleConditionType
    {
        Na = -1,
        GroupMembership = 0,
        PrimaryGroup = 1,
        Username = 2,
        MachineGroupMembership = 35,
    }
}
