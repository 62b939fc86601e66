// Stand-in for SevenZipSharp (not served by NuGet; it drives the native 7z library): the archive formats a compressor
// can be asked for. Only zip is written (see SevenZipCompressor).
namespace SevenZip
{
    public enum OutArchiveFormat
    {
        SevenZip,
        Zip,
        BZip2,
        GZip,
        Tar,
        XZ
    }
}
