/*
 * Presents a full filter. Scalar settings and flag sets pass straight through, while the rule list
 * is wrapped into FilterRuleProxy objects on first read and then cached for the life of this
 * proxy.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FilterProxy : EntityProxy
    {
        private readonly Filter _filter;
        private List<FilterRuleProxy> _filterRuleProxies;

        public FilterProxy(Filter filter)
            : base(filter)
        {
            _filter = filter;
        }

        public string Name => _filter.Name;

        public string Comments => _filter.Comments;

        public FilterRuleAggregateType RuleAggregate => _filter.RuleAggregate;

        /// <summary>
        /// Built on first read, and a null rule collection yields an empty list rather than null.
        /// Because the list is cached, rules added to the filter afterwards do not appear, and
        /// every caller gets the same modifiable list.
        /// </summary>
        public List<FilterRuleProxy> FilterRules
        {
            get
            {
                if (_filterRuleProxies == null)
                {
                    _filterRuleProxies = new List<FilterRuleProxy>();

                    if (_filter.FilterRules != null)
                        _filterRuleProxies.AddRange(_filter.FilterRules.Select(x => new FilterRuleProxy(x)).ToArray());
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
