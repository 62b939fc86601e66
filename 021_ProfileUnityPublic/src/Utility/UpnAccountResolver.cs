using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    public static class UpnAccountResolver
    {
        private const string USER_BY_UPN = "(&(objectCategory=Person)(userPrincipalName={0}))"; // format: UPN

        private static readonly string[] _properties = new string[]
        {
            "distinguishedname",
            "samaccountname",
            "userprincipalname",
        };

        public static UpnAccount FindByUpn(string upn, Action<string> log = null)
        {
            if (upn.IsEmpty() || !upn.Contains("@"))
            {
                return null;
            }

            var filter = USER_BY_UPN.F(EscapeFilterValue(upn));
            var matches = new Dictionary<string, UpnAccount>(StringComparer.OrdinalIgnoreCase);
            SearchGlobalCatalogs(ForestSearchRoots(log), filter, upn, matches, log);

            // A UPN suffix that matches a routed top-level name of a forest trust belongs to that trusted forest,
            // so the query has to run against the trusted forest's global catalog.
            string trustedForest = null;
            if (matches.Count == 0)
            {
                trustedForest = MatchRoutedForest(upn.Substring(upn.LastIndexOf('@') + 1), GetRoutedForestTrusts(log), log);
                if (trustedForest.IsNotEmpty())
                {
                    SearchGlobalCatalogs(TrustedForestSearchRoots(trustedForest, log), filter, upn, matches, log);
                }
            }

            if (matches.Count == 0)
            {
                log?.Invoke(trustedForest.IsEmpty()
                    ? $"UpnAccountResolver: no account in this forest owns UPN {upn}, and its suffix is not routed by any forest trust."
                    : $"UpnAccountResolver: no account in this forest or in trusted forest {trustedForest} owns UPN {upn}.");
                return null;
            }

            if (matches.Count > 1)
            {
                log?.Invoke($"UpnAccountResolver: UPN {upn} is owned by {matches.Count} accounts " +
                    $"({string.Join(", ", matches.Keys)}); refusing to guess which.");
                return null;
            }

            var account = matches.Values.First();
            log?.Invoke($"UpnAccountResolver: UPN {upn} resolved to {account.DistinguishedName} in domain {account.Domain}.");
            return account;
        }

        // Searches each search root's global catalog, de-duplicating results into matches by DN across roots
        private static void SearchGlobalCatalogs(IEnumerable<string> searchRoots, string filter, string upn,
            Dictionary<string, UpnAccount> matches, Action<string> log)
        {
            foreach (var root in searchRoots)
            {
                try
                {
                    using (var gcRoot = new DirectoryEntry($"GC://{root}"))
                    using (var searcher = new DirectorySearcher(gcRoot, filter, _properties, SearchScope.Subtree))
                    {
                        searcher.ReferralChasing = ReferralChasingOption.None;
                        searcher.SizeLimit = 2; // one match is the norm; two is enough to detect a conflict
                        using (var results = searcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                var account = ToAccount(result);
                                if (account != null)
                                {
                                    matches[account.DistinguishedName] = account;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A single unreachable domain must degrade to "not found in that domain", not abort discovery
                    log?.Invoke($"UpnAccountResolver: global catalog search of {root} for {upn} failed: {ex.GetType().Name} {ex.Message}");
                }
            }
        }

        // Search roots for the current forest: its domains, pruned to the tree roots that together
        // cover every domain exactly once.
        private static List<string> ForestSearchRoots(Action<string> log)
        {
            var roots = new List<string>();
            try
            {
                using (var forest = Forest.GetCurrentForest())
                {
                    foreach (Domain domain in forest.Domains)
                    {
                        using (domain)
                        {
                            if (domain != null && domain.Name.IsNotEmpty())
                            {
                                roots.Add(domain.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"UpnAccountResolver: could not enumerate the current forest: {ex.GetType().Name} {ex.Message}");
            }
            return PruneToTreeRoots(roots);
        }

        // Search roots for a trusted forest: every domain of that forest, pruned to its tree roots. If the forest
        // cannot be enumerated the forest's root domain is still searched.
        private static List<string> TrustedForestSearchRoots(string forestName, Action<string> log)
        {
            var roots = new List<string>();
            try
            {
                using (var forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, forestName)))
                {
                    foreach (Domain domain in forest.Domains)
                    {
                        using (domain)
                        {
                            if (domain != null && domain.Name.IsNotEmpty())
                            {
                                roots.Add(domain.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"UpnAccountResolver: could not enumerate trusted forest {forestName}: {ex.GetType().Name} {ex.Message}");
            }
            if (roots.Count == 0)
            {
                roots.Add(forestName);
            }
            return PruneToTreeRoots(roots);
        }

        // Routed top-level names of every inbound or bidirectional forest trust of the current forest, described
        // by their name suffix routing information (MS-ADTS 6.1.6.9.1.1).
        private static List<RoutedForestTrust> GetRoutedForestTrusts(Action<string> log)
        {
            var routed = new List<RoutedForestTrust>();
            try
            {
                using (var forest = Forest.GetCurrentForest())
                {
                    foreach (TrustRelationshipInformation trust in forest.GetAllTrustRelationships())
                    {
                        if (!(trust is ForestTrustRelationshipInformation forestTrust))
                        {
                            continue;
                        }
                        if (trust.TrustDirection != TrustDirection.Bidirectional && trust.TrustDirection != TrustDirection.Inbound)
                        {
                            log?.Invoke($"UpnAccountResolver: forest trust to {trust.TargetName} is outbound-only; its global catalog cannot be queried from this forest.");
                            continue;
                        }
                        var entry = new RoutedForestTrust { ForestName = trust.TargetName };
                        foreach (TopLevelName topLevelName in forestTrust.TopLevelNames)
                        {
                            if (topLevelName.Name.IsEmpty())
                            {
                                continue;
                            }
                            if (topLevelName.Status == TopLevelNameStatus.Enabled)
                            {
                                entry.EnabledTopLevelNames.Add(topLevelName.Name);
                            }
                            else
                            {
                                entry.DisabledTopLevelNames.Add(topLevelName.Name);
                            }
                        }
                        foreach (string excluded in forestTrust.ExcludedTopLevelNames)
                        {
                            if (excluded.IsNotEmpty())
                            {
                                entry.ExcludedTopLevelNames.Add(excluded);
                            }
                        }
                        routed.Add(entry);
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"UpnAccountResolver: could not enumerate forest trusts: {ex.GetType().Name} {ex.Message}");
            }
            return routed;
        }

        // Decides whether a UPN suffix is routed to exactly one trusted forest. The longest matching top-level
        // name decides, per forest (MS-ADTS 6.1.6.9.1.1): Enabled routes to the forest, Excluded withdraws it.
        // Disabled top-level names are remembered only to explain the failure.
        internal static string MatchRoutedForest(string upnSuffix, IList<RoutedForestTrust> trusts, Action<string> log = null)
        {
            if (upnSuffix.IsEmpty() || trusts == null)
            {
                return null;
            }
            var candidates = new List<string>();
            foreach (var trust in trusts)
            {
                int enabled = BestMatchLength(upnSuffix, trust.EnabledTopLevelNames);
                int excluded = BestMatchLength(upnSuffix, trust.ExcludedTopLevelNames);
                if (enabled > 0 && enabled > excluded)
                {
                    candidates.Add(trust.ForestName);
                }
                else if (enabled > 0)
                {
                    log?.Invoke($"UpnAccountResolver: suffix {upnSuffix} matches a top-level name of forest {trust.ForestName}, but a more specific exclusion withdraws it.");
                }
                else if (BestMatchLength(upnSuffix, trust.DisabledTopLevelNames) > 0)
                {
                    log?.Invoke($"UpnAccountResolver: suffix {upnSuffix} is routed to forest {trust.ForestName}, but the matching top-level name is disabled; refresh the trust's routed name suffixes to enable it.");
                }
            }
            if (candidates.Count > 1)
            {
                // Two trusts enabling the same suffix is a configuration error, not a situation to guess across.
                log?.Invoke($"UpnAccountResolver: suffix {upnSuffix} is routed by more than one forest trust ({string.Join(", ", candidates)}); refusing to guess which.");
                return null;
            }
            return candidates.Count == 1 ? candidates[0] : null;
        }

        // Length of the longest entry that the UPN suffix falls under (equal to the name, or a parent domain of it)
        private static int BestMatchLength(string suffix, List<string> topLevelNames)
        {
            int best = 0;
            foreach (var name in topLevelNames)
            {
                if (name.IsEmpty() || name.Length <= best)
                {
                    continue;
                }
                if (suffix.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                    suffix.EndsWith("." + name, StringComparison.OrdinalIgnoreCase))
                {
                    best = name.Length;
                }
            }
            return best;
        }

        // Keeps only the roots that are not a child domain of another root in the list
        internal static List<string> PruneToTreeRoots(IList<string> domains)
        {
            return domains.Where(d => !domains.Any(parent =>
                !d.Equals(parent, StringComparison.OrdinalIgnoreCase) &&
                d.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        private static UpnAccount ToAccount(SearchResult result)
        {
            var distinguishedName = SafeGet(result, "distinguishedname");
            if (distinguishedName.IsEmpty())
            {
                return null;
            }
            return new UpnAccount
            {
                Upn = SafeGet(result, "userprincipalname"),
                DistinguishedName = distinguishedName,
                Domain = LdapUtility.DomainFromAdsPath(distinguishedName),
                SamAccountName = SafeGet(result, "samaccountname"),
            };
        }

        private static string SafeGet(SearchResult result, string property)
        {
            var values = result.Properties[property];
            return values.Count > 0 ? values[0]?.ToString() : null;
        }

        // Escapes the characters RFC 4515 reserves, so a UPN cannot change the shape of the filter
        internal static string EscapeFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
