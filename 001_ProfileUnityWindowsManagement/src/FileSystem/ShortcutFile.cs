/*
 * Plain settable data holder for a shortcut's name, target, arguments, start-in folder, comment
 * and icon, implementing IShortcutFile.
 */
using System.Diagnostics.CodeAnalysis;
using ProfileUnity.Public.Interfaces.FileSystem.Shortcut;

namespace ProfileUnity.WindowsManagement.FileSystem
{
	[ExcludeFromCodeCoverage]
	public class ShortcutFile : IShortcutFile
	{

		public string Name { get; set; }
		public string Target { get; set; }
		public string Arguments { get; set; }
		public string StartIn { get; set; }
		public string Comment { get; set; }
		public string Icon { get; set; }
		public int IconIndex { get; set; }


		/// <summary>
		/// Leaves every property at its default, so strings start as null and IconIndex starts at
		/// 0.
		/// </summary>
		public ShortcutFile()
		{
		}

	}
}
