/*
 * Keeps a directory of image files named by string keys, such as package UUIDs, and reads, writes
 * and deletes them under one shared lock. A key becomes a file name by dropping its hyphens and
 * upper-casing it. When a lookup finds no file, registered rebuild delegates get a chance to
 * recreate it, and the lookup then searches again. The constructor registers a delegate that loads
 * a FlexAppPackage by UUID and writes its decoded base64 image through CacheToLocalImage. Writes
 * and deletes retry after an IOException before giving up.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Driver;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.AspNet.Manager
{
    public class ImageCacheFactory : IImageCacheFactory
    {
        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        /// <summary>
        /// Rebuild delegates keyed by the order they were added. GetCachedImageFilename tries them
        /// until one returns true.
        /// </summary>
        private readonly IDictionary<int, Func<string, bool>> _actions = new Dictionary<int, Func<string, bool>>();
        private readonly object _lock = new(); // Used to syncronize threads that are attempting to cache files.

        public ImageCacheFactory(ILogManager logManager, IProuDatabaseManager prouDatabaseManager)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            // The cache directory must exist before any file is written to or searched in it.
            if (!Directory.Exists(EnvironmentUtility.ImageCacheDirectory))
            {
                Directory.CreateDirectory(EnvironmentUtility.ImageCacheDirectory);
            }

            // Registers the database-backed rebuild so that a missing file can be recreated from
            // the stored package image.
            lock (_lock)
            {
                RebuildImageAction(RebuildImageCache);
            }
        }

        #region Interface Methods
        public byte[] GetCachedImage(string key)
        {
            lock (_lock)
            {
                // The nested calls can reach CacheToLocalImage, which locks _lock again. This
                // works because a thread may re-enter a lock it already holds.
                string file = GetCachedImageFilename(key);
                // Returns null when there is no file and no rebuild delegate could produce one.
                return File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
        }

        public string GetCachedImageFilename(string key)
        {
            // An empty result starts the rebuild path. Any stops at the first delegate that
            // returns true, and only then is the directory searched a second time.
            string name = FileUtility.FindFirst(KeyToStringFilename(key), EnvironmentUtility.ImageCacheDirectory);
            if (name.IsEmpty() && _actions.Values.Any(action => action.Invoke(key)))
            {
                name = FileUtility.FindFirst(KeyToStringFilename(key), EnvironmentUtility.ImageCacheDirectory);
            }

            return name;
        }

        public void CacheToLocalImage(string key, byte[] imageBytes)
        {
            lock (_lock)
            {
                // Null or zero-length input leaves the cache unchanged, so any existing file for
                // the key is kept.
                if (imageBytes is null || imageBytes.Length < 1)
                {
                    return;
                }

                // For example, key "ab-12" is written to ImageCacheDirectory\AB12, with no
                // extension added.
                string filename = EnvironmentUtility.ImageCacheDirectory + @"\{0}".F(KeyToStringFilename(key));
                // Allows the first attempt plus up to three retries, each after a five-second
                // sleep. The lock stays held the whole time, so other cache calls wait.
                var retryCount = 0;
                while (true)
                {
                    try
                    {
                        File.WriteAllBytes(filename, imageBytes);
                        break;
                    }
                    catch (IOException)
                    {
                        // There are concurrency concerns if multiple threads try to write the same file at once. 
                        // We allow for some retrying here to avoid that concern.
                        if (retryCount >= 3)
                        {
                            throw;
                        }

                        retryCount++;
                        Thread.Sleep(5000);
                    }
                }
            }
        }

        public void RemoveCachedImage(string key)
        {
            lock (_lock)
            {
                // The wildcard pattern matches every file whose name contains the converted key,
                // so all variants stored for that key are deleted.
                string[] names = FileUtility.FindAll("*{0}*".F(KeyToStringFilename(key)), EnvironmentUtility.ImageCacheDirectory);
                foreach (string image in names)
                {
                    var retryCount = 0;
                    while (true)
                    {
                        try
                        {
                            File.Delete(image);
                            break;
                        }
                        catch (IOException)
                        {
                            // There are concurrency concerns if multiple threads try to write the same file at once. 
                            // We allow for some retrying here to avoid that concern.
                            if (retryCount >= 3)
                            {
                                throw;
                            }

                            retryCount++;
                            Thread.Sleep(5000);
                        }
                    }
                }
            }
        }

        public void RebuildImageAction(Func<string, bool> action)
        {
            // Actions are compared by delegate equality, so adding the same delegate again does
            // nothing.
            lock (_actions)
            {
                if (!_actions.Values.Contains(action))
                {
                    // The current count is used as the key, giving 0, 1, 2 and so on, because
                    // entries are never removed.
                    _actions.Add(_actions.Count, action);
                }
            }
        }

        /// <summary>
        /// Maps a GDI+ ImageFormat to a file extension. MemoryBmp shares ".bmp" with Bmp, and any
        /// format not listed gives an empty string.
        /// </summary>
        public string GetImageExtension(ImageFormat imageFormat)
        {
            string extension = "";
            if (ImageFormat.Jpeg.Equals(imageFormat))
            {
                extension = ".jpg";
            }
            else if (ImageFormat.Bmp.Equals(imageFormat))
            {
                extension = ".bmp";
            }
            else if (ImageFormat.Emf.Equals(imageFormat))
            {
                extension = ".emf";
            }
            else if (ImageFormat.Exif.Equals(imageFormat))
            {
                extension = ".exif";
            }
            else if (ImageFormat.Gif.Equals(imageFormat))
            {
                extension = ".gif";
            }
            else if (ImageFormat.Icon.Equals(imageFormat))
            {
                extension = ".ico";
            }
            else if (ImageFormat.MemoryBmp.Equals(imageFormat))
            {
                extension = ".bmp";
            }
            else if (ImageFormat.Png.Equals(imageFormat))
            {
                extension = ".png";
            }
            else if (ImageFormat.Tiff.Equals(imageFormat))
            {
                extension = ".tif";
            }
            else if (ImageFormat.Wmf.Equals(imageFormat))
            {
                extension = ".wmf";
            }
            return extension;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// For example, "3f2a-b1" becomes "3F2AB1". Keys that differ only in hyphens or letter case
        /// therefore share one file.
        /// </summary>
        private string KeyToStringFilename(string key) => key.Replace("-", "").ToUpper();
        #region Rebuild
        /// <summary>
        /// Rebuilds the image cache for websites.
        /// </summary>
        private bool RebuildImageCache(string key)
        {
            try
            {
                // A key that is not a GUID returns false without logging anything.
                if (Guid.TryParse(key, out Guid uuid))
                {
                    FilterDefinition<FlexAppPackage> uuidFilter = Builders<FlexAppPackage>.Filter.Eq(f => f.Uuid, uuid);
                    // Looks the package up by its UUID field, the same field
                    // FlexAppPackageManager.GetById uses for GUID ids.
                    FlexAppPackage flexAppPackage = _prouDatabaseManager.GetByField(uuidFilter);
                    if (flexAppPackage is not null)
                    {
                        CacheToLocalImage(key, Convert.FromBase64String(flexAppPackage.Image));
                        return true;
                    }

                    _logManager.Info("Rebuilding image based on UUID '{0}' failed because package could not be found.", key);
                }
            }
            catch (Exception ex)
            {
                // Errors such as invalid base64 or a failed write are logged here rather than
                // thrown, so the lookup falls through to a false result.
                _logManager.Error(ex, "Rebuild image cache");
            }

            return false;
        }
        #endregion
        #endregion
    }
}
