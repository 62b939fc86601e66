namespace ProfileUnity.Public.Entities.Modules
{
    #region Using Directives

    using ProfileUnity.Public.Enums;
    using ProfileUnity.Public.Interfaces.Object;

    #endregion

    /// <summary>
    /// Administrative template registry entity that is a direct registry key change.
    /// </summary>
    /// <seealso cref="FilteredConfigurationSetting" />
    /// <seealso cref="ISameAs{AdministrativeTemplateRegistry}" />
    public class AdministrativeTemplateRegistry : FilteredConfigurationSetting, ISameAs<AdministrativeTemplateRegistry>
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the registry type of action to use.
        /// </summary>
        /// <value>
        /// The action.
        /// </value>
        public RegistryActionType Action { get; set; }

        /// <summary>
        /// Gets or sets the registry string data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public string Data { get; set; }

        /// <summary>
        /// Gets or sets the registry type of data.
        /// </summary>
        /// <value>
        /// The data type.
        /// </value>
        public RegistryDataType DataType { get; set; }

        /// <summary>
        /// Gets or sets the registry hive.
        /// </summary>
        /// <value>
        /// The hive.
        /// </value>
        public RegistryHiveType Hive { get; set; }

        /// <summary>
        /// Gets or sets the registry key.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to use the action post login.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [use post login]; otherwise, <c>false</c>.
        /// </value>
        public bool ProcessActionPostLogin { get; set; }

        /// <summary>
        /// Gets or sets the registry value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the client extension mapped to this registry policy.
        /// </summary>
        /// <value>
        /// The client extension to call.
        /// </value>
        public string ClientExtension { get; set; }
        #endregion

        #region ISameAs
        /// <summary>
        /// Determines whether this instance is the same as another registry entity.
        /// </summary>
        /// <param name="o">The other registry entity to compare.</param>
        /// <returns>
        ///   <c>true</c> if [is same as] [the specified o]; otherwise, <c>false</c>.
        /// </returns>
        public bool SameAs(AdministrativeTemplateRegistry o)
        {
            if (o == null)
            {
                return false;
            }

            if (this == o)
            {
                return true;
            }

            return this.Action == o.Action
                   && this.Data == o.Data
                   && this.DataType == o.DataType
                   && this.Hive == o.Hive
                   && this.Key == o.Key
                   && this.ProcessActionPostLogin == o.ProcessActionPostLogin
                   && this.Value == o.Value
                   && this.ClientExtension == o.ClientExtension
                   && base.SameAs(o);
        }
        #endregion
    }
}
