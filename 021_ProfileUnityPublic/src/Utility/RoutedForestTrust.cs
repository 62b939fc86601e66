/*
 * Holds a forest name and three separate lists of top-level names: enabled, disabled and excluded.
 * It has no behavior of its own.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Utility
{
    internal sealed class RoutedForestTrust
    {
        public string ForestName { get; set; }
        public List<string> EnabledTopLevelNames { get; } = new List<string>();
        public List<string> DisabledTopLevelNames { get; } = new List<string>();
        public List<string> ExcludedTopLevelNames { get; } = new List<string>();
    }
}
