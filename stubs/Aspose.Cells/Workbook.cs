// Stand-in for Aspose.Cells, written for this project from the way its code calls the library; it
// is not the vendor's library. A workbook lives in memory as the classes below; NpoiFiles.cs reads
// and writes it with NPOI (.xls, .xlsx), DelimitedText.cs reads and writes CSV, and .ods goes
// through LibreOffice by way of .xlsx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspose.Cells
{
    /// <summary>The stand-in has no licensing: it reads no licence file and accepts none.</summary>
    public class License
    {
        public void SetLicense(string licenseName) { }
    }

    public class CellsException : Exception
    {
        public CellsException(string message) : base(message) { }
    }

    public enum FileFormatType { Excel2007Xlsx }
    public enum SaveFormat { Xlsx, Excel2007Xlsx = Xlsx, Ods }
    public enum LoadFormat { Auto, Csv }

    public class LoadOptions
    {
        public LoadOptions() : this(LoadFormat.Auto) { }
        public LoadOptions(LoadFormat loadFormat) { LoadFormat = loadFormat; }
        public LoadFormat LoadFormat { get; }
        public string Password { get; set; }
        public LightCellsDataHandler LightCellsDataHandler { get; set; }
    }

    public class TxtLoadOptions : LoadOptions
    {
        public TxtLoadOptions(LoadFormat loadFormat) : base(loadFormat) { }
        public char Separator { get; set; } = ',';
        /// <summary>Null reads UTF-8, or what a byte order mark names.</summary>
        public System.Text.Encoding Encoding { get; set; }
    }

    public abstract class SaveOptions { }

    public class XlsSaveOptions : SaveOptions
    {
        /// <summary>Where the file is built before it is copied to its target.</summary>
        public string CachedFileFolder { get; set; }
    }

    public class TxtSaveOptions : SaveOptions
    {
        public char Separator { get; set; } = ',';
    }

    public class OoxmlSaveOptions : SaveOptions
    {
        public LightCellsDataProvider LightCellsDataProvider { get; set; }
    }

    /// <summary>Told of every sheet, row and cell while a workbook loads; false skips it.</summary>
    public interface LightCellsDataHandler
    {
        bool StartSheet(Worksheet sheet);
        bool StartRow(int rowIndex);
        bool ProcessRow(Row row);
        bool StartCell(int column);
        bool ProcessCell(Cell cell);
    }

    /// <summary>Hands out the cells of a sheet while the workbook is saved.</summary>
    public interface LightCellsDataProvider
    {
        bool StartSheet(int sheetIndex);
        int NextRow();
        void StartRow(Row row);
        int NextCell();
        void StartCell(Cell cell);
        bool IsGatherString();
    }

    public class WorkbookSettings
    {
        /// <summary>On: a text longer than Excel's 32767 characters is refused.</summary>
        public bool CheckExcelRestriction { get; set; } = true;
    }

    public class Workbook
    {
        private Style defaultStyle = new Style();

        public Workbook()
        {
            Worksheets = new WorksheetCollection(this);
            Worksheets.Add();
        }

        public Workbook(string file, LoadOptions options)
        {
            Worksheets = new WorksheetCollection(this);
            options = options ?? new LoadOptions();
            var extension = Path.GetExtension(file).ToLowerInvariant();
            // The format is picked from the type of the options and the file's extension, and
            // LoadFormat itself is never read; Aspose.Cells with LoadFormat.Auto recognises the
            // format from the file's content instead.
            if (options is TxtLoadOptions txt)
                DelimitedText.Read(this, file, txt.Separator, txt.Encoding);
            else if (extension == ".csv")
                DelimitedText.Read(this, file, ',', null);
            else if (extension == ".ods")
                NpoiFiles.ReadThroughXlsx(this, file, options.Password);
            else
                NpoiFiles.Read(this, file, options.Password);
            if (Worksheets.Count == 0)
                Worksheets.Add();
            if (options.LightCellsDataHandler != null)
                HandOn(options.LightCellsDataHandler);
        }

        public WorksheetCollection Worksheets { get; }
        /// <summary>
        /// In this stub FileFormat stays Excel2007Xlsx whatever file was loaded, unlike
        /// Aspose.Cells, which reports the format of the file it read.
        /// </summary>
        public FileFormatType FileFormat { get; set; } = FileFormatType.Excel2007Xlsx;
        public WorkbookSettings Settings { get; } = new WorkbookSettings();

        public Style DefaultStyle
        {
            get { return defaultStyle.Clone(); }
            set { defaultStyle = value.Clone(); }
        }

        /// <summary>
        /// The loaded cells already hold every change as it stands, so there are no revisions left
        /// to accept.
        /// </summary>
        public void AcceptAllRevisions() { }

        public void Save(string file, SaveFormat format)
        {
            if (format == SaveFormat.Ods)
                NpoiFiles.WriteThroughXlsx(this, file);
            else
                NpoiFiles.Write(this, file, false, null);
        }

        public void Save(string file, SaveOptions options)
        {
            switch (options)
            {
                case XlsSaveOptions xls: NpoiFiles.Write(this, file, true, xls.CachedFileFolder); break;
                case TxtSaveOptions txt: DelimitedText.Write(this, file, txt.Separator); break;
                case OoxmlSaveOptions ooxml:
                    if (ooxml.LightCellsDataProvider != null)
                        PullFrom(ooxml.LightCellsDataProvider);
                    NpoiFiles.Write(this, file, false, null);
                    break;
                default: Save(file, SaveFormat.Xlsx); break;
            }
        }

        /// <summary>Streams the loaded cells through the handler; what it refuses is dropped.</summary>
        private void HandOn(LightCellsDataHandler handler)
        {
            // The stub reads the whole file into memory first and only then removes the cells the
            // handler refuses, unlike Aspose.Cells, which calls the handler while it reads, so
            // refused cells are never held.
            foreach (var sheet in Worksheets.ToList())
            {
                if (!handler.StartSheet(sheet))
                {
                    sheet.Cells.Clear();
                    continue;
                }
                foreach (var row in sheet.Cells.All.GroupBy(c => c.Row).OrderBy(g => g.Key).ToList())
                {
                    bool keepRow = handler.StartRow(row.Key) && handler.ProcessRow(new Row(row.Key));
                    foreach (var cell in row.OrderBy(c => c.Column))
                    {
                        if (!keepRow || !handler.StartCell(cell.Column) || !handler.ProcessCell(cell))
                            sheet.Cells.Remove(cell);
                    }
                }
            }
        }

        /// <summary>Asks the provider for the cells of each sheet it takes.</summary>
        private void PullFrom(LightCellsDataProvider provider)
        {
            // The provider is asked for all of its cells before anything is written, and they stay
            // in the sheets afterwards, unlike Aspose.Cells, which pulls the cells from the
            // provider while it writes each sheet.
            for (int i = 0; i < Worksheets.Count; i++)
            {
                if (!provider.StartSheet(i))
                    continue;
                for (int row = provider.NextRow(); row >= 0; row = provider.NextRow())
                {
                    provider.StartRow(new Row(row));
                    for (int column = provider.NextCell(); column >= 0; column = provider.NextCell())
                        provider.StartCell(Worksheets[i].Cells[row, column]);
                }
            }
        }
    }

    public class WorksheetCollection : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();
        internal Workbook Workbook { get; }

        internal WorksheetCollection(Workbook workbook) { Workbook = workbook; }

        public int Count => sheets.Count;
        public int ActiveSheetIndex { get; set; }
        /// <summary>ActiveSheetIndex, kept within the sheets there are.</summary>
        internal int ActiveIndex => Math.Max(0, Math.Min(ActiveSheetIndex, Count - 1));
        public Worksheet this[int index] => sheets[index];

        public int Add() => Add("Sheet" + (sheets.Count + 1));

        internal int Add(string name)
        {
            sheets.Add(new Worksheet(this, name));
            return sheets.Count - 1;
        }

        public IEnumerator<Worksheet> GetEnumerator() => sheets.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Row
    {
        internal Row(int index) { Index = index; }
        public int Index { get; }
    }

    public class Worksheet
    {
        private readonly WorksheetCollection collection;

        internal Worksheet(WorksheetCollection collection, string name)
        {
            this.collection = collection;
            Name = name;
            Cells = new Cells(this);
        }

        internal Workbook Workbook => collection.Workbook;
        public string Name { get; set; }
        public Cells Cells { get; }
        /// <summary>The first row and column of the scrolling pane, and the frozen counts.</summary>
        internal int PaneRow, PaneColumn, FrozenRows, FrozenColumns;

        public void FreezePanes(int row, int column, int freezedRows, int freezedColumns)
        {
            PaneRow = row;
            PaneColumn = column;
            FrozenRows = freezedRows;
            FrozenColumns = freezedColumns;
        }

        public void GetFreezedPanes(out int row, out int column, out int freezedRows, out int freezedColumns)
        {
            row = PaneRow;
            column = PaneColumn;
            freezedRows = FrozenRows;
            freezedColumns = FrozenColumns;
        }

        public void AutoFitColumns()
        {
            foreach (var column in Cells.All.Select(c => c.Column).Distinct().ToList())
                AutoFitColumn(column);
        }

        /// <summary>Wide enough for the longest line of text in the column, about a character a unit.</summary>
        public void AutoFitColumn(int column)
        {
            // The width is only guessed from character counts: a longest line of 10 characters
            // gives 10 × 1.1 + 1 = 12, capped at 255; Aspose.Cells measures the text in its actual
            // font instead.
            var texts = Cells.All.Where(c => c.Column == column && !c.GetStyle().IsTextWrapped).Select(c => c.DisplayStringValue);
            int longest = texts.SelectMany(t => t.Split('\n')).Select(l => l.Length).DefaultIfEmpty(0).Max();
            if (longest > 0)
                Cells.SetColumnWidth(column, Math.Min(255, longest * 1.1 + 1));
        }

        /// <summary>High enough for the lines of every cell in the row, wrapped ones at their column's width.</summary>
        public void AutoFitRow(int row)
        {
            double height = 0;
            foreach (var cell in Cells.All.Where(c => c.Row == row))
            {
                var style = cell.GetStyle();
                int lines = 0;
                foreach (var line in cell.DisplayStringValue.Split('\n'))
                {
                    double width = style.IsTextWrapped ? Math.Max(1, Cells.GetColumnWidth(cell.Column)) : double.MaxValue;
                    lines += Math.Max(1, (int)Math.Ceiling(line.Length / width));
                }
                // The height is only guessed as lines × font size × 1.3 + 2, capped at 409: two
                // lines of 10-point text give 2 × 10 × 1.3 + 2 = 28; Aspose.Cells measures the
                // rendered text instead.
                height = Math.Max(height, lines * style.Font.Size * 1.3 + 2);
            }
            if (height > 0)
                Cells.SetRowHeight(row, Math.Min(409, height));
        }
    }

    internal class CellArea
    {
        public int StartRow, StartColumn, EndRow, EndColumn;
    }

    public class Cells
    {
        private Dictionary<(int, int), Cell> cells = new Dictionary<(int, int), Cell>();
        /// <summary>Rows that exist, whether or not they hold cells.</summary>
        private int rowCount;
        internal Worksheet Sheet { get; }
        internal Dictionary<int, double> ColumnWidths = new Dictionary<int, double>();
        internal Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal List<CellArea> MergedCells = new List<CellArea>();

        internal Cells(Worksheet sheet) { Sheet = sheet; }

        internal IEnumerable<Cell> All => cells.Values;

        public Cell this[int row, int column]
        {
            get
            {
                if (row < 0 || column < 0)
                    throw new CellsException($"There is no cell at row {row}, column {column}.");
                if (!cells.TryGetValue((row, column), out var cell))
                {
                    cell = new Cell(Sheet, row, column);
                    cells[(row, column)] = cell;
                    rowCount = Math.Max(rowCount, row + 1);
                }
                return cell;
            }
        }

        public int MaxRow => rowCount - 1;
        internal int MaxColumn => cells.Count == 0 ? -1 : cells.Keys.Max(k => k.Item2);

        internal void Remove(Cell cell) => cells.Remove((cell.Row, cell.Column));
        internal void Clear() => cells.Clear();

        public void InsertRow(int rowIndex) => InsertRows(rowIndex, 1);

        /// <summary>Cells, heights and merges at or below rowIndex move down; a merge across it grows.</summary>
        public void InsertRows(int rowIndex, int totalRows)
        {
            Shift(c => c.Row >= rowIndex, c => c.Row += totalRows);
            RowHeights = RowHeights.ToDictionary(h => h.Key >= rowIndex ? h.Key + totalRows : h.Key, h => h.Value);
            foreach (var area in MergedCells)
            {
                if (area.StartRow >= rowIndex)
                    area.StartRow += totalRows;
                if (area.EndRow >= rowIndex)
                    area.EndRow += totalRows;
            }
            rowCount = Math.Max(rowCount, rowIndex) + totalRows;
        }

        /// <summary>Cells, widths and merges at or right of columnIndex move right.</summary>
        public void InsertColumn(int columnIndex)
        {
            Shift(c => c.Column >= columnIndex, c => c.Column += 1);
            ColumnWidths = ColumnWidths.ToDictionary(w => w.Key >= columnIndex ? w.Key + 1 : w.Key, w => w.Value);
            foreach (var area in MergedCells)
            {
                if (area.StartColumn >= columnIndex)
                    area.StartColumn += 1;
                if (area.EndColumn >= columnIndex)
                    area.EndColumn += 1;
            }
        }

        private void Shift(Func<Cell, bool> moves, Action<Cell> move)
        {
            foreach (var cell in cells.Values.Where(moves))
                move(cell);
            cells = cells.Values.ToDictionary(c => (c.Row, c.Column));
        }

        public void Merge(int firstRow, int firstColumn, int totalRows, int totalColumns)
        {
            MergedCells.Add(new CellArea { StartRow = firstRow, StartColumn = firstColumn, EndRow = firstRow + totalRows - 1, EndColumn = firstColumn + totalColumns - 1 });
        }

        public void SetColumnWidth(int column, double width) => ColumnWidths[column] = width;
        internal double GetColumnWidth(int column) => ColumnWidths.TryGetValue(column, out var width) ? width : 8.43;
        public void SetRowHeight(int row, double height) => RowHeights[row] = height;
    }
}
