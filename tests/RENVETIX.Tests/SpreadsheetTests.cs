using System;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using RENVETIX.ElsaTia.AsposeExtensions;
using Xunit;

namespace RENVETIX.Tests
{
    /// <summary>survey, importcodebook, importdocumentgroups, importexcel, the write jobs and the light-cells writer.</summary>
    public class SpreadsheetTests : Fixture
    {
        /// <summary>An .xlsx made with NPOI, as an office program would save it.</summary>
        private string Workbook(string name, Action<XSSFWorkbook, ISheet> fill)
        {
            var book = new XSSFWorkbook();
            fill(book, book.CreateSheet("Sheet1"));
            using (var stream = File.Create(PathOf(name)))
                book.Write(stream);
            return PathOf(name);
        }

        private static void Row(ISheet sheet, int index, params string[] cells)
        {
            var row = sheet.CreateRow(index);
            for (int i = 0; i < cells.Length; i++)
                if (cells[i] != null)
                    row.CreateCell(i).SetCellValue(cells[i]);
        }

        private static string Xml(string output) => File.ReadAllText(Printed(output, "url").Single());

        [Fact]
        public void ASurveyGivesAnHtmlAndXmlPairPerCase()
        {
            var csv = PathOf("survey.csv");
            File.WriteAllText(csv, "!Name|^Author|&Date|~Note|.Smoker::Does smoke|:Gender|#Hobbies|<Skip|What do you think?::Opinion\r\n"
                + "Anna|Bob|2020-01-02|a note|yes|female|\"read, swim\"|x|\"I think| it is fine\"\r\n"
                + "||||no|male|run||Café is good\r\n", Encoding.GetEncoding(1252));
            var output = Run(csv, Dir, "survey", "delimiter=|", "encoding=1252");

            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            var pages = Printed(output, "url");
            Assert.Equal(2, pages.Length);
            var folder = Path.GetDirectoryName(pages[0]);
            Assert.Equal(3, Directory.GetFiles(folder, "*.txt").Length);

            var anna = File.ReadAllText(Path.ChangeExtension(pages[0], ".xml"));
            Assert.Contains("<primDoc name =\"Anna\"", anna);
            Assert.Contains("au=\"Bob\"", anna);
            Assert.Contains("cDate=\"2020-01-02T00:00:00\"", anna);
            Assert.Contains("<code name=\"What%20do%20you%20think%3F\"", anna);
            Assert.Contains("name=\"I%20think%7C%20it%20is%20fine\"", anna);
            foreach (var family in new[] { "Imported%20Survey%20Data", "Smoker\" comment=", "Gender%3A%3Afemale", "Hobbies%3A%3Aread", "Hobbies%3A%3Aswim" })
                Assert.Contains("<documentGroup name=\"" + family, anna);
            Assert.DoesNotContain("Skip", anna);
            Assert.Contains("<span class=\"caseHeader\" id=\"2\">What do you think?</span>", File.ReadAllText(pages[0]));

            var second = File.ReadAllText(Path.ChangeExtension(pages[1], ".xml"));
            Assert.Contains("<primDoc name =\"case%202\"", second);
            Assert.DoesNotContain("Smoker", second);
            Assert.Contains("Caf&#233; is good", File.ReadAllText(pages[1]));
        }

        [Fact]
        public void AProtectedSurveyOpensOnlyWithItsPassword()
        {
            var book = Protect(Workbook("survey.xlsx", (workbook, sheet) => { Row(sheet, 0, "!Name", "Question"); Row(sheet, 1, "Anna", "Answer"); }), "secret");
            Directory.CreateDirectory(PathOf("out"));
            var output = Run(book, PathOf("out"), "survey");
            Assert.Equal(new[] { "8" }, Printed(output, "exception"));
            Assert.Empty(Printed(output, "url"));
            Assert.Empty(Directory.GetFiles(PathOf("out"), "*", SearchOption.AllDirectories));

            output = Run(book, PathOf("out"), "survey", "password=secret");
            Assert.Equal(new[] { "0" }, Printed(output, "return"));
            Assert.Contains("<primDoc name =\"Anna\"", File.ReadAllText(Path.ChangeExtension(Printed(output, "url").Single(), ".xml")));
        }

        [Fact]
        public void ACodebookKeepsNamesColoursCommentsAndGroups()
        {
            var book = Workbook("codes.xlsx", (workbook, sheet) =>
            {
                Row(sheet, 0, "Alpha", "first code", "G1", "G2");
                Row(sheet, 1, "Beta", null, "G1");
                var font = (XSSFFont)workbook.CreateFont();
                font.SetColor(new XSSFColor(new byte[] { 0x12, 0x34, 0x56 }));
                var style = workbook.CreateCellStyle();
                style.SetFont(font);
                sheet.GetRow(0).GetCell(0).CellStyle = style;
            });
            Assert.Equal("<xml><codes><code><name>Alpha</name><color>#123456</color><comment>first code</comment><groups><group>G1</group><group>G2</group></groups></code>"
                + "<code><name>Beta</name><groups><group>G1</group></groups></code></codes></xml>", Xml(Run(book, Dir, "importcodebook")));
        }

