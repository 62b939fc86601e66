using System.IO;
using System.Linq;
using System.Text;
using ProfileUnity.WindowsManagement.FileSystem;

namespace ProfileUnity.Tests.WindowsManagement
{
    public class WindowsFileManagerTests
    {
        private static WindowsFileManager Manager() => new WindowsFileManager(null, null, null, null);

        [Fact]
        public void BrowseListsFoldersThenMatchingFiles()
        {
            var folder = Directory.CreateTempSubdirectory("h001-browse");
            try
            {
                folder.CreateSubdirectory("b-folder");
                folder.CreateSubdirectory("a-folder");
                File.WriteAllText(Path.Combine(folder.FullName, "keys.reg"), "");
                File.WriteAllText(Path.Combine(folder.FullName, "notes.txt"), "");

                var all = Manager().Browse(folder.FullName, false, "");
                var registryFiles = Manager().Browse(folder.FullName, false, "*.reg");
                var folders = Manager().Browse(folder.FullName, true, "*.reg");

                Assert.Equal(new[] { "a-folder", "b-folder", "keys.reg", "notes.txt" }, all.Select(f => f.Name));
                Assert.Equal(new[] { "a-folder", "b-folder", "keys.reg" }, registryFiles.Select(f => f.Name));
                Assert.True(folders.All(f => f is DirectoryInfo) && folders.Count == 2);
            }
            finally
            {
                folder.Delete(true);
            }
        }

        [Fact]
        public void RegistryExportIsReadIntoKeysAndValues()
        {
            var export = "Windows Registry Editor Version 5.00\r\n\r\n" +
                         "[HKEY_CURRENT_USER\\Software\\Prou]\r\n" +
                         "@=\"default\"\r\n" +
                         "\"Path\"=\"C:\\\\Program Files\\\\\\\"x\\\"\"\r\n" +
                         "\"Count\"=dword:0000002a\r\n" +
                         "\"Big\"=hex(b):00,01,00,00,00,00,00,00\r\n" +
                         "\"Home\"=hex(2):25,00,55,00,53,00,45,00,52,00,25,00,\\\r\n  00,00\r\n" +
                         "\"List\"=hex(7):61,00,00,00,62,00,00,00,00,00\r\n" +
                         "\"Blob\"=hex:de,ad\r\n" +
                         "\"Old\"=-\r\n\r\n" +
                         "[-HKEY_CURRENT_USER\\Software\\Gone]\r\n";
            var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(export)).ToArray();

            var keys = Manager().ParseRegistryFile(bytes).RegistryKeys;

            var key = keys[0];
            Assert.Equal(@"HKEY_CURRENT_USER\Software\Prou", key.RegistryKeyPath);
            Assert.Equal("default", key.Strings["@"]);
            Assert.Equal(@"C:\Program Files\""x""", key.Strings["Path"]);
            Assert.Equal("42", key.Dwords["Count"]);
            Assert.Equal("256", key.Qwords["Big"]);
            Assert.Equal("%USER%", key.ExpandableStrings["Home"]);
            Assert.Equal("a\nb", key.MultiStrings["List"]);
            Assert.Equal("de,ad", key.Binaries["Blob"]);
            Assert.Equal(new[] { "Old" }, key.RemoveValues);
            Assert.True(keys[1].Remove);
            Assert.Equal(@"HKEY_CURRENT_USER\Software\Gone", keys[1].RegistryKeyPath);
        }

        [Fact]
        public void PrinterInstallCsvSkipsTheHeaderAndKeepsQuotedCommas()
        {
            var csv = "PrinterName,PortName,PrinterDriver,PrinterDriverInfPath\n" +
                      "Floor 2,IP_10.0.0.5,\"HP Universal Printing PCL 6, v7\",C:\\drivers\\hp.inf\n\n";

            var printers = Manager().ParsePrinterInstallFile(Encoding.UTF8.GetBytes(csv)).PrinterInstalls;

            var printer = Assert.Single(printers);
            Assert.Equal("Floor 2", printer.PrinterName);
            Assert.Equal("IP_10.0.0.5", printer.PortName);
            Assert.Equal("HP Universal Printing PCL 6, v7", printer.PrinterDriver);
            Assert.Equal(@"C:\drivers\hp.inf", printer.PrinterDriverInfPath);
        }
    }
}
