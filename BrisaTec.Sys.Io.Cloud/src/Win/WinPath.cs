/*
 * Treats a path as wholly local: Parse returns it whole as the key with no cloud or bucket, and
 * Combine and GetDirectoryName come from System.IO.Path.
 */
namespace BrisaTec.Sys.Io.Cloud.Win
{
    public class WinPath : IWinPath
    {
        /// <summary>A path with no colon, or with one only after a drive letter.</summary>
        public bool IsPath(string path)
        {
            // IndexOf gives -1 when there is no colon and 1 for C:\x, but 2 for gs:b.
            return path != null && path.IndexOf(':') <= 1;
        }

        public void Parse(string path, out string cloud, out string bucket, out string key)
        {
            cloud = null;
            bucket = null;
            key = path;
        }

        public string Combine(string path1, string path2)
        {
            return System.IO.Path.Combine(path1, path2);
        }

        public string GetDirectoryName(string path)
        {
            return System.IO.Path.GetDirectoryName(path);
        }
    }
}
