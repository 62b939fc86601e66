using ProfileUnity.Public.Interfaces.Directory;
#region

using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Manager;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    /// <summary>
    /// Active Directory search and deployment settings, generic over the type of searchable domain.
    /// </summary>
    public interface IActiveDirectoryProuSettings<TSearchableDomain> : IProuSettings, ISaveSettings
    {
        string DeploymentPath { get; set; }

        string Domain { get; set; }

        bool OverwriteFileOnDeployment { get; set; }

        /// <summary>
        ///     Number of records to retrieve per search.
        /// </summary>
        int PageSize { get; set; }

        /// <summary>
        /// List of domains that can be searched when browsing users, groups, and organizational units.
        /// </summary>
        IList<TSearchableDomain> SearchableDomains { get; }

        /// <summary>
        ///     Max records to return in a search
        /// </summary>
        int SizeLimit { get; set; }

        /// <summary>
        /// Adds the given domain names to SearchableDomains; allowPrune lets entries absent from
        /// the list be removed, and the result tells whether anything changed.
        /// </summary>
        bool MergeSearchableDomains(IEnumerable<string> domainNames, bool allowPrune = true);
    }

    public interface IActiveDirectoryProuSettings : IActiveDirectoryProuSettings<ISearchableDomain>
    {
    }
}
