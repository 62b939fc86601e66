/*
 * Round-trips folders through CompressionManager in zip format. One test zips a folder holding a
 * file and a subfolder, extracts it, and finds both files with their text and relative layout. The
 * other test passes the folder with a trailing separator and checks that the single entry is named
 * relative to that folder. Each test works in its own temp folder and deletes it in finally.
 */
using System.IO;
using System.IO.Compression;
using ProfileUnity.Compression;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Tests.Compression
{
    public class CompressionManagerTests
    {
        [Fact]
        public void A_folder_zipped_then_extracted_gives_back_its_files()
        {
            var root = Directory.CreateTempSubdirectory("h009-zip-").FullName;
            try
            {
                // CreateDirectory makes root/logs/a; its Parent, root/logs, is the folder to be
                // zipped.
                var source = Directory.CreateDirectory(Path.Combine(root, "logs", "a")).Parent.FullName;
                File.WriteAllText(Path.Combine(source, "a", "b.txt"), "node log");
                File.WriteAllText(Path.Combine(source, "top.txt"), "host log");
                var zip = Path.Combine(root, "logs.zip");
                var manager = new CompressionManager();

                manager.CompressDirectory(source, zip, OutArchiveFormat.Zip);
                manager.DecompressAllFiles(zip, Path.Combine(root, "out"));

                // The entry names keep the folders below the zipped one.
                var extracted = Directory.GetFiles(Path.Combine(root, "out"), "*", SearchOption.AllDirectories);
                // Exactly two files means the archive added nothing beyond the two written.
                Assert.Equal(2, extracted.Length);
                Assert.Equal("node log", File.ReadAllText(Assert.Single(extracted, f => f.EndsWith(Path.Combine("a", "b.txt")))));
                Assert.Equal("host log", File.ReadAllText(Assert.Single(extracted, f => f.EndsWith("top.txt"))));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void A_folder_given_with_a_trailing_separator_is_zipped_under_names_below_it()
        {
            var root = Directory.CreateTempSubdirectory("h009-zip-").FullName;
            try
            {
                var source = Directory.CreateDirectory(Path.Combine(root, "logs", "a")).Parent.FullName;
                File.WriteAllText(Path.Combine(source, "a", "b.txt"), "node log");
                var zip = Path.Combine(root, "logs.zip");

                // The trailing separator is the only difference from the first test's call.
                new CompressionManager().CompressDirectory(source + Path.DirectorySeparatorChar, zip, OutArchiveFormat.Zip);

                using (var archive = ZipFile.OpenRead(zip))
                {
                    // Zip entry names use '/', so the expected name is a/b.txt on any OS, with no
                    // leading separator and no logs/ prefix.
                    Assert.Equal("a/b.txt", Assert.Single(archive.Entries).FullName);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
