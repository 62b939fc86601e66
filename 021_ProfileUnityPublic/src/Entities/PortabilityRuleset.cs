/*
 * Named ruleset holding filesystem and registry rule lists, both created lazily so reads never
 * yield null.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class PortabilityRuleset : ProuEntity, ISameAs<PortabilityRuleset>
{
    private IList<FilesystemRule> _filesystemRules;
    private IList<RegistryRule> _registryRules;

    [Searchable]
    public string Comments { get; set; }

    [Searchable]
    public IList<FilesystemRule> FilesystemRules
    {
        // Assigning null is allowed; the next read stores and returns a fresh empty list.
        get => _filesystemRules ?? (_filesystemRules = new List<FilesystemRule>());
        set => _filesystemRules = value;
    }

    [Searchable]
    public string Name { get; set; }

    [Searchable]
    public IList<RegistryRule> RegistryRules
    {
        get => _registryRules ?? (_registryRules = new List<RegistryRule>());
        set => _registryRules = value;
    }

    public bool SameAs(PortabilityRuleset o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // Both lists are read through their getters, so a null list compares like an empty one;
        // inherited ProuEntity members are not compared.
        return Comments == o.Comments && FilesystemRules.SameAs(o.FilesystemRules) && RegistryRules.SameAs(o.RegistryRules) && Name == o.Name;
    }

    public override string ToString() => base.ToString() + GetType().Name + ":" + Name;
}
