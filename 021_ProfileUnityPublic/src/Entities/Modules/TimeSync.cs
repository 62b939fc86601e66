using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for time synchronization module settings.
    /// </summary>
    public class TimeSync : FilteredConfigurationSetting, ISameAs<TimeSync>
    {
        /// <summary>
        ///     Gets or sets the time server to sync with.
        /// </summary>
        /// <value>The server.</value>
        public string Server { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(TimeSync o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Server is compared as an exact string.
            return Server == o.Server && base.SameAs(o);
        }
    }
}
