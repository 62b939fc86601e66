/*
 * Link description holding target, arguments, working directory, icon and hotkey settings;
 * FlexAppPackage keeps a list of these.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class Link : ISameAs<Link>
{
    public string Arguments { get; set; }
    public string Description { get; set; }
    public int Hotkey { get; set; }
    public int IconIndex { get; set; }
    public string IconLocation { get; set; }
    public string Location { get; set; }
    public int ShowCommand { get; set; }
    public string Target { get; set; }
    public string WorkingDirectory { get; set; }

    public bool SameAs(Link o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // All nine properties must match, and strings compare ordinally and case-sensitively, so
        // C:\App and c:\app differ.
        return Location == o.Location
               && IconIndex == o.IconIndex
               && IconLocation == o.IconLocation
               && Arguments == o.Arguments
               && Description == o.Description
               && Hotkey == o.Hotkey
               && Target == o.Target
               && ShowCommand == o.ShowCommand
               && WorkingDirectory == o.WorkingDirectory;
    }
}
