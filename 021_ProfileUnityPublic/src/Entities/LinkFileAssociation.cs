/*
 * Associates file extensions with a link index and a browser flag, comparing the extensions as an
 * ordered sequence.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class LinkFileAssociation : ISameAs<LinkFileAssociation>
{
    public List<string> Extensions { get; set; }
    public int LinkIndex { get; set; }
    public bool SetBrowser { get; set; }

    public bool SameAs(LinkFileAssociation o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        if (LinkIndex != o.LinkIndex) return false;
        if (SetBrowser != o.SetBrowser) return false;

        // A null list matches only another null, so null against an empty list returns false;
        // SequenceEqual makes order count, so [".a", ".b"] differs from [".b", ".a"].
        if (Extensions == null && o.Extensions == null) return true;
        if (Extensions == null || o.Extensions == null) return false;

        return Extensions.SequenceEqual(o.Extensions);
    }
}
