using System.IO;
using System.Text;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Report;
using ProfileUnity.Setting;

namespace ProfileUnity.Tests.Report
{
    public class ReportFactoryTests
    {
        private static readonly Filter Filter = new Filter { Name = "h009 sales laptops", Comments = "laptops of the sales team" };

        [Fact]
        public void A_filter_report_renders_as_pdf()
        {
            using var stream = new ReportFactory().CreateReport<IPdfReport>(Filter, null, null, null, false, null).Run();

            var bytes = new MemoryStream();
            stream.Position = 0;
            stream.CopyTo(bytes);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(bytes.ToArray(), 0, 5));
            Assert.Contains("%%EOF", Encoding.ASCII.GetString(bytes.ToArray()));
        }

        [Fact]
        public void A_filter_report_renders_as_text()
        {
            using var reader = new StreamReader(new ReportFactory().CreateReport<ITextReport>(Filter, null, null, null, false, null).Run());

            var text = reader.ReadToEnd();
            Assert.Contains("Filter Summary", text);
            Assert.Contains("| Filter ", text);
            Assert.Contains("Name: h009 sales laptops", text);
            Assert.Contains("Comments: laptops of the sales team", text);
        }

        [Fact]
        public void A_configuration_report_lists_the_configurations_own_filter()
        {
            var own = new Filter { Id = "65a1b2c3d4e5f60718293a4b", Name = "h6 own filter" };
            var configuration = new Configuration { Name = "h6 config", EnableFilter = true, Filter = own, FilterId = own.Id };

            using var reader = new StreamReader(new ReportFactory().CreateReport<ITextReport>(configuration, new GlobalVariableProuSettings(), new PathOverrideProuSettings(), new List<ILicenseInfo>(), false, null).Run());

            Assert.Contains("Name: h6 own filter", reader.ReadToEnd());
        }

        [Fact]
        public void Rows_report_as_csv_under_their_headers()
        {
            var columns = new List<KeyValuePair<string, string>> { new("Name", "Filter"), new("Comments", "Notes") };
            var rows = new List<Filter> { Filter, new Filter { Name = "kiosks", Comments = "lobby, \"front\" desk" } };

            using var reader = new StreamReader(new ReportFactory().CreateReport<ICsvReport, Filter>(columns, rows).Run());

            Assert.Equal("Filter,Notes\r\nh009 sales laptops,laptops of the sales team\r\nkiosks,\"lobby, \"\"front\"\" desk\"\r\n", reader.ReadToEnd());
        }
    }
}
