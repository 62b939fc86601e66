/*
 * Implements the file operations for local and UNC paths directly on System.IO.File. Upload and
 * Download are both a File.Copy that differ only in direction, and overwrite passes straight
 * through, so an existing target throws IOException.
 */
using System.IO;

namespace BrisaTec.Sys.Io.Cloud.Win
{
    public class WinFile : IWinFile
    {
        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public void WriteAllText(string path, string contents, bool overwrite)
        {
            // CreateNew throws IOException when the file exists and leaves it untouched, while
            // Create replaces it; the text is written as UTF-8 without a byte order mark.
            using (var writer = new StreamWriter(new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew)))
            {
                writer.Write(contents);
            }
        }

        public void Upload(string sourceFile, string path, bool overwrite)
        {
            File.Copy(sourceFile, path, overwrite);
        }

        public void Download(string path, string destFile, bool overwrite)
        {
            File.Copy(path, destFile, overwrite);
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }
    }
}
