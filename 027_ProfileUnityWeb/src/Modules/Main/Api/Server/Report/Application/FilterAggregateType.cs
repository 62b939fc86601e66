/*
 * Explicit values And = 0 and Or = 1 keep the numbers stable if the members are reordered.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public enum FilterAggregateType
    {
        And = 0, 
        Or = 1,
    }
}
