/*
 * Builds a lookup from lower-cased group names to SIDs, then adds each remaining SID under itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace ProfileUnity.Public.Utility
{
    public sealed class ResolvedGroup
    {
        public ResolvedGroup(string name, string sid)
        {
            Name = name;
            Sid = sid;
        }

        public string Name { get; }
        public string Sid { get; }
    }

    public static class TokenGroupSet
    {
        public static IDictionary<string, string> Build(
            IEnumerable<ResolvedGroup> resolved,
            IEnumerable<string> allSids)
        {
            var map = new Dictionary<string, string>();
            // Compared case-insensitively while map keys are ordinal, so a SID that differs only
            // in case from a consumed one is still skipped.
            var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (resolved != null)
            {
                foreach (var r in resolved)
                {
                    // The first entry for a lower-cased name wins, so for Staff and STAFF only the
                    // first SID is kept. The losing SID stays unconsumed and can reappear as a raw
                    // SID below.
                    if (r == null || string.IsNullOrEmpty(r.Sid) || string.IsNullOrWhiteSpace(r.Name))
                        continue;

                    var key = r.Name.ToLowerInvariant();
                    if (!map.ContainsKey(key))
                    {
                        map.Add(key, r.Sid);
                        consumed.Add(r.Sid);
                    }
                }
            }

            if (allSids != null)
            {
                foreach (var sid in allSids)
                {
                    // Example: resolved Admins→S-1-5-21-1 with allSids S-1-5-21-1 and S-1-5-21-2
                    // gives admins→S-1-5-21-1 and S-1-5-21-2→S-1-5-21-2.
                    if (string.IsNullOrEmpty(sid) || consumed.Contains(sid))
                        continue;

                    if (!map.ContainsKey(sid))
                    {
                        map.Add(sid, sid);
                        consumed.Add(sid);
                    }
                }
            }

            return map;
        }
    }
}
