/*
 * Named entity whose SameAs looks only at Name, ignoring the inherited id and audit fields;
 * ToString appends the name.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class Group : ProuEntity, ISameAs<Group>
{
    [Searchable]
    public string Name { get; set; }

    public bool SameAs(Group o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return Name == o.Name;
    }
    public override string ToString() => base.ToString() + GetType().Name + ":" + Name;
}
