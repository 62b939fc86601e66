// Stand-in for SevenZipSharp (not served by NuGet; it drives the native 7z library): writes archives through
// SharpCompress. SharpCompress writes no 7z, so only zip archives are written; any other format throws
// NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using SharpCompress.Common;
using SharpCompress.Writers;

namespace SevenZip
{
    public class SevenZipCompressor
    {
        /// <summary>
        /// SharpCompress is managed code with no native library to load, so the path is not used.
        /// </summary>
        public static void SetLibraryPath(string libraryPath)
        {
        }

        public OutArchiveFormat ArchiveFormat { get; set; }

        /// <summary>Deflate at its fastest level instead of its default one.</summary>
        public bool FastCompression { get; set; }

        /// <summary>When false, CompressFiles stores each file under its name only.</summary>
        public bool DirectoryStructure { get; set; } = true;

        /// <summary>Held as given; the files are read as named.</summary>
        public bool ScanOnlyWritable { get; set; }

        /// <summary>Writes each file (value) under its entry name (key).</summary>
        public void CompressFileDictionary(Dictionary<string, string> fileDictionary, string archiveName)
        {
            using (var archive = File.Create(archiveName))
            using (var writer = OpenWriter(archive))
            {
                foreach (var file in fileDictionary)
                {
                    writer.Write(EntryName(file.Key), new FileInfo(file.Value));
                }
            }
        }

        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            using (var archive = File.Create(archiveName))
            using (var writer = OpenWriter(archive))
            {
                foreach (var file in fileFullNames)
                {
                    var fullName = Path.GetFullPath(file);
                    var name = DirectoryStructure ? Path.GetRelativePath(Path.GetPathRoot(fullName), fullName) : Path.GetFileName(fullName);
                    writer.Write(EntryName(name), new FileInfo(fullName));
                }
            }
        }

        /// <summary>Writes the stream as the archive's one entry, which has no name.</summary>
        public void CompressStream(Stream inStream, Stream outStream)
        {
            using (var writer = OpenWriter(outStream))
            {
                writer.Write("", inStream);
            }
        }

        private IWriter OpenWriter(Stream stream)
        {
            if (ArchiveFormat != OutArchiveFormat.Zip)
            {
                throw new NotSupportedException($"Writing {ArchiveFormat} archives is not supported: only zip archives can be written.");
            }

            return WriterFactory.Open(stream, ArchiveType.Zip, new WriterOptions(CompressionType.Deflate, FastCompression ? 1 : 6) { LeaveStreamOpen = true });
        }

        /// <summary>Zip entry names use forward slashes and no leading slash.</summary>
        private static string EntryName(string name)
        {
            return name.Replace('\\', '/').TrimStart('/');
        }
    }
}
