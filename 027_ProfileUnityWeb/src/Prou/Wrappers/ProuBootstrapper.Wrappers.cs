/*
 * Holds the naming strings for one module in the form sent to the client. Every value is a public,
 * settable string, and the class has no logic beyond its constructor.
 */
namespace ProfileUnity.Web.Prou.Wrappers
{
    /// <summary>
    /// This is a wrapper to be used when talking to the client
    /// </summary>
    public class ProfileUnityModule
    {
        /// <summary>
        /// Copies each argument unchanged into the property of the same name, in the same order.
        /// Null or empty values are stored as given.
        /// </summary>
        public ProfileUnityModule(string title, string pluralTitle, string shortName, string listName, string abbreviation, string permissionName)
        {
            Title = title;
            PluralTitle = pluralTitle;
            ShortName = shortName;
            ListName = listName;
            Abbreviation = abbreviation;
            PermissionName = permissionName;
        }

        public string Title { get; set; }
        public string PluralTitle { get; set; }
        public string ShortName { get; set; }
        public string ListName { get; set; }
        public string Abbreviation { get; set; }
        public string PermissionName { get; set; }
    }
}
