/*
 * Builds a paginated PDF from report data and returns it as a stream. Run creates a fresh MigraDoc
 * document and fills it through three steps that share the Document field and must run in order.
 * AddStyle sets the page size and styles that the later steps measure against.
 * AddHeaderFooterContent adds the section that AddDocumentInfo later reaches through LastSection.
 * AddDocumentInfo lays out every non-empty data section as two-column key/value tables, after
 * which the document is rendered and saved to memory.
 */
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using PdfSharpCore.Drawing;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;
using System;
using System.Reflection;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Report.Pdf
{
    internal class PdfReport : IPdfReport
    {
        private readonly IReportData _reportData;
        protected Document Document;
        /// <summary>
        /// Assembly that holds the embedded logo image read in Run.
        /// </summary>
        private readonly Assembly _assembly = Assembly.GetAssembly(typeof(PdfReport));

        static PdfReport()
        {
            // MigraDocCore loads images through the image source set here; it has none of its own.
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
        }

        public PdfReport(IReportData reportData)
        {
            _reportData = reportData;
        }

        public Stream Run()
        {
            Document = new Document();
            // The logo resource stream is handed to DisposableFile, whose FileName goes to the
            // header image; both stay open until rendering and saving are done inside this block.
            using (var logo = _assembly.GetManifestResourceStream("ProfileUnity.Report.Resources.logo.png", true))
            using (var imgFile = new DisposableFile(logo, EnvironmentUtility.TemporaryDirectory))
            {
                AddStyle();
                AddHeaderFooterContent(imgFile.FileName);
                AddDocumentInfo();
                // The renderer is created before the Info fields are set, but only reads the
                // document when RenderDocument runs.
                var pdfRenderer = new PdfDocumentRenderer(false) { Document = Document };
                Document.Info.Title = EnvironmentUtility.AssemblyProduct;
                Document.Info.Subject = "{0} - {1}".F(_reportData.ReportName, _reportData.SubjectName);
                Document.Info.Author = EnvironmentUtility.AssemblyCompany;
                pdfRenderer.RenderDocument();

                Stream pdfStream = new MemoryStream();
                // Passing false keeps the memory stream open so it can be returned; the caller
                // owns and disposes it.
                pdfRenderer.Save(pdfStream, false);
                return pdfStream;
            }
        }

        public virtual void AddDocumentInfo()
        {
            // Printable width in centimetres; with AddStyle's 8.5in page and 0.5in margins this is
            // 21.59 - 1.27 - 1.27 = 19.05 cm, later split between the two table columns.
            var len = Document.DefaultPageSetup.PageWidth.Centimeter -
                Document.DefaultPageSetup.LeftMargin.Centimeter - Document.DefaultPageSetup.RightMargin.Centimeter;

            foreach (var sec in _reportData.Data)
            {
                // Sections with no objects get neither a heading nor the page break that Heading1
                // forces.
                if (sec.Objects.Count == 0)
                    continue;
                var docSection = Document.LastSection;
                docSection.AddParagraph(sec.Header, "Heading1");
                // Shading alternates per table within a section: the first table is plain, the
                // second gray, and so on; it restarts plain for each section.
                var stripe = true;
                foreach (var dictionary in sec.Objects)
                {
                    var table = docSection.AddTable();
                    if (!stripe)
                        table.Shading.Color = new Color(220, 220, 220);
                    table.Borders.Style = BorderStyle.Single;
                    table.TopPadding = Unit.FromPoint(5);
                    table.BottomPadding = Unit.FromPoint(5);
                    table.LeftPadding = Unit.FromPoint(5);
                    table.RightPadding = Unit.FromPoint(5);

                    table.AddColumn();
                    table.AddColumn();

                    int c = 0;
                    float greatestWidth = 0;
                    // Each key becomes row c, with the key in column 0 and its value in column 1;
                    // a null value is shown as empty text.
                    foreach (var key in dictionary.Keys)
                    {
                        table.AddRow();
                        table[c, 0].AddParagraph().AddText(key);
                        if (dictionary.ContainsKey(key))
                            table[c, 1].AddParagraph().AddText(dictionary[key] ?? string.Empty);

                        // Only the key text is measured, in points with the Normal font, plus the
                        // 5pt left and right padding; the widest key sets the first column.
                        var width = (float)new TextMeasurement(XGraphics.CreateMeasureContext(new XSize(Document.DefaultPageSetup.PageWidth.Point, Document.DefaultPageSetup.PageHeight.Point), XGraphicsUnit.Point, XPageDirection.Downwards), docSection.Document.Styles["Normal"].Font).MeasureString(key).Width +
                        (float)table.LeftPadding + (float)table.RightPadding;
                        if (width > greatestWidth)
                            greatestWidth = width;
                        c++;
                    }
                    // Unit defaults to points, so a widest key of 60pt gives 60 + 10 + 10 = 80pt
                    // (about 2.82 cm), leaving 19.05 - 2.82 = 16.23 cm for the value column.
                    table.Columns[0].Width = new Unit(greatestWidth + 10);
                    table.Columns[1].Width = Unit.FromCentimeter(len - table.Columns[0].Width.Centimeter);
                    // Empty paragraph separates consecutive tables.
                    docSection.AddParagraph();
                    stripe = !stripe;
                }
            }
        }

        public virtual void AddHeaderFooterContent(string imgFileName = null)
        {
            //Create the first section
            Section actSection = Document.AddSection();
            Paragraph header = actSection.Headers.Primary.AddParagraph();
            // A right tab at 7.5in, the full printable width, pushes the report name to the right
            // edge after the logo.
            header.Format.AddTabStop(new Unit(7.5, UnitType.Inch), TabAlignment.Right);
            // The logo is skipped when no file name is given, so the header then holds only the
            // right-aligned report name.
            if (imgFileName.IsNotEmpty())
            {
                var img = header.AddImage(ImageSource.FromFile(imgFileName));
                img.ScaleHeight = 0.4;
            }
            header.Format.Font.Size = 12;
            header.Format.Font.Bold = true;
            header.Format.Font.Italic = true;
            header.AddTab();
            header.AddText(_reportData.ReportName);

            Paragraph footer = new Paragraph();
            footer.Format.Font.Size = Unit.FromPoint(8);
            footer.Format.Font.Italic = true;
            footer.AddText(EnvironmentUtility.AssemblyProduct);
            footer.AddTab();
            footer.AddText("Page ");
            // Page and page-count fields are filled in per page at render time.
            footer.AddPageField();
            footer.AddText(" of ");
            footer.AddNumPagesField();
            footer.AddTab();
            footer.AddText(EnvironmentUtility.AssemblyCopyright);
            // Confidential reports add a centred marker two lines below the footer text.
            if (_reportData.Confidential)
            {
                footer.AddLineBreak();
                footer.AddLineBreak();
                footer.AddTab();
                footer.AddText("= CONFIDENTIAL =");
            }
            actSection.Footers.Primary.Add(footer);
        }

        public virtual void AddStyle()
        {
            // US Letter with half-inch side margins; the 7.5in printable width matches the header
            // and footer tab stops.
            Document.DefaultPageSetup.PageWidth = new Unit(8.5, UnitType.Inch);
            Document.DefaultPageSetup.PageHeight = new Unit(11, UnitType.Inch);
            Document.DefaultPageSetup.LeftMargin = new Unit(0.5, UnitType.Inch);
            Document.DefaultPageSetup.RightMargin = new Unit(0.5, UnitType.Inch);
            //Normal Style
            Style style = Document.Styles["Normal"];
            style.Font.Size = 9;
            // Color arguments here are alpha first, so 255 is fully opaque.
            style.Font.Color = new Color(255, 67, 73, 84);
            style.Font.Name = "Arial";

            //Heading Style
            Style heading1Style = Document.Styles["Heading1"];
            heading1Style.Font.Name = "Arial";
            heading1Style.Font.Size = 10;
            heading1Style.Font.Bold = true;
            // Every section heading starts a new page, so each non-empty data section begins on
            // its own page.
            heading1Style.ParagraphFormat.PageBreakBefore = true;
            heading1Style.ParagraphFormat.SpaceAfter = 6;

            //Header Style
            Document.Styles["Header"].ParagraphFormat.AddTabStop("1cm", TabAlignment.Right);

            //Footer Style
            Style footerStyle = Document.Styles["Footer"];
            footerStyle.ParagraphFormat.AddTabStop("3.5in", TabAlignment.Center);
            footerStyle.ParagraphFormat.AddTabStop("7.5in", TabAlignment.Right);
        }
    }
}
