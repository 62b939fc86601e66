/*
 * Copies an existing file into EnvironmentUtility.TemporaryDirectory and deletes that copy on
 * Dispose, leaving the original untouched.
 */
using System;
using System.IO;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    public class TemporaryCopiedFile : IDisposable
    {
        public TemporaryCopiedFile(string path, bool keepOriginalFilename = false)
        {
            var directory = EnvironmentUtility.TemporaryDirectory;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(path))
            {
                // GetExtension includes the dot, so report.xlsx becomes <guid>.xlsx; a file with
                // no extension gets .tmp.
                var extension = Path.GetExtension(path);
                if (extension.IsEmpty())
                    extension = ".tmp";

                // With keepOriginalFilename set, two instances for files with the same name share
                // one target path. The later copy overwrites the earlier one, and disposing either
                // instance deletes the file both point to.
                var newFilename = keepOriginalFilename
                    ? Path.GetFileName(path)
                    : $"{Guid.NewGuid()}{(extension.Contains(".") ? extension : "." + extension)}";

                if (newFilename == null)
                {
                    throw new FileNotFoundException("Filename could not be determined: {0}", path);
                }

                OriginalFullPath = path;
                TemporaryFullPath = Path.Combine(directory, newFilename);

                File.Copy(OriginalFullPath, TemporaryFullPath, true);

                return;
            }
            // A missing source throws before either path property is set.
            throw new FileNotFoundException("File not found: {0}", path);
        }
        public void Dispose()
        {
            if (File.Exists(TemporaryFullPath))
            {
                File.Delete(TemporaryFullPath);
            }

        }
        public string TemporaryFullPath { get; private set; }

        public string OriginalFullPath { get; private set; }
    }

}
