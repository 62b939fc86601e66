/*
 * Script entry with command line, parameters and type; both strings start empty rather than null,
 * and SameAs compares all three.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class GpoScript : ISameAs<GpoScript>
{
    public string CmdLine { get; set; } = "";
    public string Parameters { get; set; } = "";
    public GpoScriptType Type { get; set; }
    public bool SameAs(GpoScript o)
    {
        return CmdLine == o.CmdLine &&
               Parameters == o.Parameters &&
               Type == o.Type;
    }
}
