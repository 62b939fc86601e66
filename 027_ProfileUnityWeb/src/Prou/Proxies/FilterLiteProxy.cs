/*
 * Presents a filter in reduced form for listing. It falls back to a localized name and empty
 * comments when no filter is wrapped, and UsedIn is a count that callers set.
 */
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FilterLiteProxy : EntityProxy
    {
        private readonly Filter _filter;

        public FilterLiteProxy(Filter filter)
            : base(filter)
        {
            _filter = filter;
        }

        public string Name => _filter == null ? Res.NoFilterDescription : _filter.Name;

        public string Comments => _filter == null ? "" : _filter.Comments;

        public long UsedIn { get; set; }

        /// <summary>
        /// Gives the ClientId of the first rule whose ClientId is non-empty. Disabled is not a
        /// member of the rule, so when it is true no rule matches and the result is the empty
        /// string.
        /// </summary>
        public string TenantId => _filter.FilterRules.FirstOrDefault(x => !string.IsNullOrEmpty(x.ClientId) && !Disabled)?.ClientId ?? string.Empty;
    }
}
