/*
 * Server entry holding an address, a name and a port; SameAs compares those three and ToString
 * appends the name to the id prefix.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class FlexDiskServer : ProuEntity, ISameAs<FlexDiskServer>
{
    public string Address { get; set; }
    public string Name { get; set; }
    public int Port { get; set; }

    public bool SameAs(FlexDiskServer o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return Address == o.Address
               && Name == o.Name
               && Port == o.Port;
    }

    public override string ToString() => base.ToString() + GetType().Name + ":" + Name;
}