        [Fact]
        public void DocumentGroupsFollowTheHashRules()
        {
            var csv = Write("groups.csv", "Document;Interviews;#Region;##Tag\nd1;1;north,south;1\nd2;0;\"University,,J. Smith\";\n");
            Assert.Equal("<xml><documents><document name=\"d1\"><groups><group>Interviews</group><group>Region::north</group><group>Region::south</group><group>#Tag</group></groups></document>\n"
                + "<document name=\"d2\"><groups><group>Region::University,J. Smith</group></groups></document>\n</documents></xml>", Xml(Run(csv, Dir, "importdocumentgroups=;")));
        }

        [Fact]
        public void ImportExcelPadsGapsAndMarksFrozenRows()
        {
            // The first sheet starts with an empty row; the second freezes its first row.
            var book = Workbook("sheet.xlsx", (workbook, sheet) =>
            {
                Row(sheet, 1, "a", "b", "c");
                Row(sheet, 2, "1", null, "3 & <4>");
                sheet.GetRow(2).CreateCell(3).SetCellValue(true);
                var second = workbook.CreateSheet("Sheet2");
                Row(second, 0, "head");
                Row(second, 1, "body");
                second.CreateFreezePane(0, 1);
            });
            Assert.Equal("<xml><workbook><sheet><row><col>a</col><col>b</col><col>c</col></row><row><col>1</col><col/><col>3 &amp; &lt;4&gt;</col><col>True</col></row></sheet>"
                + "<sheet><row freeze='true'><col>head</col></row><row><col>body</col></row></sheet></workbook></xml>", Xml(Run(book, Dir, "importexcel")));
        }

        [Fact]
        public void AnOdsKeepsItsFrozenRowsWhenReadBack()
        {
            var ods = PathOf("frozen.ods");
            Run(Write("frozen.xml", "<xml><workbook><sheet name=\"S\"><row freeze=\"true\"><col>Name</col></row><row><col>Anna</col></row></sheet></workbook></xml>"), Dir, "writeopenoffice=" + ods);
            Assert.Equal("<xml><workbook><sheet><row freeze='true'><col>Name</col></row><row><col>Anna</col></row></sheet></workbook></xml>", Xml(Run(ods, Dir, "importexcel")));
        }

        private const string Report = "<xml><workbook activeSheet=\"1\"><sheet name=\"First\">"
            + "<row freeze=\"true\"><col textColor=\"#FF0000\" backgroundColor=\"#000080\" width=\"20\"><bold>Head</bold></col><col span=\"2\" backgroundColor=\"#00FF00\"><font>Merged</font></col></row>"
            + "<row><col type=\"integer\">42</col><col type=\"float\">3.123456789</col><col type=\"percentage\">12.5</col><col type=\"date\">2020-01-02</col></row>"
            + "<row><col rowspan=\"2\">Tall</col><col>x <italic>it</italic> y</col><col><xspan>2</xspan>wide</col></row></sheet>"
            + "<sheet name=\"Second\"><row><col textColor=\"nocolour\">second sheet</col></row></sheet></workbook></xml>";

        /// <summary>The font of the text's first run, or the cell's when its text is all in one font.</summary>
        private static IFont RunFont(IWorkbook book, ICell cell) => cell.RichStringCellValue.NumFormattingRuns == 0 ? cell.CellStyle.GetFont(book) : cell.RichStringCellValue is XSSFRichTextString rich
            ? rich.GetFontOfFormattingRun(0) : book.GetFontAt(((NPOI.HSSF.UserModel.HSSFRichTextString)cell.RichStringCellValue).GetFontOfFormattingRun(0));

