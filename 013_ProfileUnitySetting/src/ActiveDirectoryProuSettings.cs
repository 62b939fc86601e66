using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Enums;
using System.Text.Json.Serialization;

namespace ProfileUnity.Setting;

/// <summary>
/// Represents profile settings.
/// </summary>
public class ActiveDirectoryProuSettings : IActiveDirectoryProuSettings
{
    private string _activeDirectoryDomain;
    public event EventHandler Saved;

    public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

    #region Properties

    /// <summary>
    /// Gets or sets the deployment path.
    /// </summary>
    /// <value>
    /// The deployment path.
    /// </value>
    [GlobalSetting]
    public string DeploymentPath { get; set; }

    /// <summary>
    /// Specify this ActiveDirectory FQDN.
    /// </summary>
    /// <value>
    /// This ActiveDirectory FQDN.
    /// </value>
    [GlobalSetting]
    public string Domain
    {
        // A null domain is reported as an empty string, so callers never see null here.
        get => _activeDirectoryDomain ?? "";
        set
        {
            _activeDirectoryDomain = value;
            // The environment domain is changed only when the new value differs, so setting the
            // same value again is a no-op.
            if (EnvironmentUtility.DomainName == _activeDirectoryDomain)
            {
                return;
            }

            EnvironmentUtility.SetDomain(_activeDirectoryDomain);
        }
    }

    [JsonIgnore]
    IList<ISearchableDomain> IActiveDirectoryProuSettings<ISearchableDomain>.SearchableDomains =>
        SearchableDomains.Cast<ISearchableDomain>().ToList().AsReadOnly();

    /// <summary>
    /// Returns true only when the list was replaced. A null input returns false without touching
    /// anything.
    /// </summary>
    public bool MergeSearchableDomains(IEnumerable<string> domainNames, bool allowPrune = true)
    {
        if (domainNames == null)
            return false;

        // Dedup & clean incoming names.
        var names = domainNames
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var current = SearchableDomains;

        // Pruning needs a non-empty name list, so an empty enumeration never wipes the existing
        // domains even when allowPrune is true.
        bool prune = allowPrune && names.Count > 0;

        // When pruning, entries missing from the input are dropped, except the entry for the
        // configured Domain, which is always kept.
        var working = current
            .Where(d =>
                !prune
                || names.Contains(d.Name, StringComparer.OrdinalIgnoreCase)
                || string.Equals(d.Name, Domain, StringComparison.OrdinalIgnoreCase)
            )
            .ToList();

        // New names are appended as enabled; an existing entry keeps its Disabled flag and its
        // original casing.
        foreach (var name in names)
        {
            var exists = working.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            if (!exists)
                working.Add(new SearchableDomain { Name = name, Disabled = false });
        }

        // The configured domain is forced to index 0 and re-enabled. If it was disabled, a new
        // object replaces it, so the reference check below counts it as a change.
        if (!string.IsNullOrWhiteSpace(Domain))
        {
            int idx = working.FindIndex(d => string.Equals(d.Name, Domain, StringComparison.OrdinalIgnoreCase));

            var ad = idx >= 0 ? working[idx] : new SearchableDomain { Name = Domain, Disabled = false };

            if (ad.Disabled)
                ad = new SearchableDomain { Name = ad.Name, Disabled = false };

            if (idx >= 0)
                working.RemoveAt(idx);

            working.Insert(0, ad);
        }

        // Change detection compares references by position, so reordering, adding, removing or
        // replacing any entry counts. For example, moving the domain from index 2 to 0 reports a
        // change.
        bool changed =
            working.Count != current.Count ||
            working.Where((d, i) => !ReferenceEquals(d, current[i])).Any();

        if (changed)
            SearchableDomains = working;

        return changed;
    }

    public void Save(DatabaseKeyName keyName, string customKeyName)
    {
        SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs
        {
            DatabaseKeyName = keyName,
            CustomKeyName = customKeyName
        });

        Saved?.Invoke(this, null);
    }

    #endregion

    [GlobalSetting]
    public List<SearchableDomain> SearchableDomains { get; set; } = [];

    [GlobalSetting]
    public bool OverwriteFileOnDeployment { get; set; } = true;

    /*
      ADSI Maximum Number of Objects per request is 1000. This can not be set higher then 1000 per ADSI source code
    */

    /// <summary>
    ///     This is used to enumerate the directory and users tree performance.
    /// </summary>
    [GlobalSetting]
    public int PageSize { get; set; } = 1000;

    /// <summary>
    ///     The internal max size limit of 1000 can be modified by the user upon request.
    ///     Depending on what you need, the max value size limit can be set from 0 - 2147483647
    ///     To mitigate unexpected timeout conditions, ADSI provides a default time limit of 120 seconds for a query.
    ///     You are not able to modify this value for PROU queries.
    /// </summary>
    /// SizeLimit indicates the maximum number of entries that can be returned on a search operation.
    /// The default value of SizeLimit is 0, which specifies that there is no limit; the server determines the number of entries to return. The default value is supplied when programmatically connecting to Active Directory objects through the Active Directory Services API.
    /// The following are some exceptions to this rule:
    /// The maximum number of entries in an Active Directory Lightweight Directory Services query cannot exceed 4,500 (4.5 K).
    /// A maximum of 16,000 users can be displayed by using Active Directory Users and Computers; however, a query for users is limited to the maximum number of entries allowed in a returned query.
    /// For Active Directory Domain Services, the V_MAX_SIZE limit of 1,000 (the default) can be modified by a senior administrator to meet the needs of the organization.
    /// For Active Directory Lightweight Directory Services, you can modify the value of the MaxPageSize in Ntdsutil.
    [GlobalSetting]
    public int SizeLimit { get; set; } = 999;

    public class SearchableDomain : ISearchableDomain
    {
        [GlobalSetting]
        public bool Disabled { get; set; }

        [GlobalSetting]
        public string Name { get; set; }
    }
}
