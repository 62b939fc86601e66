/*
 * Portability rule naming a registry hive, a scope, an operation and a searchable path.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class RegistryRule : PortabilityRule, ISameAs<RegistryRule>
{
    public PortabilityRegistryHiveType Hive { get; set; }
    public RuleOperationType Operation { get; set; }
    [Searchable]
    public string Path { get; set; }
    public RegistryScopeType Scope { get; set; }

    public bool SameAs(RegistryRule o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // All four members must match, with Path compared ordinally and case-sensitively.
        return Hive == o.Hive
               && Scope == o.Scope
               && Operation == o.Operation
               && Path == o.Path;
    }
}
