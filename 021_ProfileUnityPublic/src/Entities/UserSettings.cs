namespace ProfileUnity.Public.Entities
{
    #region Using Directives

    using System.Text.Json;

    #endregion

    /// <summary>
    /// Free form json data
    /// </summary>
    public class UserSettings
    {
        #region Constructor
        /// <summary>
        /// The default constructor.
        /// </summary>
        public UserSettings()
        {
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// The settings are kept as a raw JSON string; nothing here parses or validates it.
        /// </summary>
        public string SettingsInJson { get; set; }
        #endregion
    }
}
