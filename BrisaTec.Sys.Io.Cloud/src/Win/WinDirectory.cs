/*
 * Maps the folder operations straight onto System.IO.Directory; the listings are the given path
 * joined with each name.
 */
using System.Collections.Generic;
using System.IO;

namespace BrisaTec.Sys.Io.Cloud.Win
{
    public class WinDirectory : IWinDirectory
    {
        public void Create(string path)
        {
            // Creates any missing parents and does nothing when the folder already exists.
            Directory.CreateDirectory(path);
        }

        public void Delete(string path)
        {
            // Passing true makes the delete recursive, as the interface requires.
            Directory.Delete(path, true);
        }

        public IEnumerable<string> GetDirectories(string path)
        {
            return Directory.GetDirectories(path);
        }

        public IEnumerable<string> GetFiles(string path)
        {
            return Directory.GetFiles(path);
        }
    }
}
