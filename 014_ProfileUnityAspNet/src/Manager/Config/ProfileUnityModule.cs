namespace ProfileUnity.AspNet.Manager.Config
{
    /// <summary>
    /// Describes one configurable module: its display titles, type and list names, short
    /// abbreviation, and the permission needed to update it.
    /// </summary>
    public class ProfileUnityModule
	{
		public ProfileUnityModule(string title, string pluralTitle, string shortName, string listName, string abbreviation, string permissionName)
		{
			Title = title;
			PluralTitle = pluralTitle;
			// The ResourceManager supplies the singular type name here, for example "Printer".
			ShortName = shortName;
			ListName = listName;
			// The same code that the settings use to hide modules, for example "pc".
			Abbreviation = abbreviation;
			PermissionName = permissionName;
		}
		
		/// <summary>
		/// Actual Module Title
		/// </summary>
		public string Title { get; set; }

		/// <summary>
		/// Module Plural Title
		/// </summary>
		public string PluralTitle { get; set; }

		/// <summary>
		/// Module Short Name
		/// </summary>
		public string ShortName { get; set; }

		/// <summary>
		/// Module List Name
		/// </summary>
		public string ListName { get; set; }

		/// <summary>
		/// Module Abbreviation
		/// </summary>
		public string Abbreviation { get; set; }
		
		/// <summary>
		/// Permission Name
		/// </summary>
		public string PermissionName { get; set; }
	}
}
