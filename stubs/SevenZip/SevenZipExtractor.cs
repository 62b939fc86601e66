// Stand-in for SevenZipSharp (not served by NuGet; it drives the native 7z library): reads archives (zip, 7z, tar,
// gzip, rar) through SharpCompress.
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public class SevenZipExtractor : IDisposable
    {
        private static readonly ExtractionOptions Options = new ExtractionOptions { ExtractFullPath = true, Overwrite = true };

        private readonly IArchive _archive;

        public SevenZipExtractor(string archiveFullName)
        {
            _archive = ArchiveFactory.Open(archiveFullName);
        }

        public SevenZipExtractor(Stream archiveStream)
        {
            _archive = ArchiveFactory.Open(archiveStream);
        }

        /// <summary>Extracts every entry under directory, keeping the entries' folders.</summary>
        public void ExtractArchive(string directory)
        {
            Directory.CreateDirectory(directory);
            _archive.WriteToDirectory(directory, Options);
        }

        /// <summary>Extracts the named entries under directory; a name the archive lacks throws.</summary>
        public void ExtractFiles(string directory, params string[] fileNames)
        {
            Directory.CreateDirectory(directory);

            foreach (var fileName in fileNames)
            {
                var entry = _archive.Entries.FirstOrDefault(e => Normalize(e.Key) == Normalize(fileName))
                    ?? throw new ArgumentException($"The archive holds no entry '{fileName}'.", nameof(fileNames));
                entry.WriteToDirectory(directory, Options);
            }
        }

        /// <summary>Writes the entry at index (archive order) to stream.</summary>
        public void ExtractFile(int index, Stream stream)
        {
            _archive.Entries.ElementAt(index).WriteTo(stream);
        }

        public void Dispose()
        {
            _archive.Dispose();
        }

        private static string Normalize(string name)
        {
            return name?.Replace('\\', '/').TrimStart('/');
        }
    }
}
