using System;
using System.IO;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Helper to allow us to create a disposable file that we can dispose of when we are through with it.  Useful for extracting embedded resources for us to provide to the user via the GUI
    /// </summary>
    public class DisposableFile : IDisposable
    {
        /// <summary>
        /// An empty path combines to a bare GUID name, which is relative to the current working
        /// directory.
        /// </summary>
        public DisposableFile() : this("", System.Guid.NewGuid().ToString())
        {
        }

        public DisposableFile(string pathName) : this(pathName, System.Guid.NewGuid().ToString())
        {
        }

        public DisposableFile(string pathName, string fileName)
        {
            _fileName = Path.Combine(pathName, fileName);
            // If the file already exists, no handle is opened, but Dispose will still delete it.
            if (!File.Exists(FileName))
                _file = File.Create(FileName, 512, FileOptions.DeleteOnClose);
        }

        public DisposableFile(Stream stream) : this(stream, "", System.Guid.NewGuid().ToString())
        {
        }

        public DisposableFile(Stream stream, string pathName) : this(stream, pathName, System.Guid.NewGuid().ToString())
        {
        }

        public DisposableFile(Stream stream, string pathName, string fileName)
        {
            _fileName = Path.Combine(pathName, fileName);
            // The folder is made when missing: the host clears its temp folder at every start.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
            // Any existing file is overwritten. The handle is closed right after copying, so the
            // file stays on disk until Dispose deletes it.
            _file = File.Create(FileName);
            // The copy starts from the beginning whatever the stream's current position is, so the
            // stream must be seekable.
            stream.Seek(0, SeekOrigin.Begin);
            stream.CopyTo(_file);
            _file.Close();
        }

        private readonly Stream _file;
        private readonly string _fileName;

        public string FileName => _fileName;

        public void Dispose()
        {
            _file?.Dispose();
            if (File.Exists(FileName))
                File.Delete(FileName);
        }
    }
}
