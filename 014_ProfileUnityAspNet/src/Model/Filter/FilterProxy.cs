/*
 * Presents a Filter entity as read-only properties, reading scalar and flag values straight from
 * the entity and handing the entity to EntityProxy. Its rule list is turned into FilterRuleProxy
 * objects on first access and then cached for the life of the proxy.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Filter
{
    internal class FilterProxy : EntityProxy
    {
        private readonly Public.Entities.Filter _filter;
        private List<FilterRuleProxy> _filterRuleProxies;

        public FilterProxy(Public.Entities.Filter filter) : base(filter)
        {
            _filter = filter;
        }

        public string Name => _filter.Name;
        public string Comments => _filter.Comments;
        public FilterRuleAggregateType RuleAggregate => _filter.RuleAggregate;

        /// <summary>
        /// Built once: the first read wraps each source rule, so three rules give three proxies,
        /// and a null source gives an empty list; later reads return that same list, so changes to
        /// the entity's rules after the first read are not seen.
        /// </summary>
        public List<FilterRuleProxy> FilterRules
        {
            get
            {
                if (_filterRuleProxies == null)
                {
                    _filterRuleProxies = new List<FilterRuleProxy>();

                    if (_filter.FilterRules != null)
                    {
                        _filterRuleProxies.AddRange(_filter.FilterRules.Select(x => new FilterRuleProxy(x)).ToArray());
                    }
                }

                return _filterRuleProxies;
            }
        }

        public MachineClassFlag MachineClasses => _filter.MachineClasses;
        public SystemEventFlag SystemEvents => _filter.SystemEvents;
        public OperatingSystemFlag OperatingSystems => _filter.OperatingSystems;
        public ConnectionFlag Connections => _filter.Connections;
    }
}
