/*
 * A keyed image cache: store bytes under a key, read back the bytes or the file name, remove an
 * entry, map an ImageFormat to a file extension, and rebuild through a string-to-bool callback.
 */
using System;
using System.Drawing.Imaging;
using System.Security;
using System.Security.Principal;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IImageCacheFactory
    {
        void CacheToLocalImage(string key, byte[] imageBytes);
        byte[] GetCachedImage(string key);
        string GetCachedImageFilename(string key);
        string GetImageExtension(ImageFormat imageFormat);
        void RebuildImageAction(Func<string, bool> action);
        void RemoveCachedImage(string key);
    }

}
