/*
 * Help-tip entity that holds a string-to-string tips map. The constructor starts the map empty, so
 * SameAs and callers can use it without a null check.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities
{
    public class HelpTip : ProuEntity, ISameAs<HelpTip>
    {
        public HelpTip()
        {
            Tips = new Dictionary<string, string>();
        }

        public IDictionary<string, string> Tips { get; set; }

        public bool SameAs(HelpTip o)
        {
            if (o == null) return false;
            if (ReferenceEquals(this, o)) return true;

            // Past the null and same-instance checks, equality rests only on the two Tips maps,
            // compared through the SameAs extension.
            return Tips.SameAs(o.Tips);
        }

        public override string ToString()
        {
            return base.ToString() + "{0}".F(GetType().Name);
        }
    }
}
