using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.ActiveDirectory.Utility
{
	public class ImageCacheFactory : IImageCacheFactory
	{
		private readonly ILogManager _logManager;
		private readonly IProuDatabaseManager _prouDatabaseManager;
		
		// The idea with the rebuild methods is that the local cache directory is
		// stored on the app server and will be reset each time ProU is reinstalled.
		// We may or may not have a LocalFolder to the original "printserver path" for
		// the object (user/computer/FlexApp/etc), so instead of storing that network
		// path as part of our object, we'll rebuild the local cache instead. Each time
		// the cache directory is accessed we inject methods that the GetMethod can use
		// to ensure that the local/cache directory is in synch with the environment.
		private readonly IDictionary<int, Func<string, bool>> _actions = new Dictionary<int, Func<string, bool>>();
		private readonly object _lock = new object();

		public ImageCacheFactory(ILogManager logManager, IProuDatabaseManager prouDatabaseManager)
		{
			_logManager = logManager;
			_prouDatabaseManager = prouDatabaseManager;

			// Create the local cache
			if (!Directory.Exists(EnvironmentUtility.ImageCacheDirectory)) Directory.CreateDirectory(EnvironmentUtility.ImageCacheDirectory);

			// Inject our cache logic
			lock (_lock) RebuildImageAction(RebuildImageCache);
		}

		/// <summary>
		/// Returns null when the file is missing and no registered action can rebuild it.
		/// </summary>
		public byte[] GetCachedImage(string key)
		{
			// GetCachedImageFilename may call CacheToLocalImage through a rebuild action, which
			// takes this same lock again. Monitor locks are re-entrant, so the same thread does
			// not deadlock.
			lock (_lock)
			{
				var cachedImageFilename = GetCachedImageFilename(key);
				return File.Exists(cachedImageFilename) ? File.ReadAllBytes(cachedImageFilename) : null;
			}
		}

		/// <summary>
		/// Returns an empty result when no file matches, even after every action has run.
		/// </summary>
		public string GetCachedImageFilename(string key)
		{
			// Attempt to locate the file directly
			var filename = FileUtility.FindFirst(KeyToStringFilename(key), EnvironmentUtility.ImageCacheDirectory);

			// If not found, exercise the actions ensuring the cache is rebuilt
			if (filename.IsEmpty())
			{
				// Any stops at the first action that returns true, so later actions run only if
				// earlier ones fail.
				if (_actions.Values.Any(action => action(key)))
				{
					// The lookup is repeated because a successful action has just written the
					// file.
					filename = FileUtility.FindFirst(KeyToStringFilename(key), EnvironmentUtility.ImageCacheDirectory);
				}
			}

			return filename;
		}

		public void CacheToLocalImage(string key, byte[] imageBytes)
		{
			lock (_lock)
			{
				// Null or empty input writes nothing, so a zero-length file never sits in the
				// cache.
				if (imageBytes == null || imageBytes.Length < 1) return;

				var localUserImageFile = EnvironmentUtility.ImageCacheDirectory + "\\{0}".F(KeyToStringFilename(key));
				// Makes up to four attempts (i = 0..3), with three 5-second pauses (15 s at most),
				// before the IOException is rethrown.
				for (var i = 0;; i++)
				{
					try
					{
						File.WriteAllBytes(localUserImageFile, imageBytes);
						break;
					}
					catch (IOException)
					{
						if (i >= 3) throw;
						Thread.Sleep(5000);
					}
				}
			}
		}

		public void RemoveCachedImage(string key)
		{
			lock (_lock)
			{
				// The wildcard removes every file whose name contains the normalized key, not only
				// an exact match.
				var filenames = FileUtility.FindAll("*{0}*".F(KeyToStringFilename(key)), EnvironmentUtility.ImageCacheDirectory);
				foreach (var filename in filenames)
				{
					// Uses the same retry rule as CacheToLocalImage: four attempts, then the error
					// is rethrown.
					for (var i = 0;; i++)
					{
						try
						{
							File.Delete(filename);
							break;
						}
						catch (IOException)
						{
							if (i >= 3) throw;
							Thread.Sleep(5000);
						}
					}
				}
			}
		}

		/// <summary>
		/// Actions are compared by delegate equality, so registering the same action twice is
		/// ignored.
		/// </summary>
		public void RebuildImageAction(Func<string, bool> action)
		{
			// This locks the dictionary rather than _lock, so it can be called while a read holds
			// _lock.
			lock (_actions)
			{
				if (!_actions.Values.Contains(action)) _actions.Add(_actions.Count, action);
			}
		}

		public string GetImageExtension(ImageFormat imageFormat)
		{
			// Unrecognized formats give an empty extension.
			var ret = "";

			if (imageFormat.Equals(ImageFormat.Jpeg)) ret = ".jpg";
			else if (imageFormat.Equals(ImageFormat.Bmp)) ret = ".bmp";
			else if (imageFormat.Equals(ImageFormat.Emf)) ret = ".emf";
			else if (imageFormat.Equals(ImageFormat.Exif)) ret = ".exif";
			else if (imageFormat.Equals(ImageFormat.Gif)) ret = ".gif";
			else if (imageFormat.Equals(ImageFormat.Icon)) ret = ".ico";
			else if (imageFormat.Equals(ImageFormat.MemoryBmp)) ret = ".bmp";
			else if (imageFormat.Equals(ImageFormat.Png)) ret = ".png";
			else if (imageFormat.Equals(ImageFormat.Tiff)) ret = ".tif";
			else if (imageFormat.Equals(ImageFormat.Wmf)) ret = ".wmf";

			return ret;
		}

		private string KeyToStringFilename(string key)
		{
			// Example: "ab-12-cd" becomes "AB12CD". Callers must pass the same key form when
			// storing and reading, because lookups use the normalized name.
			return key.Replace("-", "").ToUpper();
		}

		/// <summary>
		/// Returns false when the key is not a GUID, when no package matches, or when any exception
		/// occurs, such as invalid base64. It never throws.
		/// </summary>
		private bool RebuildImageCache(string key) // UUID == FlexAppPackageId
		{
			try
			{
				Guid uuid;
				if (Guid.TryParse(key, out uuid))
				{
					var flexApp = _prouDatabaseManager.GetByField<FlexAppPackage>(f => f.Uuid == uuid);
					if (flexApp != null)
					{
						CacheToLocalImage(key, Convert.FromBase64String(flexApp.Image));
						return true;
					}
					_logManager.Info("Rebuilding image based on UUID '{0}' failed because package could not be found.", key);
				}
			}
			catch (Exception ex)
			{
				_logManager.Error(ex, "Rebuild image cache");
			}
			return false;
		}
		

	}
}
