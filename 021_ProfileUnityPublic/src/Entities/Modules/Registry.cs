using ProfileUnity.Public.Enums;
using System;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Registry modification settings.
    /// </summary>
    public class Registry : FilteredConfigurationSetting, ISameAs<Registry>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public RegistryActionType Action { get; set; }

        /// <value>The data.</value>
        public string Data { get; set; }

        /// <summary>
        ///     Gets or sets the type of the registry data.
        /// </summary>
        /// <value>The type of the data.</value>
        public RegistryDataType DataType { get; set; }

        /// <summary>
        ///     Gets or sets the registry hive for the modification.
        /// </summary>
        /// <value>The hive.</value>
        public RegistryHiveType Hive { get; set; }

        /// <summary>
        ///     Gets or sets the key to modify.
        /// </summary>
        /// <value>The key.</value>
        public string Key { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to work with the registry after the user logs in.
        /// </summary>
        /// <value><c>true</c> if to process after the user logs in; otherwise, <c>false</c>.</value>
        public bool ProcessActionPostLogin { get; set; }

        /// <summary>
        ///     Gets or sets the value to modify.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(Registry o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Key, Value and Data are compared as exact strings, so registry paths that differ
            // only in case count as different even though the registry itself ignores case.
            return Action == o.Action &&
                   Data == o.Data &&
                   DataType == o.DataType &&
                   Hive == o.Hive &&
                   Key == o.Key &&
                   ProcessActionPostLogin == o.ProcessActionPostLogin &&
                   Value == o.Value &&
                   base.SameAs(o);
        }
    }
}