        [Theory]
        [InlineData("writeexcel", "xls")]
        [InlineData("writeexcelxml", "xlsx")]
        [InlineData("writeopenoffice", "ods")]
        public void TheWriteJobsMakeStyledWorkbooks(string key, string format)
        {
            var target = PathOf("report." + format);
            var output = Run(Write("report.xml", Report), Dir, key + "=" + target.Replace(" ", "%20"));
            Assert.Equal(new[] { target }, Printed(output, "url"));
            Assert.Equal(new[] { "0" }, Printed(output, "return"));

            IWorkbook book;
            using (var stream = File.OpenRead(format == "ods" ? Office(target, "xlsx") : target))
                book = WorkbookFactory.Create(stream);
            Assert.Equal(new[] { "First", "Second" }, new[] { book.GetSheetName(0), book.GetSheetName(1) });
            Assert.Equal(1, book.ActiveSheetIndex);
            var sheet = book.GetSheetAt(0);
            var head = sheet.GetRow(0).GetCell(0);
            Assert.Equal("Head", head.StringCellValue);
            Assert.True(RunFont(book, head).IsBold);
            Assert.Equal(FillPattern.SolidForeground, head.CellStyle.FillPattern);
            Assert.Contains(sheet.MergedRegions, r => r.FormatAsString() == "B1:C1");
            Assert.Contains(sheet.MergedRegions, r => r.FormatAsString() == "A3:A4");
            Assert.Contains(sheet.MergedRegions, r => r.FormatAsString() == "C3:D3");
            Assert.Equal(FillPattern.SolidForeground, sheet.GetRow(0).GetCell(1).CellStyle.FillPattern);
            if (format == "ods")
            {
                // LibreOffice reads the widths back in characters of the machine's default font, so column A's
                // 20 characters are held against column B of the same file, fitted to its texts of 6 characters.
                Assert.InRange(sheet.GetColumnWidth(0) / (double)sheet.GetColumnWidth(1), 2.0, 3.2);
                // LibreOffice converts without a view, so the frozen row is read from the file itself.
                using (var zip = System.IO.Compression.ZipFile.OpenRead(target))
                using (var settings = new StreamReader(zip.GetEntry("settings.xml").Open()))
                    Assert.Matches("config:name=\"First\">\\s*<config:config-item config:name=\"HorizontalSplitMode\" config:type=\"short\">0</config:config-item>\\s*"
                        + "<config:config-item config:name=\"VerticalSplitMode\" config:type=\"short\">2</config:config-item>\\s*<config:config-item config:name=\"HorizontalSplitPosition\" config:type=\"int\">0</config:config-item>\\s*"
                        + "<config:config-item config:name=\"VerticalSplitPosition\" config:type=\"int\">1</config:config-item>", settings.ReadToEnd());
            }
            else
            {
                Assert.InRange(sheet.GetColumnWidth(0), 19 * 256, 23 * 256);
                Assert.Equal(1, sheet.PaneInformation.HorizontalSplitPosition);
            }

            var values = sheet.GetRow(1);
            Assert.Equal(42, values.GetCell(0).NumericCellValue);
            Assert.Equal(3.123456789, values.GetCell(1).NumericCellValue);
            Assert.Equal(0.125, values.GetCell(2).NumericCellValue, 6);
            Assert.Contains("%", values.GetCell(2).CellStyle.GetDataFormatString());
            Assert.True(DateUtil.IsCellDateFormatted(values.GetCell(3)));
            Assert.Equal(new DateTime(2020, 1, 2), values.GetCell(3).DateCellValue);
            var rich = sheet.GetRow(2).GetCell(1);
            Assert.Equal("x it y", rich.StringCellValue);
            Assert.True(rich.RichStringCellValue.NumFormattingRuns > 1);
            Assert.Equal("second sheet", book.GetSheetAt(1).GetRow(0).GetCell(0).StringCellValue);
        }

        [Fact]
        public void LegacyExcelGetsUniqueShortSheetNamesAndCutText()
        {
            var name = new string('R', 40);
            var target = PathOf("long.xls");
            var output = Run(Write("long.xml", $"<xml><workbook><sheet name=\"{name}\"><row><col>{new string('x', 40000)}</col></row></sheet><sheet name=\"{name}\"><row><col>y</col></row></sheet></workbook></xml>"), Dir, "writeexcel=" + target);
            Assert.Contains("warning:removed characters from cell exceding the 32767 maximum of Excel format", output);
            using (var stream = File.OpenRead(target))
            {
                var book = WorkbookFactory.Create(stream);
                Assert.Equal(new string('R', 31), book.GetSheetName(0));
                Assert.Equal(new string('R', 30) + "2", book.GetSheetName(1));
                Assert.Equal(32767, book.GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue.Length);
            }
        }

        [Fact]
        public void WriteCsvWritesTheFirstSheetWithTheDelimiter()
        {
            var target = PathOf("report.csv");
            Run(Write("report.xml", Report), Dir, "writecsv=" + target, "delimiter=|");
            Assert.Equal("Head|Merged||\r\n42|3.12|12.50%|1/2/20\r\nTall|x it y|wide|\r\n", File.ReadAllText(target));
        }

        [Fact]
        public void AnXmlFaultWritesNoFile()
        {
            var target = PathOf("bad.xlsx");
            var output = Run(Write("bad.xml", "<xml><workbook><sheet><row><col>1</col></row></sheet>"), Dir, "writeexcelxml=" + target);
            Assert.Equal(new[] { "1" }, Printed(output, "return"));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public void TheLightCellsWriterPutsStringsWhereTheyWereAdded()
        {
            var writer = new RENVETIXLightcellsWriter(3, 2);
            writer.addStringCell(new RENVETIXStringCell { content = "top" }, 0, 0);
            writer.addStringCell(new RENVETIXStringCell { content = "bottom right" }, 2, 1);
            writer.writeToFile(PathOf("light.xlsx"));

            using (var stream = File.OpenRead(PathOf("light.xlsx")))
            {
                var sheet = new XSSFWorkbook(stream).GetSheetAt(0);
                Assert.Equal("top", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("bottom right", sheet.GetRow(2).GetCell(1).StringCellValue);
                Assert.Null(sheet.GetRow(1));
            }
        }
    }
}
