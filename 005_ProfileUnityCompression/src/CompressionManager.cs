/*
 * Wraps the SevenZip library to build archives from a folder, from a list of files or from a
 * single file, and to extract archives read from disk or from a byte array. Each public method
 * makes a new compressor or extractor, sets it up and disposes of it before returning, so calls
 * share no state. The native 7z.dll path is set in the constructor, so a CompressionManager must
 * be built before any of these calls. Archive formats are mapped by name from the library's own
 * enum to SevenZip's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Compression;
using SevenZip;
using OutArchiveFormat = ProfileUnity.Public.Enums.OutArchiveFormat;

namespace ProfileUnity.Compression
{
    public class CompressionManager : ICompressionManager
    {
        public CompressionManager()
        {
            // SetLibraryPath is static, so the DLL in the application base folder applies to every
            // compressor and extractor in the process, not only this instance.
            SevenZipCompressor.SetLibraryPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"7z.dll"));
        }

        public void CompressDirectory(string inputFullpathToArchive, string outputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip)
        {
            SevenZipCompressor sevenZipCompressor = new SevenZipCompressor();

            sevenZipCompressor.ScanOnlyWritable = true;
            sevenZipCompressor.ArchiveFormat = ConvertProuEnumToSevenZipEnum(outArchiveFormat);
            sevenZipCompressor.FastCompression = true;

            Dictionary<string, string> files = new Dictionary<string, string>();

            DirectoryInfo di = new DirectoryInfo(inputFullpathToArchive);

            // Entry names are each file's path relative to the root folder.
            // For root C:\p and file C:\p\a\b.txt, the entry is a\b.txt. Files are found in all
            // subfolders.
            di.GetFiles("*.*", SearchOption.AllDirectories).ForEach(
                fi => files.Add(Path.GetRelativePath(di.FullName, fi.FullName), fi.FullName));

            // Each key becomes the entry name inside the archive and each value is the file read
            // from disk, so the folder tree under the root is kept.
            sevenZipCompressor.CompressFileDictionary(files, outputFullpath);
        }

        public void CompressFiles(string outputFullpath, params string[] filesToCompress)
        {
            // Forwards to the overload below, with SevenZip fixed as the format.
            CompressFiles(outputFullpath, OutArchiveFormat.SevenZip, filesToCompress);
        }

        public void CompressFiles(string outputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip, params string[] filesToCompress)
        {
            SevenZipCompressor sevenZipCompressor = new SevenZipCompressor();

            sevenZipCompressor.ScanOnlyWritable = true;
            sevenZipCompressor.ArchiveFormat = ConvertProuEnumToSevenZipEnum(outArchiveFormat);
            // With DirectoryStructure off, entries are stored by file name alone, so two inputs
            // that share a name in different folders collide.
            sevenZipCompressor.DirectoryStructure = false;
            sevenZipCompressor.FastCompression = true;

            sevenZipCompressor.CompressFiles(outputFullpath, filesToCompress);
        }

        public byte[] CompressFile(string inputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip)
        {
            SevenZipCompressor sevenZipCompressor = new SevenZipCompressor();

            sevenZipCompressor.ScanOnlyWritable = false;
            sevenZipCompressor.ArchiveFormat = ConvertProuEnumToSevenZipEnum(outArchiveFormat);
            sevenZipCompressor.DirectoryStructure = false;
            sevenZipCompressor.FastCompression = true;

            // The file is only read and stays open until the compressed bytes have been copied
            // out.
            using (FileStream fileStream = File.Open(inputFullpath, FileMode.Open, FileAccess.Read))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    sevenZipCompressor.CompressStream(fileStream, ms);
                    // The whole archive is held in memory and returned as one array.
                    return ms.ToArray();
                }
            }
        }

        public string DecompressBytes(byte[] inputBytes)
        {
            using (MemoryStream ms = new MemoryStream(inputBytes))
            {
                using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(ms))
                {
                    using (MemoryStream inputStream = new MemoryStream())
                    {
                        // Only the entry at index 0 is read, so any later entries in the archive
                        // are ignored.
                        sevenZipExtractor.ExtractFile(0, inputStream);
                        // Rewinding is needed because extraction leaves the position at the end;
                        // without it ReadToEnd would return an empty string.
                        inputStream.Position = 0;

                        // StreamReader decodes the entry as UTF-8 unless a byte order mark says
                        // otherwise.
                        using (var sr = new StreamReader(inputStream))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }

        public void DecompressAllFiles(byte[] inputBytes, string outputFullpath, string[] filesToDecompress)
        {
            using (MemoryStream ms = new MemoryStream(inputBytes))
            {
                using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(ms))
                {
                    // Despite the method name, only the entries named in filesToDecompress are
                    // written under outputFullpath.
                    sevenZipExtractor.ExtractFiles(outputFullpath, filesToDecompress);
                }
            }
        }

        public void DecompressAllFiles(string inputFullpathToArchive, string outputFullpath)
        {
            using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(inputFullpathToArchive))
            {
                sevenZipExtractor.ExtractArchive(outputFullpath);
            }
        }

        public void DecompressAllFiles(byte[] inputBytes, string outputFullpath)
        {
            using (MemoryStream ms = new MemoryStream(inputBytes))
            {
                using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(ms))
                {
                    sevenZipExtractor.ExtractArchive(outputFullpath);
                }
            }
        }

        public void DecompressFiles(string inputFullpathToArchive, string outputFullpath, params string[] filesToDecompress)
        {
            using (SevenZipExtractor sevenZipExtractor = new SevenZipExtractor(inputFullpathToArchive))
            {
                sevenZipExtractor.ExtractFiles(outputFullpath, filesToDecompress);
            }
        }

        private SevenZip.OutArchiveFormat ConvertProuEnumToSevenZipEnum(Public.Enums.OutArchiveFormat outArchiveFormat)
        {
            SevenZip.OutArchiveFormat sevenZipOutArchiveFormat;
            // Matches by member name, ignoring case: SevenZip becomes "SevenZip" and maps to the
            // SevenZip member of the same name. The result of TryParse is not checked, so a name
            // with no match leaves the default zero value in the out parameter.
            Enum.TryParse<SevenZip.OutArchiveFormat>(outArchiveFormat.ToString(), true, out sevenZipOutArchiveFormat);

            return sevenZipOutArchiveFormat;
        }
    }
}
