/*
 * Filter entity combining rules, flag sets for connections, machine classes, operating systems and
 * system events, plus client credentials. FilterRules is created lazily so reads never return
 * null, and the MachineClasses setter widens one combined flag into its parts. SameAs compares
 * these fields but not the inherited ProuEntity members.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class Filter : ProuEntity, ISameAs<Filter>
{
    private MachineClassFlag _machineClasses;
    [Searchable]
    public string Comments { get; set; }
    public ConnectionFlag Connections { get; set; }
    private IList<FilterRule> _filterRules;
    [Searchable]
    public IList<FilterRule> FilterRules
    {
        // A null backing list, whether never set or assigned null, is replaced by a new empty list
        // on the next read.
        get => _filterRules ?? (_filterRules = new List<FilterRule>());
        set => _filterRules = value;
    }

    public MachineClassFlag MachineClasses
    {
        get => _machineClasses;
        set
        {
            // Setting DesktopLaptop also sets Desktop and Laptop, so checks for either single flag
            // succeed; the combined flag stays set as well.
            if (value.HasFlag(MachineClassFlag.DesktopLaptop)) value = value | MachineClassFlag.Desktop | MachineClassFlag.Laptop;
            _machineClasses = value;
        }
    }

    [Searchable]
    public string Name { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public OperatingSystemFlag OperatingSystems { get; set; }
    public FilterRuleAggregateType RuleAggregate { get; set; }
    public SystemEventFlag SystemEvents { get; set; }
    
    public bool SameAs(Filter o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return Comments == o.Comments
               && Connections == o.Connections
               && FilterRules.SameAs(o.FilterRules)
               && MachineClasses == o.MachineClasses
               && Name == o.Name
               && OperatingSystems == o.OperatingSystems
               && RuleAggregate == o.RuleAggregate
               && SystemEvents == o.SystemEvents
               && ClientId == o.ClientId
               && ((ClientSecret is null && o.ClientSecret is null) || ClientSecret == o.ClientSecret)
               ;
    }
    /// <summary>
    /// Produces for example "[id] Filter:Name", using the id prefix from ProuEntity.
    /// </summary>
    public override string ToString() => base.ToString() + GetType().Name + ":" + Name;
}
