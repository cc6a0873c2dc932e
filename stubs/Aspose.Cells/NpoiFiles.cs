// Stand-in for Aspose.Cells (see Workbook.cs): reads and writes .xls and .xlsx with NPOI, and .ods
// with LibreOffice by way of .xlsx.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NpoiUnderline = NPOI.SS.UserModel.FontUnderlineType;

namespace Aspose.Cells
{
    internal static class NpoiFiles
    {
        private const string NeedsPassword = "Please provide password for the Workbook file.";

        public static void Read(Workbook workbook, string file, string password)
        {
            IWorkbook source;
            if (password == null && IsEncryptedPackage(file))
                throw new CellsException(NeedsPassword);
            try
            {
                using (var stream = File.OpenRead(file))
                    source = WorkbookFactory.Create(stream, password, true);
            }
            catch (Exception e) when (e is NPOI.EncryptedDocumentException || (e is NPOI.Util.RecordFormatException || e is IOException) && e.Message.Contains("password"))
            {
                throw new CellsException(password == null ? NeedsPassword : "The password is wrong: " + e.Message);
            }
            catch (Exception e)
            {
                throw new CellsException("The file is not a workbook that can be read: " + e.Message);
            }
            using (source)
            {
                for (int i = 0; i < source.NumberOfSheets; i++)
                    ReadSheet(workbook.Worksheets[workbook.Worksheets.Add(source.GetSheetName(i))], source.GetSheetAt(i));
                if (source.NumberOfSheets > 0)
                    workbook.Worksheets.ActiveSheetIndex = source.ActiveSheetIndex;
            }
        }

        /// <summary>An Office package saved with a password: an OLE file holding EncryptionInfo.</summary>
        private static bool IsEncryptedPackage(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                var start = new byte[8];
                if (stream.Read(start, 0, 8) < 8 || BitConverter.ToUInt64(start, 0) != 0xE11AB1A1E011CFD0)
                    return false;
                stream.Position = 0;
                return new NPOI.POIFS.FileSystem.POIFSFileSystem(stream).Root.HasEntry("EncryptionInfo");
            }
        }

        /// <summary>
        /// Column widths are not read here, unlike Aspose, which loads them with the file. Only
        /// frozen panes, merged areas, row heights, values and cell styles come across.
        /// </summary>
        private static void ReadSheet(Worksheet sheet, ISheet source)
        {
            var pane = source.PaneInformation;
            if (pane != null && pane.IsFreezePane())
                sheet.FreezePanes(pane.HorizontalSplitTopRow, pane.VerticalSplitLeftColumn, pane.HorizontalSplitPosition, pane.VerticalSplitPosition);
            foreach (var area in source.MergedRegions)
                sheet.Cells.Merge(area.FirstRow, area.FirstColumn, area.LastRow - area.FirstRow + 1, area.LastColumn - area.FirstColumn + 1);
            for (var rows = source.GetRowEnumerator(); rows.MoveNext();)
            {
                var row = (IRow)rows.Current;
                if (row.IsFormatted || row.Height != source.DefaultRowHeight)
                    sheet.Cells.SetRowHeight(row.RowNum, row.HeightInPoints);
                foreach (var sourceCell in row.Cells)
                {
                    var cell = sheet.Cells[row.RowNum, sourceCell.ColumnIndex];
                    var type = sourceCell.CellType;
                    if (type == CellType.Formula)
                    {
                        cell.Formula = sourceCell.CellFormula;
                        type = sourceCell.CachedFormulaResultType;
                    }
                    if (sourceCell.CellStyle != null && sourceCell.CellStyle.Index != 0)
                        cell.SetStyle(ReadStyle(source.Workbook, sourceCell.CellStyle));
                    // Error and blank cells get no value in this stub, while Aspose reads an error
                    // as a CellValueType.IsError value.
                    switch (type)
                    {
                        case CellType.String: cell.PutValue(sourceCell.StringCellValue); break;
                        case CellType.Numeric: cell.PutValue(sourceCell.NumericCellValue); break;
                        case CellType.Boolean: cell.PutValue(sourceCell.BooleanCellValue); break;
                    }
                }
            }
        }

