using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Registry Redirection settings.
    /// </summary>
    public class RegistryRedirection : FilteredConfigurationSetting, ISameAs<RegistryRedirection>
    {
        /// <summary>
        ///     Gets or sets the source hive.
        /// </summary>
        /// <value>The source hive.</value>
        public virtual RegistryHiveType SourceHive { get; set; }

        /// <summary>
        ///     Gets or sets the source key.
        /// </summary>
        /// <value>The source key.</value>
        public virtual string SourceKey { get; set; }

        /// <summary>
        ///     Gets or sets the target hive.
        /// </summary>
        /// <value>The target hive.</value>
        public virtual RegistryHiveType TargetHive { get; set; }

        /// <summary>
        ///     Gets or sets the target key.
        /// </summary>
        /// <value>The target key.</value>
        public virtual string TargetKey { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(RegistryRedirection o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Source and target are compared in order, so swapping them makes two redirections
            // differ.
            return SourceHive == o.SourceHive &&
                   SourceKey == o.SourceKey &&
                   TargetHive == o.TargetHive &&
                   TargetKey == o.TargetKey &&
                   base.SameAs(o);
        }
    }
}
