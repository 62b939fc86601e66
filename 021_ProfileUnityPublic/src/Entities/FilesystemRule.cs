/*
 * Portability rule naming a filesystem folder type, an operation and a searchable path.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class FilesystemRule : PortabilityRule, ISameAs<FilesystemRule>
{
    public FilesystemFolderType Folder { get; set; }
    public RuleOperationType Operation { get; set; }
    [Searchable]
    public string Path { get; set; }

    public bool SameAs(FilesystemRule o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // Only these three members count; Path compares ordinally, so paths differing only in
        // letter case do not match.
        return Folder == o.Folder
               && Operation == o.Operation
               && Path == o.Path;
    }
}
