/*
 * Explicit values Na -1, Is 0, IsNot 1; the default value is Is, not Na.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public enum FilterRuleMatchType
    {
        Na = -1,
        Is = 0, 
        IsNot = 1,
    }
}
