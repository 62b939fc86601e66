/*
 * Extends Configuration with a list of revisions.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Entities;

/// <summary>
///     A Configuration entity.
/// </summary>
public class ConfigurationWithRevisions : Configuration
{
    private List<ConfigurationRevision> _revisions;
    public List<ConfigurationRevision> Revisions
    {
        // The list is created on first read, so Revisions never returns null; assigning null makes
        // the next read create a fresh empty list.
        get => _revisions ?? (_revisions = new List<ConfigurationRevision>());
        set => _revisions = value;
    }
}
