/*
 * Converts a spreadsheet into a flat XML file of workbook, sheet, row and col elements, using
 * Aspose.Cells' light-cells streaming. import first runs the row counter, whose per-sheet
 * frozen-pane data StartSheet later reads, and then loads the workbook with this instance as the
 * data handler, so the Workbook constructor drives StartSheet, StartRow and ProcessCell in
 * document order. Closing tags are kept balanced through shared counters: sheetIndex,
 * sheetrowCount and lastCell. When the load finishes, the builder is closed, written to a file
 * with a GUID name in outDir, and the path and COMPLETED status are reported.
 */
using Aspose.Cells;
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using LoadOptions = Aspose.Cells.LoadOptions;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class RENVETIXExcelImporter : RENVETIXLightCellsImporter
    {
        private RENVETIXExcelRowCounter rowCounter;

        /**
        * XML Builder to which the builder messages are written
        */
        private StringBuilder xmlBuilder;

        /// <summary>
        /// Column index of the last cell written in the current row, or -1 at the start of a row;
        /// ProcessCell uses it to fill gaps.
        /// </summary>
        private int lastCell;
        /// <summary>
        /// Index of the current row within the sheet, or -1 before its first row; it decides
        /// whether a closing row tag is owed.
        /// </summary>
        private int sheetrowCount;
        private int sheetIndex;
        private int firstFrozeRowInSheet;
        private int lastFrozenRowInSheet;

        public RENVETIXExcelImporter(IConverterCallback callback) : base(callback) { }

        public void import(string name, string outDir, char separator)
        {
            var absfilename = prepareForImport(name, outDir, separator);

            rowCounter = new RENVETIXExcelRowCounter(CallbackReceiver);
          
            // A false result ends the import with no output file and no status report.
            if (!rowCounter.Count(absfilename, false))
            {
                return;
            }

            LoadOptions loadOptions = new LoadOptions();
            loadOptions.LightCellsDataHandler = this;
            // Both start at -1, so the first StartSheet adds no closing tags and the first
            // StartRow adds no row end.
            sheetIndex = -1;
            sheetrowCount = -1;
            xmlBuilder = new StringBuilder();
            // The first sheet element is opened here, because StartSheet only opens sheets after
            // the first.
            xmlBuilder.Append("<xml><workbook><sheet>");
            try
            {
                var wb = new Workbook(absfilename, loadOptions);
            }
            catch (Aspose.Cells.CellsException ce)
            {
                if (CallbackReceiver != null)
                {
                    // The failure is reported, but the import still goes on and writes whatever
                    // XML was built before the error.
                    CallbackReceiver.Exception(Exceptions.ASSETERROR, ce.Message);
                }
            }

            if (sheetrowCount >= 0)
            {
                // a last row finish tag is needed
                xmlBuilder.Append("</row>");
            }
            String filename = Guid.NewGuid().ToString().ToUpper();
            var outputPath = System.IO.Path.Combine(outDir, filename + ".xml");
            writeToXML(outputPath);

            if (CallbackReceiver != null)
            {
                CallbackReceiver.Url(outputPath);
                CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
            }
        }

        public override bool StartSheet(Worksheet sheet)
        {
            // Each further sheet closes the one before, and its last row if it had one.
            if (sheetIndex >= 0)
                xmlBuilder.Append(sheetrowCount >= 0 ? "</row></sheet><sheet>" : "</sheet><sheet>");
            sheetrowCount = -1;
            sheetIndex += 1;
            // Assumes the row counter recorded one frozen-pane entry per sheet, in the same order
            // in which the sheets are streamed.
            Frozen frozenPanes = rowCounter.frozenPanesInSheet[sheetIndex];
            firstFrozeRowInSheet = frozenPanes.frozenRowStart;
            lastFrozenRowInSheet = frozenPanes.frozenRowEnd;
            return true;
        }
        public override bool StartRow(int rowIndex)
        {
            sheetrowCount++;
            lastCell = -1;
            // Every row except the first of its sheet closes the row before it.
            if (sheetrowCount > 0)
            {
                xmlBuilder.Append("</row>");
            }
            
            // With frozenRowEnd 2 the rows with index 0 and 1 get freeze='true'.
            if (rowIndex < lastFrozenRowInSheet)
            {
                xmlBuilder.Append("<row freeze='true'>");
            } else
            {
                xmlBuilder.Append("<row>");
            }

            if (CallbackReceiver != null)
            {
                // One progress unit per streamed row.
                CallbackReceiver.Done(1);
            }
            return true;
        }
        public override bool ProcessCell(Cell cell)
        {
            // Fills skipped columns with empty cells. Example: with lastCell -1 and a cell in
            // column 3, three col elements are written for columns 0 to 2.
            int missingCells = cell.Column - 1 - lastCell;
            for (int i = 0; i < missingCells; i++)
            {
                xmlBuilder.Append("<col/>");
            }
            xmlBuilder.Append("<col>");
            
            if (cell.DisplayStringValue != null)
            {
                switch (cell.Type)
                {
                    case CellValueType.IsBool:
                        // Appended through StringBuilder's bool overload, so it appears as True or
                        // False.
                        xmlBuilder.Append(cell.BoolValue);
                        break;
                    default:
                        // XText escapes characters such as & and <, so cell text cannot break the
                        // XML.
                        String safestring = new XText(cell.StringValue).ToString();
                        xmlBuilder.Append(safestring);
                        break;
                }
            }
            xmlBuilder.Append("</col>");
            lastCell = cell.Column;

            // Returning true keeps Aspose streaming the remaining cells.
            return true;
        }

        /// <summary>
        /// Writes the result to XML
        /// </summary>
        /// <param name="filename">Filename.</param>
        private void writeToXML(String filename)
        {
            // Closes the open sheet, which import or StartSheet opened, and then the root
            // elements.
            xmlBuilder.Append("</sheet></workbook></xml>");
            System.IO.File.WriteAllText(filename, xmlBuilder.ToString());
            // Clearing releases the accumulated XML once it has been written to disk.
            xmlBuilder.Clear();

        }
    }
}