        private static Style ReadStyle(IWorkbook book, ICellStyle source)
        {
            var style = new Style();
            var font = source.GetFont(book);
            style.Font.Name = font.FontName;
            style.Font.Size = (int)Math.Round(font.FontHeightInPoints);
            style.Font.IsBold = font.IsBold;
            style.Font.IsItalic = font.IsItalic;
            style.Font.IsStrikeout = font.IsStrikeout;
            // Only none, double and single underlines come through, and both accounting kinds
            // become Single. Aspose keeps them as FontUnderlineType.Accounting and
            // DoubleAccounting.
            style.Font.Underline = font.Underline == NpoiUnderline.None ? FontUnderlineType.None : font.Underline == NpoiUnderline.Double ? FontUnderlineType.Double : FontUnderlineType.Single;
            style.Font.Color = font is XSSFFont xssfFont ? ToColor(xssfFont.GetXSSFColor()) : ToColor(book, font.Color);
            // Horizontal alignments such as Justify, Fill or Distributed fall back to General, and
            // vertical Justify or Distributed fall back to Bottom, through Pick's first pair.
            // Aspose's TextAlignmentType keeps these values.
            style.HorizontalAlignment = Pick(Horizontal, h => h.npoi == source.Alignment).ours;
            style.VerticalAlignment = Pick(Vertical, v => v.npoi == source.VerticalAlignment).ours;
            style.IsTextWrapped = source.WrapText;
            style.Borders[BorderType.LeftBorder].LineStyle = ToBorder(source.BorderLeft);
            style.Borders[BorderType.TopBorder].LineStyle = ToBorder(source.BorderTop);
            style.Borders[BorderType.RightBorder].LineStyle = ToBorder(source.BorderRight);
            style.Borders[BorderType.BottomBorder].LineStyle = ToBorder(source.BorderBottom);
            // Fills other than solid are dropped in this stub, while Aspose reads patterned fills
            // as the matching BackgroundType with both colours.
            if (source.FillPattern == FillPattern.SolidForeground)
            {
                style.Pattern = BackgroundType.Solid;
                style.ForegroundColor = source is XSSFCellStyle xssfStyle ? ToColor((XSSFColor)xssfStyle.FillForegroundColorColor) : ToColor(book, source.FillForegroundColor);
            }
            if (BuiltinFormats.GetBuiltinFormat(source.DataFormat) != null)
                style.Number = source.DataFormat;
            else
                style.Custom = source.GetDataFormatString() ?? string.Empty;
            return style;
        }

