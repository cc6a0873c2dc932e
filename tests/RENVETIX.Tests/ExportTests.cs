using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using RENVETIX.ElsaTia.AsposeExtensions;
using Xunit;

namespace RENVETIX.Tests
{
    /// <summary>export*=, converthtmlto= and the font folders.</summary>
    public class ExportTests : Fixture
    {
        private const string Html = "<html><body><h1>Quarterly Report</h1><p>Some paragraph text.</p><table border=\"1\"><tr><td>Cell A</td><td>Cell B</td></tr></table></body></html>";

        private static string Entry(string package, string name)
        {
            using (var zip = ZipFile.OpenRead(package))
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        [Theory]
        [InlineData("exportdoc", "doc")]
        [InlineData("exportdocx", "docx")]
        [InlineData("exporthtml", "html")]
        [InlineData("exportopenoffice", "odt")]
        [InlineData("exportpdf", "pdf")]
        public void AnHtmlFileIsExported(string key, string format)
        {
            var target = PathOf("report." + format);
            var output = Run(Write("report.html", Html), Dir, key + "=" + target);
            Assert.Equal(new[] { target }, Printed(output, "url"));
            Assert.Equal(new[] { "0" }, Printed(output, "return"));

            // Without a printer the page is the region's paper with 2 cm margins: 1134 twips.
            var letter = new[] { "United States", "Canada", "Mexico" }.Contains(RegionInfo.CurrentRegion.EnglishName);
            var bytes = File.ReadAllBytes(target);
            switch (format)
            {
                case "doc":
                    Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, bytes.Take(4));
                    Assert.Contains("Quarterly Report", File.ReadAllText(Office(target, "txt:Text")));
                    break;
                case "docx":
                    var document = Entry(target, "word/document.xml");
                    Assert.Contains("Quarterly Report", document);
                    Assert.Contains(letter ? "<w:pgSz w:w=\"12240\" w:h=\"15840\"/>" : "<w:pgSz w:w=\"11906\" w:h=\"16838\"/>", document);
                    Assert.Matches("<w:pgMar w:left=\"1134\" w:right=\"1134\"[^>]* w:top=\"1134\"[^>]* w:bottom=\"1134\"/>", document);
                    Assert.DoesNotContain("w:val=\"web\"", Entry(target, "word/settings.xml"));
                    break;
                case "html":
                    Assert.Contains("<h1", File.ReadAllText(target));
                    Assert.Contains("Quarterly Report", File.ReadAllText(target));
                    break;
                case "odt":
                    Assert.Contains("Quarterly Report", Entry(target, "content.xml"));
                    Assert.Matches(letter ? "fo:page-width=\"8.5in\"" : "fo:page-width=\"(21(\\.0\\d*)?cm|8\\.268\\d*in)\"", Entry(target, "styles.xml"));
                    break;
                case "pdf":
                    Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
                    Assert.Matches(letter ? @"/MediaBox\s*\[\s*0 0 612 792" : @"/MediaBox\s*\[\s*0 0 595\.\d+ 841\.\d+", System.Text.Encoding.ASCII.GetString(bytes));
                    break;
            }
        }

        [Fact]
        public void AnExportIntoAMissingFolderIsReported()
        {
            var output = Run(Write("report.html", Html), Dir, "exportdocx=" + PathOf("missing/report.docx"));
            Assert.Contains("exceptionInfo:", output);
            Assert.Empty(Printed(output, "url"));
            Assert.False(File.Exists(PathOf("missing/report.docx")));

            // Called without a callback, a missing input is only printed.
            new RENVETIXWordWriter(null).ExportWord(PathOf("missing.html"), PathOf("report.pdf"), RENVETIXDocFormats.REPORTPDF);
            Assert.False(File.Exists(PathOf("report.pdf")));
        }

        [Fact]
        public void ConvertHtmlToDocxTakesLinkedImagesWarnsOfMissingOnesAndDropsImportIgnore()
        {
            Directory.CreateDirectory(PathOf("page/images"));
            File.Move(Picture("logo.png"), PathOf("page/images/logo.png"));
            var page = Write("page/page.html", "<html><body><p style=\"-aw-import:ignore;color:red\">Hello <b>world</b></p><img src=\"images/logo.png\"><img src=\"gone.png\"></body></html>");
            var target = PathOf("page.docx");

            var output = Run(page, Dir, "converthtmlto=" + target);
            Assert.Contains("imageuri file://" + PathOf("page/images/logo.png"), output);
            Assert.Equal(new[] { target }, Printed(output, "url"));
            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            Assert.Single(Printed(output, "warning"), w => w.StartsWith("An image is missing from the saved file"));
            Assert.Contains("world", Entry(target, "word/document.xml"));
            Assert.Contains("<w:color w:val=\"FF0000\"/>", Entry(target, "word/document.xml"));
            using (var zip = ZipFile.OpenRead(target))
                Assert.Contains(zip.Entries, e => e.FullName.StartsWith("word/media/"));

            // The output takes the format that its extension names.
            Run(page, Dir, "converthtmlto=" + PathOf("page.pdf"));
            Assert.Equal("%PDF", File.ReadAllText(PathOf("page.pdf")).Substring(0, 4));
        }

        [Fact]
        public void PrintFontDirsListsTheFontFolders()
        {
            var output = ConsoleOutput(Helper.PrintFontDirs);
            Assert.StartsWith("I am looking for fonts at: ", output);
            Assert.Contains("/usr/share/fonts", output);
        }
    }

    public class AppShellTests
    {
        [Fact]
        public void TheMenuOffersQuitAndQQuits()
        {
            var folder = System.AppDomain.CurrentDomain.BaseDirectory;
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "GarsaNo.exe") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var app = Process.Start(start))
            {
                app.StandardInput.WriteLine("x");
                Assert.False(app.WaitForExit(1500));
                app.StandardInput.WriteLine("q");
                Assert.True(app.WaitForExit(30000));
                Assert.Equal(0, app.ExitCode);
                Assert.Contains("Quit GarsaNo\t(key q)", app.StandardOutput.ReadToEnd());
            }
        }
    }
}
