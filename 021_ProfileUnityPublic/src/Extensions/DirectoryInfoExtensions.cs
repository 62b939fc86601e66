namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;

	/// <summary>
	/// Utilities, options, and such on DirectoryInfo, like cloning and removing.
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class DirectoryInfoExtensions {
		/// <summary>
		/// Empties a directory of its contents
		/// </summary>
		/// <param name="directory">The directory you want emptied</param>
		/// <param name="fileExceptions">Any files you don't want deleted</param>
		/// <param name="directoryExceptions">Any directories you don't want deleted</param>
		/// <param name="comparison">The type of comparison required for exception detection</param>
		public static void Empty(this DirectoryInfo directory, IList<string> fileExceptions = null, IList<string> directoryExceptions = null, StringComparison comparison = StringComparison.CurrentCulture) {
			// Only top-level names are checked against the exception lists. With the default
			// CurrentCulture comparison the match is case-sensitive.
			foreach (var file in directory.GetFiles()) {
				if (fileExceptions == null || !fileExceptions.Any(f => f.Equals(file.Name, comparison))) {
					file.Delete();
				}
			}
			
			foreach (var subDirectory in directory.GetDirectories()) {
				if (directoryExceptions == null || !directoryExceptions.Any(d => d.Equals(subDirectory.Name, comparison))) {
					// The recursive delete removes the whole subtree, including any names inside
					// it that appear in the exception lists.
					subDirectory.Delete(true);
				}
			}
		}
		
		/// <summary>
		/// Recursively removes all empty directories from the directory and its sub-directories
		/// </summary>
		/// <param name="directory">The source directory in which to search</param>
		public static void RemoveEmptyDirectories(this DirectoryInfo directory) {
			// Children are cleaned before their parent is tested, so a folder holding only empty
			// folders is removed as well. The starting directory itself is never deleted.
			foreach (var subDirectory in Directory.GetDirectories(directory.FullName)) {
				RemoveEmptyDirectories(new DirectoryInfo(subDirectory));
				if (Directory.GetFiles(subDirectory).Length == 0 && Directory.GetDirectories(subDirectory).Length == 0) {
					// The non-recursive delete only ever removes a folder already confirmed empty.
					Directory.Delete(subDirectory, false);
				}
			}
		}
	}
}
