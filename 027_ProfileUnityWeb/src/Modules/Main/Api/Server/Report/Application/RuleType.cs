/*
 * Five kinds, explicitly numbered 0 to 4; the default value is FlexApp.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public enum RuleType
    {
        FlexApp = 0, 
        Shortcut = 1,
        Msix = 2, 
        AppV = 3,
        FlexAppOne = 4,
    }
}