        private static Color ToColor(XSSFColor color)
        {
            var rgb = color?.RGB;
            return color == null || color.IsAuto || rgb == null ? Color.Empty : Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        private static Color ToColor(IWorkbook book, short index)
        {
            if (index == NPOI.HSSF.Util.HSSFColor.Automatic.Index || !(book is HSSFWorkbook hssf))
                return Color.Empty;
            var rgb = hssf.GetCustomPalette().GetColor(index)?.GetTriplet();
            return rgb == null ? Color.Empty : Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>Alignments both ways; the first pair stands for any other value.</summary>
        private static readonly (TextAlignmentType ours, HorizontalAlignment npoi)[] Horizontal =
            { (TextAlignmentType.General, HorizontalAlignment.General), (TextAlignmentType.Left, HorizontalAlignment.Left), (TextAlignmentType.Center, HorizontalAlignment.Center), (TextAlignmentType.Right, HorizontalAlignment.Right) };
        private static readonly (TextAlignmentType ours, VerticalAlignment npoi)[] Vertical =
            { (TextAlignmentType.Bottom, VerticalAlignment.Bottom), (TextAlignmentType.Top, VerticalAlignment.Top), (TextAlignmentType.Center, VerticalAlignment.Center) };

        private static T Pick<T>(T[] pairs, Func<T, bool> match) => pairs.Where(match).DefaultIfEmpty(pairs[0]).First();

        private static readonly BorderStyle[] BorderStyles = { BorderStyle.None, BorderStyle.Thin, BorderStyle.Medium, BorderStyle.Dashed, BorderStyle.Dotted, BorderStyle.Thick, BorderStyle.Double };

        /// <summary>
        /// Border styles outside the seven in BorderStyles, such as hair, dash-dot or medium
        /// dashed, read as Thin here. Aspose has CellBorderType values for each of them.
        /// </summary>
        private static CellBorderType ToBorder(BorderStyle border)
        {
            int index = Array.IndexOf(BorderStyles, border);
            return index < 0 ? CellBorderType.Thin : (CellBorderType)index;
        }

        /// <summary>Builds the file in folder (the target's folder when null), then moves it to file.</summary>
        public static void Write(Workbook workbook, string file, bool xls, string folder)
        {
            var target = new Writer(xls ? (IWorkbook)new HSSFWorkbook() : new XSSFWorkbook());
            foreach (var sheet in workbook.Worksheets)
                target.WriteSheet(sheet);
            int active = workbook.Worksheets.ActiveIndex;
            target.Book.SetActiveSheet(active);
            target.Book.SetSelectedTab(active);
            var working = Path.Combine(folder ?? Path.GetDirectoryName(Path.GetFullPath(file)), Guid.NewGuid() + (xls ? ".xls" : ".xlsx"));
            try
            {
                using (var stream = new FileStream(working, FileMode.Create))
                    target.Book.Write(stream);
                File.Copy(working, file, true);
            }
            finally
            {
                File.Delete(working);
            }
        }

        /// <summary>
        /// Aspose reads .ods itself. This stub needs LibreOffice to turn the file into .xlsx first,
        /// and of the .ods view settings it keeps only the frozen panes.
        /// </summary>
        public static void ReadThroughXlsx(Workbook workbook, string file, string password)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                var xlsx = Aspose.LibreOffice.Convert(file, "xlsx", folder, null);
                if (xlsx == null)
                    throw new CellsException("LibreOffice could not read the file as a spreadsheet: " + file);
                Read(workbook, xlsx, password);
                ReadViewSettings(workbook, file);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Aspose writes .ods directly. This stub writes .xlsx, has LibreOffice convert it, and
        /// adds back only the active sheet and frozen panes.
        /// </summary>
        public static void WriteThroughXlsx(Workbook workbook, string file)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                var xlsx = Path.Combine(folder, Path.GetFileNameWithoutExtension(file) + ".xlsx");
                Write(workbook, xlsx, false, folder);
                var ods = Aspose.LibreOffice.Convert(xlsx, "ods", folder, null);
                if (ods == null)
                    throw new CellsException("LibreOffice could not write " + file);
                var viewed = ods + ".zip";
                WriteViewSettings(workbook, ods, viewed);
                File.Copy(viewed, file, true);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static readonly XNamespace config = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";

        /// <summary>
        /// A headless LibreOffice keeps no view when it converts an .ods: the frozen panes that
        /// WriteViewSettings puts into its settings.xml are read back here.
        /// </summary>
        private static void ReadViewSettings(Workbook workbook, string ods)
        {
            XDocument settings;
            using (var zip = new ZipFile(ods))
            {
                var entry = zip.GetEntry("settings.xml");
                if (entry == null)
                    return;
                using (var stream = zip.GetInputStream(entry))
                    settings = XDocument.Load(stream);
            }
            var tables = settings.Descendants(config + "config-item-map-named").Where(m => (string)m.Attribute(config + "name") == "Tables");
            foreach (var table in tables.Elements(config + "config-item-map-entry"))
            {
                var sheet = workbook.Worksheets.FirstOrDefault(s => s.Name == (string)table.Attribute(config + "name"));
                Func<string, int> item = name => (int?)table.Elements(config + "config-item").FirstOrDefault(i => (string)i.Attribute(config + "name") == name) ?? 0;
                bool rows = item("VerticalSplitMode") == 2, columns = item("HorizontalSplitMode") == 2;
                if (sheet != null && (rows || columns))
                    sheet.FreezePanes(rows ? item("PositionBottom") : 0, columns ? item("PositionRight") : 0, rows ? item("VerticalSplitPosition") : 0, columns ? item("HorizontalSplitPosition") : 0);
            }
        }

        /// <summary>
        /// A headless LibreOffice writes no view into the .ods: the active sheet and the frozen
        /// panes go into its settings.xml here, in a new archive that keeps every other entry as it was.
        /// </summary>
        private static void WriteViewSettings(Workbook workbook, string ods, string target)
        {
            Func<string, string, object, XElement> item = (name, type, value) => new XElement(config + "config-item", new XAttribute(config + "name", name), new XAttribute(config + "type", type), value);
            var tables = new XElement(config + "config-item-map-named", new XAttribute(config + "name", "Tables"));
            foreach (var sheet in workbook.Worksheets.Where(s => s.FrozenRows > 0 || s.FrozenColumns > 0))
                tables.Add(new XElement(config + "config-item-map-entry", new XAttribute(config + "name", sheet.Name),
                    item("HorizontalSplitMode", "short", sheet.FrozenColumns > 0 ? 2 : 0), item("VerticalSplitMode", "short", sheet.FrozenRows > 0 ? 2 : 0),
                    item("HorizontalSplitPosition", "int", sheet.FrozenColumns), item("VerticalSplitPosition", "int", sheet.FrozenRows),
                    item("PositionLeft", "int", 0), item("PositionRight", "int", sheet.PaneColumn), item("PositionTop", "int", 0), item("PositionBottom", "int", sheet.PaneRow),
                    item("ActiveSplitRange", "short", 2)));
            var active = workbook.Worksheets[workbook.Worksheets.ActiveIndex].Name;
            var view = new XElement(config + "config-item-map-indexed", new XAttribute(config + "name", "Views"),
                new XElement(config + "config-item-map-entry", item("ViewId", "string", "view1"), tables, item("ActiveTable", "string", active)));
            using (var zip = new ZipFile(ods))
            using (var copy = new ZipOutputStream(File.Create(target)) { UseZip64 = UseZip64.Off })
            {
                XDocument settings;
                using (var stream = zip.GetInputStream(zip.GetEntry("settings.xml")))
                    settings = XDocument.Load(stream);
                var viewSettings = settings.Descendants(config + "config-item-set").First(s => (string)s.Attribute(config + "name") == "ooo:view-settings");
                viewSettings.Elements(config + "config-item-map-indexed").Remove();
                viewSettings.Add(view);
                foreach (ZipEntry entry in zip)
                {
                    copy.PutNextEntry(new ZipEntry(entry.Name) { CompressionMethod = entry.CompressionMethod, DateTime = entry.DateTime });
                    if (entry.Name == "settings.xml")
                        settings.Save(copy);
                    else
                        using (var data = zip.GetInputStream(entry))
                            data.CopyTo(copy);
                }
            }
        }

        /// <summary>Puts the cells of the model into an NPOI workbook, sharing fonts and styles.</summary>
        private class Writer
        {
            public readonly IWorkbook Book;
            private readonly Dictionary<string, ICellStyle> styles = new Dictionary<string, ICellStyle>();
            private readonly Dictionary<string, IFont> fonts = new Dictionary<string, IFont>();
            private short nextPaletteIndex = 0x3F;

            public Writer(IWorkbook book) { Book = book; }

            /// <summary>
            /// Formulas kept in Cell.Formula are not written, so a saved file holds only their
            /// cached results, unlike Aspose, which saves the formula. Comments, pictures and
            /// hyperlinks are not carried in either direction either.
            /// </summary>
            public void WriteSheet(Worksheet sheet)
            {
                var target = Book.CreateSheet(sheet.Name);
                foreach (var cell in sheet.Cells.All.Where(c => c.Value != null || c.IsStyleSet).OrderBy(c => c.Row).ThenBy(c => c.Column))
                {
                    var row = target.GetRow(cell.Row) ?? target.CreateRow(cell.Row);
                    var targetCell = row.CreateCell(cell.Column);
                    switch (cell.Value)
                    {
                        case string text:
                            targetCell.SetCellValue(cell.Runs.Count > 0 ? RichText(text, cell.Runs) : CreateRichText(text));
                            break;
                        case double number: targetCell.SetCellValue(number); break;
                        case DateTime date: targetCell.SetCellValue(date); break;
                        case bool flag: targetCell.SetCellValue(flag); break;
                    }
                    if (cell.IsStyleSet || cell.Value is DateTime)
                        targetCell.CellStyle = CellStyle(cell.GetStyle(), cell.Value is DateTime);
                }
                foreach (var height in sheet.Cells.RowHeights)
                    (target.GetRow(height.Key) ?? target.CreateRow(height.Key)).HeightInPoints = (float)height.Value;
                foreach (var width in sheet.Cells.ColumnWidths)
                    target.SetColumnWidth(width.Key, (int)Math.Round(Math.Min(255, width.Value) * 256));
                foreach (var area in sheet.Cells.MergedCells)
                    target.AddMergedRegion(new CellRangeAddress(area.StartRow, area.EndRow, area.StartColumn, area.EndColumn));
                if (sheet.FrozenRows > 0 || sheet.FrozenColumns > 0)
                    target.CreateFreezePane(sheet.FrozenColumns, sheet.FrozenRows, sheet.PaneColumn, sheet.PaneRow);
            }

            private IRichTextString CreateRichText(string text) => Book.GetCreationHelper().CreateRichTextString(text);

            private IRichTextString RichText(string text, IEnumerable<FontSetting> runs)
            {
                var rich = CreateRichText(text);
                foreach (var run in runs)
                {
                    int start = Math.Max(0, Math.Min(run.StartIndex, text.Length));
                    int end = Math.Min(text.Length, start + Math.Max(0, run.Length));
                    if (end > start)
                        rich.ApplyFont(start, end, Font(run.Font));
                }
                return rich;
            }

            private ICellStyle CellStyle(Style style, bool isDate)
            {
                if (isDate && !style.IsDateFormat)
                    style.Number = 14;
                if (styles.TryGetValue(style.Key, out var found))
                    return found;
                var target = Book.CreateCellStyle();
                target.SetFont(Font(style.Font));
                target.Alignment = Pick(Horizontal, h => h.ours == style.HorizontalAlignment).npoi;
                target.VerticalAlignment = Pick(Vertical, v => v.ours == style.VerticalAlignment).npoi;
                target.WrapText = style.IsTextWrapped;
                target.BorderLeft = BorderStyles[(int)style.Borders[BorderType.LeftBorder].LineStyle];
                target.BorderTop = BorderStyles[(int)style.Borders[BorderType.TopBorder].LineStyle];
                target.BorderRight = BorderStyles[(int)style.Borders[BorderType.RightBorder].LineStyle];
                target.BorderBottom = BorderStyles[(int)style.Borders[BorderType.BottomBorder].LineStyle];
                if (style.Pattern == BackgroundType.Solid && !style.ForegroundColor.IsEmpty)
                {
                    target.FillPattern = FillPattern.SolidForeground;
                    if (target is XSSFCellStyle xssfStyle)
                        xssfStyle.SetFillForegroundColor(XssfColor(style.ForegroundColor));
                    else
                        target.FillForegroundColor = PaletteIndex(style.ForegroundColor);
                }
                target.DataFormat = style.Custom.Length > 0 ? Book.CreateDataFormat().GetFormat(style.Custom) : (short)style.Number;
                styles[style.Key] = target;
                return target;
            }

            private IFont Font(Font font)
            {
                if (fonts.TryGetValue(font.Key, out var found))
                    return found;
                var target = Book.CreateFont();
                target.FontName = font.Name;
                target.FontHeightInPoints = font.Size;
                target.IsBold = font.IsBold;
                target.IsItalic = font.IsItalic;
                target.IsStrikeout = font.IsStrikeout;
                target.Underline = font.Underline == FontUnderlineType.None ? NpoiUnderline.None
                    : font.Underline == FontUnderlineType.Double || font.Underline == FontUnderlineType.WavyDouble ? NpoiUnderline.Double
                    : font.Underline == FontUnderlineType.Accounting ? NpoiUnderline.SingleAccounting
                    : font.Underline == FontUnderlineType.DoubleAccounting ? NpoiUnderline.DoubleAccounting : NpoiUnderline.Single;
                if (!font.Color.IsEmpty)
                {
                    if (target is XSSFFont xssfFont)
                        xssfFont.SetColor(XssfColor(font.Color));
                    else
                        target.Color = PaletteIndex(font.Color);
                }
                fonts[font.Key] = target;
                return target;
            }

            private static XSSFColor XssfColor(Color color) => new XSSFColor(new[] { color.R, color.G, color.B });

            /// <summary>.xls holds colours in a palette: an exact match, else a slot taken for it.</summary>
            private short PaletteIndex(Color color)
            {
                var palette = ((HSSFWorkbook)Book).GetCustomPalette();
                var found = palette.FindColor(color.R, color.G, color.B);
                if (found != null)
                    return found.Indexed;
                if (nextPaletteIndex < 8)
                    return palette.FindSimilarColor(color.R, color.G, color.B).Indexed;
                palette.SetColorAtIndex(nextPaletteIndex, color.R, color.G, color.B);
                return nextPaletteIndex--;
            }
        }
    }
}
