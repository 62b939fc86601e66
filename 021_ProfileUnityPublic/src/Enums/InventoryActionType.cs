/*
 * Sets where inventory output goes: an uploaded XML file (0, the default) or a reporting server
 * (1).
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum InventoryActionType
    {
        [EnumDescription(Name = "Upload XML File", Description = "")]
        XmlFile = 0,
        [EnumDescription(Name = "Use Reporting Server", Description = "")]
        ReportingServer = 1
    }
}
