using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using System.IO;
using System.Text;

namespace ProfileUnity.Report.Text
{
    internal class TextReport : ITextReport
    {
        private readonly IReportData _reportData;
        protected StringBuilder Document = new StringBuilder();

        public TextReport(IReportData reportData)
        {
            _reportData = reportData;
        }

        public Stream Run()
        {
            AddHeaderFooterContent();
            AddDocumentInfo();
            // The accumulated text is encoded as UTF-8 into a new memory stream, which the caller
            // owns.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(Document.ToString()));
        }

        public virtual void AddDocumentInfo()
        {
            foreach (var sec in _reportData.Data)
            {
                // Empty sections are skipped, so no title box appears for them.
                if (sec.Objects.Count == 0)
                    continue;
                WriteTitleBox(sec.Header);
                foreach (var dictionary in sec.Objects)
                {
                    foreach (var key in dictionary.Keys)
                        Document.AppendLine("{0}: {1}".F(key, dictionary[key]));
                    Document.AppendLine();
                }
            }
        }

        public virtual void AddHeaderFooterContent()
        {
            Document.AppendLine(EnvironmentUtility.AssemblyProduct);
            Document.AppendLine(_reportData.ReportName);
            Document.AppendLine(EnvironmentUtility.AssemblyCopyright);
            Document.AppendLine();
        }

        private void WriteTitleBox(string title)
        {
            Document.AppendLine("+------------------------------------------------------------------------+");
            // Pads the title to 71 characters so the closing bar lines up; for "Users" (5
            // characters) that is 66 spaces. A title longer than 71 characters makes the count
            // negative, and new string then throws.
            Document.AppendLine("| {0}{1}|".F(title, new string(' ', 71 - title.Length)));
            Document.AppendLine("+------------------------------------------------------------------------+");
        }
    }
}
