/*
 * Archives and extracts files and byte buffers; compression defaults to the SevenZip format, while
 * the decompression methods take no format.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Compression
{
    public interface ICompressionManager
    {
        void CompressDirectory(string inputFullpathToArchive, string outputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip);

        /// <summary>
        /// A call with only a path and string arguments binds here and not to the format overload
        /// below, so pass the format explicitly to change it.
        /// </summary>
        void CompressFiles(string outputFullpath, params string[] filesToCompress);

        void CompressFiles(string outputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip, params string[] filesToCompress);

        byte[] CompressFile(string inputFullpath, OutArchiveFormat outArchiveFormat = OutArchiveFormat.SevenZip);

        string DecompressBytes(byte[] inputBytes);

        /// <summary>
        /// Only the named entries are extracted from the byte archive; the byte overload without a
        /// list extracts everything.
        /// </summary>
        void DecompressAllFiles(byte[] inputBytes, string outputFullpath, string[] filesToDecompress);

        void DecompressAllFiles(string inputFullpathToArchive, string outputFullpath);

        void DecompressAllFiles(byte[] inputBytes, string outputFullpath);

        void DecompressFiles(string inputFullpathToArchive, string outputFullpath, params string[] filesToDecompress);
    }
}
