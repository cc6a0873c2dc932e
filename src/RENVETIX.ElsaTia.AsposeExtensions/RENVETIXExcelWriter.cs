/*
 * Converts an intermediate XML document into a spreadsheet with Aspose.Cells and saves it as xlsx,
 * xls, CSV or ODS. ExportExcel reads the XML with an XmlReader and drives a small state machine.
 * Workbook, sheet, row and col elements create worksheets and cells. Bold, italic, font,
 * underline, strike and textColor elements inside a cell build character ranges through the
 * cellStyles and usedFontStyles fields. A col end element writes the collected text as a typed
 * value, applies those ranges and merges spans. Afterwards columns and rows are auto-fitted, the
 * file is saved, and progress, warnings and errors go to the callback receiver.
 */
using System;
using Aspose.Cells;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Writes spreadsheets from the intermediate XML with Aspose.Cells. Results, warnings and
    /// errors go to the callback inherited from RENVETIXWriter.
    /// </summary>
    public class RENVETIXExcelWriter : RENVETIXWriter
    {
        #region types ,members
        /// <summary>
        /// Outer run styles waiting to be restored. Opening a run while another is active pushes a
        /// copy of the active style before changing it. Each run end and each cell end pops one
        /// entry, if there is one, back into the active style. The stack is created anew on each
        /// ExportExcel call and is not cleared between cells.
        /// </summary>
        private Stack<FontStyle> usedFontStyles;
        /// <summary>
        /// Character ranges collected for the cell being read, each holding its own snapshot of a
        /// style. They are applied to the cell's characters on the text path at the col end
        /// element, and cleared after every cell whatever its type.
        /// </summary>
        private List<FontStyleRange> cellStyles;

        /// <summary>
        /// Pairs a snapshot of a run style with the offset and length of the characters it covers
        /// in the cell text. The constructor copies the FontStyle. The run handlers change the
        /// active style in place right after recording a range, so without this copy every stored
        /// range would end up with the latest style.
        /// </summary>
        struct FontStyleRange
        {
            public FontStyle FontStyle;

            public int StartIndex, Length;

            public FontStyleRange(FontStyle fontStyle, int startIndex,
              int length)
            {
                FontStyle = new FontStyle(fontStyle);
                StartIndex = startIndex;
                Length = length;
            }
        }

        //some fields to remember overall paragraph style while I parse through the xml
        private class FontStyle
        {
            /// <summary>
            /// Mutable run style: the flags, colour, name, size, underline and strike that apply to
            /// a stretch of cell text. Color is a struct and cannot be null, so textColorIsSet
            /// records whether a colour was chosen. Only a style with this flag true passes its
            /// colour on to the characters.
            /// </summary>
            public bool isBold, isItalic, textColorIsSet;
            public Color textColor;
            public string name;
            public int size;
            public FontUnderlineType underlineType;
            public TextStrikeType strikeType;

            /// <summary>
            /// Empty style. A null name and a size of -1 mean "not set". The character writer skips
            /// those two properties in that case, so the cell font's own name and size stay in
            /// force.
            /// </summary>
            public FontStyle()
            {
                isBold = false;
                isItalic = false;
                textColorIsSet = false;
                name = null;
                size = -1;
                underlineType = FontUnderlineType.None;
                strikeType = TextStrikeType.None;
            }

            /// <summary>
            /// Copy constructor, used for FontStyleRange snapshots and for the copies pushed on
            /// usedFontStyles, so neither shares an object with the active style.
            /// </summary>
            public FontStyle(FontStyle fontStyle)
            {
                copyFromFontStyle(fontStyle);
            }

            /// <summary>
            /// Starts a run style from the cell style's font, so a font or fontSize already given
            /// on the col element becomes the baseline of the first run. textColorIsSet is left
            /// false here. The copied colour is therefore not written to the characters unless a
            /// textColor run or attribute sets it again.
            /// </summary>
            public FontStyle(Aspose.Cells.Font font)
            {
                isBold = font.IsBold;
                isItalic = font.IsItalic;
                textColor = font.Color;
                name = font.Name;
                size = font.Size;
                underlineType = font.Underline;
                strikeType = font.StrikeType;
            }

            /// <summary>
            /// Copies every field, textColorIsSet included, so a copy is applied to characters
            /// exactly as its source would be.
            /// </summary>
            public void copyFromFontStyle(FontStyle fontStyle)
            {
                isBold = fontStyle.isBold;
                isItalic = fontStyle.isItalic;
                textColor = fontStyle.textColor;
                textColorIsSet = fontStyle.textColorIsSet;
                name = fontStyle.name;
                size = fontStyle.size;
                underlineType = fontStyle.underlineType;
                strikeType = fontStyle.strikeType;
            }
        }

        /// <summary>
        /// Zero-based index of the worksheet being filled, -1 until the first sheet element. It
        /// selects the sheet for widths, alignment and freeze panes. It is also the first item of
        /// every (sheet, index) pair recorded for auto-fitting.
        /// </summary>
        private int WorksheetIndex;
        /// <summary>
        /// Sheet names already given out in this call, used to make each new name unique. Sheets
        /// without a usable name attribute keep their default name and are not entered here.
        /// </summary>
        private List<String> SheetNames;
        #endregion

        #region constructor

        /// <summary>
        /// Passes the callback to the base class, which exposes it as CallbackReceiver. Every use
        /// below checks it for null first, so a null callback only silences reporting.
        /// </summary>
        public RENVETIXExcelWriter(IConverterCallback callback) : base(callback) { }

        #endregion

        #region methods

        /// <summary>
        /// Reads infile and writes outfile in the given format, and uses delimiter only as the CSV
        /// separator. Failures are never thrown to the caller. They are logged and reported through
        /// CallbackReceiver. Malformed XML still leads to a save of whatever cells were built
        /// before the error.
        /// </summary>
        public void ExportExcel(string infile, string outfile, SpreadSheetFormats format = SpreadSheetFormats.EXCELXML, char delimiter = ';')
        {
            //init objects
            Workbook workbook = new Workbook();
            // The workbook starts out as xlsx. Each save call below names its own target format,
            // so this only sets a default.
            workbook.FileFormat = FileFormatType.Excel2007Xlsx;
            // CheckExcelRestriction makes Aspose enforce Excel's limits while cells are written.
            // It stays on only for the xls target and is turned off for the other three. The ODS
            // text limit is instead applied by hand at each cell's end.
            if (format != SpreadSheetFormats.EXCEL)
            {
                workbook.Settings.CheckExcelRestriction = false;
            }
            // Both are reset on every call, so leftover sheet numbering or names from an earlier
            // export on the same instance do not affect this one.
            WorksheetIndex = -1;
            SheetNames = new List<string>();

            Cells cellSheet = null;
            // Per-sheet cursor state. rowIndex and colIndex point at the current cell and are -1
            // before the first row, or before the first col of a row. maxCol counts the columns
            // already created on the sheet. span and rowspan hold the size of the current cell,
            // where 1 means no merge. The freeze indexes stay -1 when no freeze was asked for.
            int rowIndex = -1, freezeRowIndex = -1, freezeColIndex = -1, colIndex = 0, maxCol = 0, span, rowspan;
            span = 1;
            rowspan = 1;

            // One helper per export creates fresh styles and applies base style, borders, widths,
            // alignment and auto-fit to cells and columns.
            RENVETIXAsposeExcelHelper ExcelHelper = new RENVETIXAsposeExcelHelper();
            StringBuilder textValue = new StringBuilder();
            FontStyle usedFontStyle = null;
            // startIndex and length describe the last text piece appended to textValue: its offset
            // in the cell text and its character count. Run handlers use them to cut the cell text
            // into styled ranges. activeSheetIndex stays 0 unless the workbook element gives
            // another number.
            int startIndex = 0, length = 0, activeSheetIndex = 0;
            usedFontStyles = new Stack<FontStyle>();
            cellStyles = new List<FontStyleRange>();

            // Style collected for the current cell from col attributes and run elements. It is
            // written to the cell at the col end element, or at a self-closing element, and then
            // replaced by a fresh style.
            Style cellStyle = ExcelHelper.CreateStyle();
            bool textColorIsSet = false;

            // Background of the current cell, handed to SetBaseStyle together with cellStyle.
            // Transparent is the value used when no colour was given.
            Color cellBackgroundColor = Color.Transparent;

            string currentNode;

            //for correctly sizing the columns at the end of exporting, as columns are not XML nodes, I save information whether a col has been changed by rows and vice versa
            List<Tuple<int, int>> rows = new List<Tuple<int, int>>();
            // Each entry is a (worksheet index, column or row index) pair. columns lists every
            // column that received a cell, and columnsWidthChanged those given an explicit width.
            // After parsing, a column is auto-fitted only if it is in the first list and not the
            // second. Every row in rows is auto-fitted.
            List<Tuple<int, int>> columns = new List<Tuple<int, int>>();
            List<Tuple<int, int>> columnsWidthChanged = new List<Tuple<int, int>>();
            //init our statemachine
            ParserStates state = ParserStates.NOTHING;

            // Anything not caught further in, such as failing to open the input or an
            // OverflowException from number parsing, is logged and reported as CANTPARSE.
            try
            {
                //open the input file
                FileStream stream = new FileStream(infile, FileMode.Open);

                //as the callback system has no amount of nodes, we "tell somebody" how many nodes we have first.
                if (TellAmountOfNodes(ref stream))
                {
                    using (XmlReader parser = XmlReader.Create(stream))
                    {
                        // Only XmlException is caught here. Parsing stops, but control still
                        // reaches the auto-fit and save steps. A malformed input therefore yields
                        // a file holding the cells read before the error, plus an XMLMALFORMED
                        // report.
                        try
                        {

                            /* we identify the nodes to know with what we are concerned, either look at XMLNodeType to get the initial type of node and its name as a string or
                             * 
                             * just the node name as string*/
                            while (state != ParserStates.FINISHIT && parser.Read())
                            {
                                // Element names are compared case-sensitively for workbook, sheet,
                                // row and col, and for the end tags of run elements. Start tags of
                                // run elements are lowercased first. So <Bold> opens a run, but
                                // only </bold> closes it.
                                currentNode = parser.Name;
                                switch (parser.NodeType)
                                {
                                    case XmlNodeType.Element:

                                        //equal to <workbook>
                                        if (format != SpreadSheetFormats.CSV && currentNode == "workbook")
                                        {
                                            if (parser.HasAttributes)
                                            {
                                                string activeSheetAttribute = parser.GetAttribute("activeSheet");
                                                if (activeSheetAttribute != null && activeSheetAttribute.Length > 0)
                                                {
                                                    try
                                                    {
                                                        activeSheetIndex = Convert.ToInt32(activeSheetAttribute);
                                                    }
                                                    catch (FormatException e)
                                                    {
                                                        Logger.LogError("exceptionInfo: wrong number format, expected Integer, got :" + activeSheetAttribute);
                                                        Logger.LogError("exception message " + e.Message);
                                                    }
                                                }
                                            }
                                        }
                                        //equal to <sheet>
                                        //create a new Worksheet for each sheet we have
                                        else if ((WorksheetIndex <= -1 || format != SpreadSheetFormats.CSV) && currentNode == "sheet")
                                        {
                                            WorksheetIndex++;
                                            // A worksheet is added only when the index runs past
                                            // the worksheets the workbook already holds, so any
                                            // existing sheet is reused first.
                                            if (WorksheetIndex + 1 > workbook.Worksheets.Count)
                                            {
                                                workbook.Worksheets.Add();
                                            }
                                            if (parser.HasAttributes)
                                            {
                                                string name = parser.GetAttribute("name");
                                                if (name != null && name.Length > 0)
                                                {                                                
                                                    //Excel does not allow duplicated sheet names
                                                    //Excel does limit the name of worksheets to 31 characters   
                                                    if (name.Length > 31) {
                                                        // Example: a 40-character name keeps its first 31
                                                        // characters.
                                                        name = name.Substring(0, 31);
                                                    }
                                                    // Clashes get a counter appended to the name as it
                                                    // stands after the previous attempt. A second
                                                    // "Report" becomes "Report2". A third becomes
                                                    // "Report2" on the first pass and then "Report23".
                                                    // For a 31-character name the base is cut to 30
                                                    // first, so the name with its suffix still fits in
                                                    // 31.
                                                    int i = 2;
                                                    while (SheetNames.Contains(name))
                                                    {
                                                        string nameSuffix = i.ToString();
                                                        name = name.Substring(0, Math.Min(name.Length, 31 - nameSuffix.Length)) + nameSuffix;
                                                        i++;
                                                    }
                                                    SheetNames.Add(name);
                                                    workbook.Worksheets[WorksheetIndex].Name = name;
                                                }
                                            }
                                            // AutoFitColumns runs here, before any cell of this
                                            // sheet is written. Fitting to the actual content
                                            // happens per column after parsing.
                                            workbook.Worksheets[WorksheetIndex].AutoFitColumns();
                                            // Every sheet starts with a fresh cursor: rowIndex -1,
                                            // so the first row becomes 0, and no pending span. The
                                            // freeze indexes are not reset here but at the sheet's
                                            // end element.
                                            state = ParserStates.SHEET;
                                            cellSheet = workbook.Worksheets[WorksheetIndex].Cells;
                                            rowIndex = -1;
                                            colIndex = 0;
                                            maxCol = 0;
                                            span = 1;
                                            rowspan = 1;
                                        }

                                        //let these come after sheet, rest is handled by switch
                                        else if (state > ParserStates.NOTHING)
                                        {
                                            //equal to <row>
                                            if (currentNode == "row")
                                            {
                                                // Entering a row sets colIndex to -1, so the first
                                                // col lands on column 0, and moves rowIndex down
                                                // one. Rows inserted below by an earlier rowspan are
                                                // not skipped: the next row element fills the first
                                                // of them.
                                                state = ParserStates.ROW;
                                                colIndex = -1;
                                                rowIndex++;
                                                // A row is inserted only when the sheet's used range
                                                // does not yet reach rowIndex.
                                                if (cellSheet.MaxRow < rowIndex)
                                                {
                                                    cellSheet.InsertRow(rowIndex);
                                                }

                                                // The first maxCol cells of the row get the workbook
                                                // default style, so columns created on earlier rows
                                                // start this row as plain cells before this row's
                                                // own cells are styled.
                                                for (int i = 0; i < maxCol; i++)
                                                {
                                                    cellSheet[rowIndex, i].SetStyle(workbook.DefaultStyle);
                                                }

                                                if (parser.HasAttributes)
                                                {
                                                    // A freeze row is remembered by its index, and at
                                                    // the sheet end the pane is split just below it. If
                                                    // several rows ask, the last one wins. CSV ignores
                                                    // freezing.
                                                    string freezeRowString = parser.GetAttribute("freeze");
                                                    if (freezeRowString != null && freezeRowString.Equals("true"))
                                                    {
                                                        if (format != SpreadSheetFormats.CSV)
                                                        {
                                                            freezeRowIndex = rowIndex;
                                                        }
                                                    }
                                                    
                                                }
                                                // Each row is recorded once, for AutoFitRow after
                                                // parsing.
                                                rows.Add(Tuple.Create(WorksheetIndex, rowIndex));
                                            }

                                            //equal to <col>
                                            else if (currentNode == "col")
                                            {
                                                // Every col starts from a fresh style, so nothing
                                                // collected between cells carries into this one.
                                                cellStyle = ExcelHelper.CreateStyle();

                                                if (parser.HasAttributes)
                                                {
                                                    string freezeColumnString = parser.GetAttribute("freeze");
                                                    // freezeColIndex is set to colIndex + 1 before
                                                    // colIndex is incremented, which equals the index
                                                    // this col is about to get. Example: on the third
                                                    // col colIndex is 1, so freezeColIndex becomes 2,
                                                    // and at the sheet end columns 0 to 2 are frozen.
                                                    // The largest index asked for in the sheet wins.
                                                    if (freezeColumnString != null && format != SpreadSheetFormats.CSV && freezeColumnString.Equals("true"))
                                                    {
                                                        if (colIndex + 1 > freezeColIndex)
                                                        {
                                                            freezeColIndex = colIndex + 1;
                                                        }
                                                    }
                                                }

                                                state = ParserStates.COL;
                                                colIndex++;

                                                // Columns are created lazily: when colIndex reaches
                                                // maxCol, a column is inserted at maxCol. Example:
                                                // the first col of the first row has colIndex 0 and
                                                // maxCol 0, so column 0 is inserted and maxCol
                                                // becomes 1.
                                                if (colIndex + 1 > maxCol)
                                                {
                                                    cellSheet.InsertColumn(maxCol);
                                                    maxCol++;
                                                }

                                                // The cell gets the helper's base style before any
                                                // attribute is read. The attributes then build
                                                // cellStyle, which is written to the cell again at
                                                // its end.
                                                ExcelHelper.SetBaseStyle(cellSheet[rowIndex, colIndex]);
                                                //if we already resized the column via the "width" attribute we keep this size. else we set the AutoFit tag so Excel will size the column properly
                                                Tuple<int, int> currentColumn = Tuple.Create(WorksheetIndex, colIndex);

                                                // Entries are only added when no match exists, so at
                                                // most one ever matches and SingleOrDefault cannot
                                                // throw for finding several.
                                                if (columns.SingleOrDefault(c => c.Item1 == WorksheetIndex && c.Item2 == colIndex) == null)
                                                {
                                                    columns.Add(currentColumn);
                                                    System.Console.WriteLine($"added sheet {WorksheetIndex} col {colIndex}");
                                                }

                                                if (parser.HasAttributes)
                                                {
                                                    // Each border is on only for the exact value "true".
                                                    // Any other value, or a missing attribute, leaves
                                                    // that side off. All four flags go to ApplyBorders
                                                    // in one call.
                                                    bool leftBorder = false, topBorder = false, rightBorder = false, bottomBorder = false;

                                                    string leftBorderString = parser.GetAttribute("leftBorder");
                                                    if (leftBorderString != null && leftBorderString.Equals("true"))
                                                    {
                                                        leftBorder = true;
                                                    }
                                                    string topBorderString = parser.GetAttribute("topBorder");
                                                    if (topBorderString != null && topBorderString.Equals("true"))
                                                    {
                                                        topBorder = true;
                                                    }

                                                    string rightBorderString = parser.GetAttribute("rightBorder");
                                                    if (rightBorderString != null && rightBorderString.Equals("true"))
                                                    {
                                                        rightBorder = true;
                                                    }

                                                    string bottomBorderString = parser.GetAttribute("bottomBorder");
                                                    if (bottomBorderString != null && bottomBorderString.Equals("true"))
                                                    {
                                                        bottomBorder = true;
                                                    }
                                                    ExcelHelper.ApplyBorders(ref cellStyle, leftBorder, topBorder, rightBorder, bottomBorder);

                                                    // span and rowspan from attributes feed the same
                                                    // variables as the xspan and yspan elements, so
                                                    // whichever comes later wins. A non-numeric value is
                                                    // logged and the earlier value kept. Both are reset
                                                    // to 1 once the cell ends.
                                                    string spanString = parser.GetAttribute("span");
                                                    if (spanString != null && spanString.Length > 0)
                                                    {
                                                        try
                                                        {
                                                            span = Convert.ToInt32(spanString);
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong number format, expected Integer, got :" + spanString);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                    }
                                                    string rowspanString = parser.GetAttribute("rowspan");
                                                    if (rowspanString != null && rowspanString.Length > 0)
                                                    {
                                                        try
                                                        {
                                                            rowspan = Convert.ToInt32(rowspanString);
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong number format, expected Integer, got :" + rowspanString);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                    }

                                                    // The cell type is stored as its integer value in
                                                    // Style.Number, where Aspose reads it as a built-in
                                                    // number format. The col end element switches on the
                                                    // same value to choose how the text is converted.
                                                    string typeString = parser.GetAttribute("type");
                                                    if (typeString != null && typeString.Length > 0)
                                                    {
                                                        cellStyle.Number = parseCellTypeAttribute(typeString);
                                                    }
                                                    // The cell's current style is copied, given the
                                                    // custom number format, and written back with a flag
                                                    // that changes only the number format. That copy
                                                    // then replaces cellStyle, so attributes read after
                                                    // this point and any run elements modify it. A
                                                    // non-empty Custom also sends a string-typed cell
                                                    // down the numeric path at the cell's end.
                                                    string numericFormatString = parser.GetAttribute("numericFormat");
                                                    if (numericFormatString != null && numericFormatString.Length > 0)
                                                    {
                                                        Style cellStyleCopy = cellSheet[rowIndex, colIndex].GetStyle();
                                                        StyleFlag flg = new StyleFlag();
                                                        flg.NumberFormat = true;
                                                        cellStyleCopy.Custom = numericFormatString;

                                                        cellStyle = cellStyleCopy;
                                                        cellSheet[rowIndex, colIndex].SetStyle(cellStyleCopy, flg);
                                                    }

                                                    // The width is parsed with the current culture. A
                                                    // valid width is set at once, and the column is
                                                    // recorded as width-changed so the auto-fit after
                                                    // parsing leaves it alone. An unparsable width is
                                                    // dropped without a log entry.
                                                    string widthString = parser.GetAttribute("width");
                                                    if (widthString != null && widthString.Length > 0)
                                                    {
                                                        double width;
                                                        if (double.TryParse(widthString, out width))
                                                        {
                                                            ExcelHelper.SetColumnsWidth(workbook.Worksheets[WorksheetIndex], colIndex, width);
                                                            Tuple<int, int> column = columnsWidthChanged.SingleOrDefault(c => c.Item1 == WorksheetIndex && c.Item2 == colIndex);
                                                            if (column == null)
                                                            {
                                                                columnsWidthChanged.Add(currentColumn);
                                                                System.Console.WriteLine($"added sheet {WorksheetIndex} col {colIndex}");
                                                            }
                                                        }
                                                    }

                                                    // Only the exact value "true" turns wrapping on.
                                                    // Unlike the other attributes, the font name is
                                                    // taken even when empty, and a font size that is not
                                                    // an integer is dropped without a log entry.
                                                    string wrapString = parser.GetAttribute("wrap");
                                                    if (wrapString != null && wrapString.Equals("true"))
                                                    {
                                                        cellStyle.IsTextWrapped = true;
                                                    }

                                                    string font = parser.GetAttribute("font");
                                                    if (font != null)
                                                    {
                                                        cellStyle.Font.Name = font;
                                                    }
                                                    string fontSize = parser.GetAttribute("fontSize");
                                                    if (fontSize != null)
                                                    {
                                                        int intValue;
                                                        if (int.TryParse(fontSize, out intValue))
                                                        {
                                                            cellStyle.Font.Size = intValue;
                                                        }
                                                    }

                                                    string textColor = parser.GetAttribute("textColor");
                                                    if (textColor != null && textColor.Length > 0)
                                                    {
                                                        try
                                                        {
                                                            // Colours are read with ColorTranslator.FromHtml, so
                                                            // "#RRGGBB" and HTML colour names are accepted. The
                                                            // colour goes on the cell font and, when a run is
                                                            // active, on that run too. An unknown colour is
                                                            // logged and skipped, as for the background colour.
                                                            Color col = ColorTranslator.FromHtml(textColor);
                                                            cellStyle.Font.Color = col;
                                                            textColorIsSet = true;
                                                            if (usedFontStyle != null)
                                                            {
                                                                usedFontStyle.textColor = col;
                                                                usedFontStyle.textColorIsSet = true;
                                                            }
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format at Textcolor, got :" + parser.Value);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                    }

                                                    // The colour is only stored here and reaches the
                                                    // cell through SetBaseStyle at the cell's end. An
                                                    // unknown colour is logged and Transparent is kept.
                                                    string backgroundColor = parser.GetAttribute("backgroundColor");
                                                    if (backgroundColor != null && backgroundColor.Length > 0)
                                                    {
                                                        Color color = new Color();
                                                        try
                                                        {
                                                            color = ColorTranslator.FromHtml(backgroundColor);
                                                            cellBackgroundColor = color;
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format at Backgroundcolor, got :" + parser.Value);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                    }

                                                    // Alignment is written to the cell straight away
                                                    // through the helper. It is also kept in cellStyle,
                                                    // which is written to the cell again at its end.
                                                    // Unknown values fall back to Left, or to Top for
                                                    // the vertical attribute.
                                                    string textAlignment = parser.GetAttribute("textAlignment");
                                                    if (textAlignment != null && textAlignment.Length > 0)
                                                    {
                                                        cellStyle.HorizontalAlignment = parseTextAlignmentAttribute(textAlignment);
                                                        ExcelHelper.SetHorizontalAlignment(workbook.Worksheets[WorksheetIndex], rowIndex, colIndex, cellStyle.HorizontalAlignment);
                                                    }

                                                    string verticalAlignment = parser.GetAttribute("verticalAlignment");
                                                    if (verticalAlignment != null && verticalAlignment.Length > 0)
                                                    {
                                                        cellStyle.VerticalAlignment = parseVerticalAlignmentAttribute(verticalAlignment);
                                                        ExcelHelper.SetVerticalAlignment(workbook.Worksheets[WorksheetIndex], rowIndex, colIndex, cellStyle.VerticalAlignment);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Run and helper elements inside a cell, matched
                                                // after lowercasing. The run elements share one
                                                // pattern. The first one in a cell starts the active
                                                // style from the cell font. Any later one records
                                                // the text seen so far under the active style,
                                                // pushes a copy of it, then changes the active style
                                                // in place. Example:
                                                // <bold>a<italic>b</italic>c</bold> gives a bold, b
                                                // bold and italic, c bold.
                                                switch (currentNode.ToLower())
                                                {
                                                    // textcolor is only honoured inside a cell, and only
                                                    // with a non-empty color attribute. If the colour
                                                    // cannot be read, the new run has already begun but
                                                    // keeps the colour it inherited.
                                                    case "textcolor":
                                                        if (state == ParserStates.COL)
                                                        {
                                                            string textColorString = parser.GetAttribute("color");
                                                            if (textColorString != null && textColorString.Length > 0)
                                                            {
                                                                if (usedFontStyle == null)
                                                                {
                                                                    usedFontStyle = new FontStyle(cellStyle.Font);
                                                                }
                                                                else
                                                                {
                                                                    // Trace for the example above: at <italic> the text
                                                                    // is "a", so the range (bold, 0, 1) is stored,
                                                                    // startIndex becomes 1 and a bold copy is pushed;
                                                                    // the active style then turns bold and italic. The
                                                                    // startIndex set here is overwritten by the next
                                                                    // text node, which sets it to the current text
                                                                    // length.
                                                                    FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                                    cellStyles.Add(fontStyle);
                                                                    startIndex += textValue.Length;
                                                                    length = 0;
                                                                    FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                                    usedFontStyles.Push(newFontStyle);
                                                                }
                                                                try
                                                                {
                                                                    usedFontStyle.textColor = ColorTranslator.FromHtml(textColorString);
                                                                    usedFontStyle.textColorIsSet = true;
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    Logger.LogError("exceptionInfo: wrong format at Textcolor, got :" + parser.Value);
                                                                    Logger.LogError("exception message " + e.Message);
                                                                }
                                                            }
                                                        }
                                                        break;
                                                    case "font":
                                                        // A font element only counts when it has a non-empty
                                                        // name or size; otherwise no run is started. An
                                                        // unreadable size is logged and treated as unset
                                                        // (-1), so only the name is applied.
                                                        bool fontSet = false;
                                                        string nameString = null;
                                                        int size = -1;
                                                        string name = parser.GetAttribute("name");
                                                        if (name != null && name.Length > 0)
                                                        {
                                                            fontSet = true;
                                                            nameString = name;
                                                        }
                                                        string sizeString = parser.GetAttribute("size");
                                                        if (sizeString != null && sizeString.Length > 0)
                                                        {
                                                            fontSet = true;
                                                            try
                                                            {
                                                                size = Convert.ToInt32(sizeString);
                                                            }
                                                            catch (FormatException e)
                                                            {
                                                                Logger.LogError("exceptionInfo: wrong format, expected Integer, got :" + parser.Value);
                                                                Logger.LogError("exception message " + e.Message);
                                                                size = -1;
                                                            }
                                                        }
                                                        if (fontSet)
                                                        {
                                                            if (usedFontStyle == null)
                                                            {
                                                                usedFontStyle = new FontStyle(cellStyle.Font);
                                                            }
                                                            else
                                                            {
                                                                FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                                cellStyles.Add(fontStyle);
                                                                startIndex += textValue.Length;
                                                                length = 0;
                                                                FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                                usedFontStyles.Push(newFontStyle);
                                                            }
                                                            if (nameString != null)
                                                            {
                                                                usedFontStyle.name = nameString;
                                                            }
                                                            if (size > -1)
                                                            {
                                                                usedFontStyle.size = size;
                                                            }
                                                        }
                                                        break;
                                                    // underline needs a non-empty type attribute. An
                                                    // unknown type maps to None, which turns underline
                                                    // off for the rest of that run, even inside an
                                                    // underlined outer run.
                                                    case "underline":
                                                        string type = parser.GetAttribute("type");
                                                        if (type != null && type.Length > 0)
                                                        {
                                                            FontUnderlineType underlineType = parseUnderlineTypeAttribute(type);

                                                            if (usedFontStyle == null)
                                                            {
                                                                usedFontStyle = new FontStyle(cellStyle.Font);
                                                            }
                                                            else
                                                            {
                                                                FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                                cellStyles.Add(fontStyle);
                                                                startIndex += textValue.Length;
                                                                length = 0;
                                                                FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                                usedFontStyles.Push(newFontStyle);
                                                            }
                                                            usedFontStyle.underlineType = underlineType;
                                                            // The whole-cell font also gets this flag when the
                                                            // cell has a non-zero Number or a custom format.
                                                            // Cells with neither rely only on the character
                                                            // ranges written at the cell's end. The strike,
                                                            // italic and bold cases below follow the same rule.
                                                            if (cellStyle.Number != 0 || cellStyle.Custom != string.Empty)
                                                            {
                                                                cellStyle.Font.Underline = underlineType;
                                                            }
                                                        }
                                                        break;
                                                    case "strike":
                                                        string strikeTypeString = parser.GetAttribute("type");
                                                        if (strikeTypeString != null && strikeTypeString.Length > 0)
                                                        {
                                                            // Only single and double give a strike; any other
                                                            // type maps to None, which clears strikethrough for
                                                            // the rest of the run.
                                                            TextStrikeType strike = parseTextStrikeTypeAttribute(strikeTypeString);

                                                            if (usedFontStyle == null)
                                                            {
                                                                usedFontStyle = new FontStyle(cellStyle.Font);
                                                            }
                                                            else
                                                            {
                                                                FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                                cellStyles.Add(fontStyle);
                                                                startIndex += textValue.Length;
                                                                length = 0;
                                                                FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                                usedFontStyles.Push(newFontStyle);
                                                            }
                                                            usedFontStyle.strikeType = strike;
                                                            if (cellStyle.Number != 0 || cellStyle.Custom != string.Empty)
                                                            {
                                                                cellStyle.Font.StrikeType = strike;
                                                            }
                                                        }
                                                        break;
                                                    // backgroundcolor, xspan and yspan switch the state
                                                    // so that their text is read as a colour or a count
                                                    // instead of cell text. Their end elements put the
                                                    // state back to COL.
                                                    case "backgroundcolor":
                                                        state = ParserStates.BACKGROUNDCOLOR;
                                                        break;
                                                    // The text of xspan and yspan is the number of
                                                    // columns or rows the cell spans.
                                                    case "xspan":
                                                        state = ParserStates.XSPAN;
                                                        break;
                                                    case "yspan":
                                                        state = ParserStates.YSPAN;
                                                        break;
                                                    // italic and bold take no attributes, so each one
                                                    // always starts a new run.
                                                    case "italic":
                                                        if (usedFontStyle == null)
                                                        {
                                                            usedFontStyle = new FontStyle(cellStyle.Font);
                                                        }
                                                        else
                                                        {
                                                            FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                            cellStyles.Add(fontStyle);
                                                            startIndex += textValue.Length;
                                                            length = 0;
                                                            FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                            usedFontStyles.Push(newFontStyle);
                                                        }
                                                        usedFontStyle.isItalic = true;
                                                        if (cellStyle.Number != 0 || cellStyle.Custom != string.Empty)
                                                        {
                                                            cellStyle.Font.IsItalic = true;
                                                        }
                                                        break;
                                                    case "bold":
                                                        if (usedFontStyle == null)
                                                        {
                                                            usedFontStyle = new FontStyle(cellStyle.Font);
                                                        }
                                                        else
                                                        {
                                                            FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, textValue.Length - startIndex);
                                                            cellStyles.Add(fontStyle);
                                                            startIndex += textValue.Length;
                                                            length = 0;
                                                            FontStyle newFontStyle = new FontStyle(usedFontStyle);
                                                            usedFontStyles.Push(newFontStyle);
                                                        }
                                                        usedFontStyle.isBold = true;
                                                        if (cellStyle.Number != 0 || cellStyle.Custom != string.Empty)
                                                        {
                                                            cellStyle.Font.IsBold = true;
                                                        }
                                                        break;
                                                    // left, center and right set only cellStyle. Unlike
                                                    // the textAlignment attribute, they do not also
                                                    // apply the alignment through the helper.
                                                    case "left":
                                                        cellStyle.HorizontalAlignment = TextAlignmentType.Left;
                                                        break;
                                                    case "center":
                                                        cellStyle.HorizontalAlignment = TextAlignmentType.Center;
                                                        break;
                                                    case "right":
                                                        cellStyle.HorizontalAlignment = TextAlignmentType.Right;
                                                        break;
                                                    // Any other element name moves the state to SHEET.
                                                    // From then on, text is not appended to the cell
                                                    // until the next col starts, because the matching
                                                    // end element does not restore COL.
                                                    default:
                                                        state = ParserStates.SHEET;
                                                        break;
                                                }
                                            }
                                        }

                                        // XmlReader raises no EndElement for a self-closing
                                        // element, so an empty <col/> gets its style and
                                        // background here and the per-cell state is reset. The
                                        // same step runs for every other self-closing element
                                        // except row, such as <bold/>. It writes the style
                                        // collected so far and starts over with a fresh one.
                                        if (parser.IsEmptyElement && currentNode != "row")
                                        {
                                            ExcelHelper.SetBaseStyle(cellSheet[rowIndex, colIndex], cellStyle, cellBackgroundColor);
                                            cellStyle = ExcelHelper.CreateStyle();
                                            textColorIsSet = false;
                                            cellBackgroundColor = Color.Transparent;
                                            usedFontStyle = null;
                                            startIndex = 0;
                                            length = 0;
                                        }
                                        // One progress step is reported for every start element,
                                        // whether or not it was handled.
                                        if (CallbackReceiver != null)
                                        {
                                            CallbackReceiver.Done(1);
                                        }

                                        break;
                                    case XmlNodeType.EndElement:
                                        if (format != SpreadSheetFormats.CSV && currentNode == "workbook")
                                        {
                                            // The active sheet is set when the workbook element
                                            // closes, after all sheets exist. For CSV this step is
                                            // skipped.
                                            workbook.Worksheets.ActiveSheetIndex = activeSheetIndex;
                                        }
                                        else
                                        {
                                            string temp;
                                            //yeay, a cell is finished!
                                            if (currentNode == "col")
                                            {
                                                // The cell's text is taken and the buffer cleared,
                                                // ready for the next cell.
                                                temp = textValue.ToString();
                                                textValue.Clear();

                                                // Cell text is capped per target: xls keeps the
                                                // first 32767 characters and ODS the first 65535,
                                                // each time with a warning. xlsx and CSV are not
                                                // cut. Example: 40000 characters written to xls
                                                // become 32767.
                                                if (format == SpreadSheetFormats.EXCEL && !(temp.Length < 32767))
                                                {
                                                    temp = temp.Remove(32767);
                                                    if (CallbackReceiver != null)
                                                    {
                                                        CallbackReceiver.Warning($"removed characters from cell exceding the 32767 maximum of Excel format");
                                                    }
                                                }
                                                else if (format == SpreadSheetFormats.OPENOFFICE && !(temp.Length < 65535))
                                                {
                                                    temp = temp.Remove(65535);
                                                    if (CallbackReceiver != null)
                                                    {
                                                        CallbackReceiver.Warning($"removed characters from cell exceding the 65535 maximum of Calc format");
                                                    }
                                                }
                                                // Closes the run still open at the cell's end,
                                                // covering the last text piece. One stacked style is
                                                // popped if there is any. The active style chosen
                                                // here is replaced by null when the cell state is
                                                // reset below.
                                                if (usedFontStyle != null)
                                                {
                                                    FontStyleRange fontStyle = new FontStyleRange(usedFontStyle, startIndex, length);
                                                    cellStyles.Add(fontStyle);
                                                }
                                                if (usedFontStyles.Count > 0)
                                                {
                                                    usedFontStyle = usedFontStyles.Pop();
                                                }
                                                else
                                                {
                                                    usedFontStyle = new FontStyle(cellStyle.Font);
                                                }
                                                startIndex += length;
                                                length = 0;

                                                // The integer stored in Style.Number picks the
                                                // conversion. The string type and any value not
                                                // listed here share the text path, unless a custom
                                                // number format is set; in that case the text is
                                                // parsed as a number.
                                                switch (cellStyle.Number)
                                                {
                                                    case (int)SpreadSheetCellTypes.CellTypeString:
                                                    default:
                                                        if (cellStyle.Custom.Length == 0)
                                                        {
                                                            //string for excel has to start with ' (for special characters in excel) 
                                                            if (temp.StartsWith("'"))
                                                            {
                                                                temp = "'" + temp;
                                                            }

                                                            cellSheet[rowIndex, colIndex].PutValue(temp);
                                                            //apply character styles to text
                                                            foreach (FontStyleRange style in cellStyles)
                                                            {
                                                                // Each range is applied to its characters. Name and
                                                                // size are applied only when set, bold, italic,
                                                                // strike and underline always, and colour only when
                                                                // a run set it. IsStrikeout follows StrikeType, so
                                                                // None clears strikethrough while Single or Double
                                                                // sets it.
                                                                FontSetting font = cellSheet[rowIndex, colIndex].Characters(style.StartIndex, style.Length);
                                                                Aspose.Cells.Font fontProperties = font.Font;
                                                                string styleName = style.FontStyle.name;
                                                                if (styleName != null)
                                                                {
                                                                    fontProperties.Name = styleName;
                                                                }
                                                                if (style.FontStyle.size > -1)
                                                                {
                                                                    fontProperties.Size = style.FontStyle.size;
                                                                }
                                                                fontProperties.IsBold = style.FontStyle.isBold;
                                                                fontProperties.IsItalic = style.FontStyle.isItalic;
                                                                fontProperties.StrikeType = style.FontStyle.strikeType;
                                                                if (fontProperties.StrikeType == TextStrikeType.None)
                                                                {
                                                                    fontProperties.IsStrikeout = false;
                                                                }
                                                                else
                                                                {
                                                                    fontProperties.IsStrikeout = true;
                                                                }

                                                                fontProperties.Underline = style.FontStyle.underlineType;
                                                                Logger.LogTotal("underline " + fontProperties.Underline);

                                                                if (style.FontStyle.textColorIsSet)
                                                                {
                                                                    fontProperties.Color = style.FontStyle.textColor;
                                                                }
                                                            }
                                                        }
                                                        //it's numeric
                                                        else
                                                        {
                                                            // Values are read as doubles, so "1234567.89" is
                                                            // stored as it is written. Empty text leaves
                                                            // the cell empty.
                                                            try
                                                            {
                                                                if (temp.Length > 0)
                                                                {
                                                                    // A value outside the double range throws
                                                                    // OverflowException on .NET Framework. Only
                                                                    // FormatException is caught here, so that ends the
                                                                    // whole export in the outer handler without saving.
                                                                    cellSheet[rowIndex, colIndex].PutValue(Convert.ToDouble(temp, CultureInfo.InvariantCulture));
                                                                }
                                                            }
                                                            catch (FormatException e)
                                                            {
                                                                Logger.LogError("exceptionInfo: wrong format , expected float, got :" + temp);
                                                                Logger.LogError("exception message " + e.Message);
                                                            }
                                                        }
                                                        break;
                                                    // Dates are parsed with Convert.ToDateTime, which
                                                    // uses the current culture, so the same text can be
                                                    // read differently under other regional settings.
                                                    // Empty text leaves the cell without a value.
                                                    // Unreadable text is logged, and the cell also stays
                                                    // without a value.
                                                    case (int)SpreadSheetCellTypes.CellTypeDate:
                                                        try
                                                        {
                                                            if (temp.Length > 0)
                                                            {
                                                                DateTime dateValue = Convert.ToDateTime(temp);
                                                                cellSheet[rowIndex, colIndex].PutValue(dateValue);
                                                            }
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format, expected date string, got :" + temp);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                        break;
                                                    // Integers are parsed with the current culture. Text
                                                    // that is not a whole number, such as "1.5", is
                                                    // logged and skipped. A number beyond the int range,
                                                    // such as "3000000000", raises OverflowException,
                                                    // which ends the export in the outer handler without
                                                    // saving.
                                                    case (int)SpreadSheetCellTypes.CellTypeInteger:
                                                        try
                                                        {
                                                            if (temp.Length > 0)
                                                            {
                                                                cellSheet[rowIndex, colIndex].PutValue(Convert.ToInt32(temp));
                                                            }
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format, expected Integer, got :" + temp);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                        break;
                                                    // Parsed with the invariant culture, where the comma
                                                    // is a thousands separator: "1.5" gives 1.5, while
                                                    // "1,5" is read as 15.
                                                    case (int)SpreadSheetCellTypes.CellTypeFloat:
                                                        try
                                                        {
                                                            if (temp.Length > 0)
                                                            {
                                                                cellSheet[rowIndex, colIndex].PutValue(Convert.ToDouble(temp, CultureInfo.InvariantCulture));
                                                            }
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format, expected float, got :" + temp);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                        break;
                                                    // Currency text is parsed like a float, so it must
                                                    // be a bare number. Text with a currency symbol
                                                    // fails to parse, is logged, and leaves the cell
                                                    // without a value.
                                                    case (int)SpreadSheetCellTypes.CellTypeCurrency:
                                                        try
                                                        {
                                                            if (temp.Length > 0)
                                                            {
                                                                cellSheet[rowIndex, colIndex].PutValue(Convert.ToDouble(temp, CultureInfo.InvariantCulture));
                                                            }
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format, expected currency, got :" + temp);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                        break;
                                                    // Percentages arrive as whole-number percents and
                                                    // are stored as fractions: "25" becomes 0.25 and
                                                    // "150" becomes 1.5.
                                                    case (int)SpreadSheetCellTypes.CellTypePercentage:
                                                        try
                                                        {
                                                            if (temp.Length > 0)
                                                            {
                                                                double percentValue = Convert.ToDouble(temp, CultureInfo.InvariantCulture) / 100;
                                                                cellSheet[rowIndex, colIndex].PutValue(percentValue);
                                                            }
                                                        }
                                                        catch (FormatException e)
                                                        {
                                                            Logger.LogError("exceptionInfo: wrong format, expected percentage, got :" + temp);
                                                            Logger.LogError("exception message " + e.Message);
                                                        }
                                                        break;
                                                }

                                                // Ranges belong to one cell only, so they are
                                                // cleared whichever conversion path was taken.
                                                cellStyles.Clear();

                                                // A rowspan inserts rowspan-1 rows below the current
                                                // one before merging. Example: a cell at row 2,
                                                // column 1 with rowspan 3 and span 2 inserts two
                                                // rows at 3, merges rows 2-4 and columns 1-2, and
                                                // moves colIndex to 2, so the next cell starts at
                                                // column 3.
                                                // The style goes on the cell itself, the top-left one
                                                // of a merge, before colIndex moves past the span.
                                                ExcelHelper.SetBaseStyle(cellSheet[rowIndex, colIndex], cellStyle, cellBackgroundColor);
                                                if (span > 1 || rowspan > 1)
                                                {
                                                    if (rowspan > 1)
                                                    {
                                                        // InsertRows pushes any content below the current
                                                        // row down by rowspan - 1 rows before the merge
                                                        // covers the new rows.
                                                        cellSheet.InsertRows(rowIndex + 1, rowspan - 1);
                                                    }
                                                    cellSheet.Merge(rowIndex, colIndex, rowspan, span); 
                                                    if (span > 1)
                                                    {
                                                        // After the merge, colIndex points at the last
                                                        // merged column, so the next col's increment lands
                                                        // just past it. maxCol is raised directly here,
                                                        // without inserting columns.
                                                        colIndex += span - 1;
                                                        if (colIndex + 1 > maxCol)
                                                        {
                                                            maxCol = colIndex + 1;
                                                        }
                                                    }
                                                }
                                                // Per-cell state goes back to its defaults and the
                                                // state to ROW, so text between cells is not added
                                                // to any cell.
                                                span = 1;
                                                rowspan = 1;
                                                state = ParserStates.ROW;
                                                cellStyle = ExcelHelper.CreateStyle();
                                                textColorIsSet = false;
                                                cellBackgroundColor = Color.Transparent;
                                                usedFontStyle = null;
                                                startIndex = 0;
                                                length = 0;
                                            }
                                            //normally empty nodes can be skipped, in this xml the empty nodes still define styles of our sheets
                                            else if (currentNode == "bold" || currentNode == "italic" || currentNode == "textColor" ||
                                              currentNode == "font" || currentNode == "underline" || currentNode == "strike")
                                            {
                                                //set styling range for case when Excel cell contains text with more than one different styles;
                                                //a run element that carried no usable attribute started none
                                                if (usedFontStyle != null)
                                                    cellStyles.Add(new FontStyleRange(usedFontStyle, startIndex, length));
                                                // Closing a run restores the style that was active
                                                // before it or, with nothing stacked, a fresh style
                                                // from the cell font. Trace for
                                                // <bold>a<italic>b</italic>c</bold>: at </italic>
                                                // the range (bold and italic, 1, 1) is stored and
                                                // the bold copy comes back. At </bold> the range
                                                // (bold, 2, 1) is stored.
                                                if (usedFontStyles.Count > 0)
                                                {
                                                    usedFontStyle = usedFontStyles.Pop();
                                                }
                                                else
                                                {
                                                    usedFontStyle = new FontStyle(cellStyle.Font);
                                                }

                                                // startIndex moves past the text just styled. A
                                                // following text node resets it anyway; without one,
                                                // the next range begins after this text.
                                                startIndex += length;
                                                length = 0;
                                            }
                                            else if (currentNode == "xspan" || currentNode == "yspan" || currentNode == "backgroundColor")
                                            {
                                                // Leaving backgroundColor, xspan or yspan returns to
                                                // COL, so following text goes back into the cell.
                                                state = ParserStates.COL;
                                            }
                                        }

                                        //freezepane must be set after all things have been written to the workbook, so it will be set after each sheet is done
                                        if (currentNode == "sheet")
                                        {
                                            // For CSV the first sheet's end stops the read loop,
                                            // so later sheets are never read.
                                            if (format == SpreadSheetFormats.CSV)
                                            {
                                                state = ParserStates.FINISHIT;
                                            }
                                            else
                                            {
                                                //this only handles 1 freeze pane
                                                if (freezeRowIndex > -1 || freezeColIndex > -1)
                                                {
                                                    // FreezePanes takes the first unfrozen row and
                                                    // column, then the counts of frozen rows and
                                                    // columns, all computed as index + 1. Example: a
                                                    // freeze on row 0 and a freezeColIndex of 1 give (1,
                                                    // 2, 1, 2), so the top row and the first two columns
                                                    // stay in view. With only a row freeze, the column
                                                    // values are 0 and no columns are frozen.
                                                    workbook.Worksheets[WorksheetIndex].FreezePanes(freezeRowIndex + 1, freezeColIndex + 1, freezeRowIndex + 1, freezeColIndex + 1);
                                                }
                                                // Freeze requests do not carry over to the next
                                                // sheet. The state returns to NOTHING until another
                                                // sheet opens.
                                                freezeRowIndex = -1;
                                                freezeColIndex = -1;
                                                state = ParserStates.NOTHING;
                                            }
                                        }
                                        break;
                                    case XmlNodeType.Text:

                                        switch (state)
                                        {
                                            // Text inside a cell may come in several pieces split
                                            // by run elements. Each piece is appended, and
                                            // startIndex and length are set to its place in the
                                            // cell text for the run handlers to cut ranges.
                                            // Whitespace-only text arrives as a Whitespace node,
                                            // not Text, so a cell holding only spaces ends up
                                            // empty.
                                            case ParserStates.COL:
                                                //it's the current text inside the cell
                                                startIndex = textValue.Length;
                                                Logger.LogTotal("current start index: " + startIndex);
                                                textValue.Append(parser.Value);
                                                length = parser.Value.Length;
                                                break;
                                            // The text of xspan or yspan replaces span or rowspan.
                                            // An unreadable count is logged and the earlier value
                                            // kept, which is 1 unless an attribute set it.
                                            case ParserStates.XSPAN:
                                                try
                                                {
                                                    span = Convert.ToInt32(parser.Value);
                                                }
                                                catch (FormatException e)
                                                {
                                                    Logger.LogError("exceptionInfo: wrong format, expected Integer, got :" + parser.Value);
                                                    Logger.LogError("exception message " + e.Message);
                                                }
                                                break;
                                            case ParserStates.YSPAN:
                                                try
                                                {
                                                    rowspan = Convert.ToInt32(parser.Value);
                                                }
                                                catch (FormatException e)
                                                {
                                                    Logger.LogError("exceptionInfo: wrong format, expected Integer, got :" + parser.Value);
                                                    Logger.LogError("exception message " + e.Message);
                                                }
                                                break;
                                            // In TEXTCOLOR state the text colours the whole cell
                                            // font, and the state drops to NOTHING once the colour
                                            // is read. In BOLD state the text makes the whole cell
                                            // font bold.
                                            case ParserStates.TEXTCOLOR:
                                                try
                                                {
                                                    cellStyle.Font.Color = ColorTranslator.FromHtml(parser.Value);
                                                    textColorIsSet = true;
                                                    state = ParserStates.NOTHING;
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.LogError("exceptionInfo: wrong format at Textcolor, got :" + parser.Value);
                                                    Logger.LogError("exception message " + e.Message);
                                                }
                                                break;
                                            // A background colour given as element text. An
                                            // unknown colour is logged and the earlier background
                                            // kept.
                                            case ParserStates.BACKGROUNDCOLOR:
                                                Color color = new Color();
                                                try
                                                {
                                                    color = ColorTranslator.FromHtml(parser.Value);
                                                    cellBackgroundColor = color;
                                                }
                                                catch (Exception e)
                                                {
                                                    Logger.LogError("exceptionInfo: wrong format at Backgroundcolor, got :" + parser.Value);
                                                    Logger.LogError("exception message " + e.Message);
                                                }
                                                break;
                                            case ParserStates.BOLD:
                                                cellStyle.Font.IsBold = true;
                                                break;
                                        }
                                        break;
                                    // Declarations, processing instructions and comments are only
                                    // logged. Other node types, such as CDATA or whitespace, fall
                                    // through without effect.
                                    case XmlNodeType.ProcessingInstruction:
                                    case XmlNodeType.XmlDeclaration:
                                        Logger.LogTotal(parser.Name + " " + parser.Value);
                                        break;
                                    case XmlNodeType.Comment:
                                        Logger.LogTotal(parser.Value);
                                        break;
                                }
                            }

                        }
                        catch (XmlException e)
                        {
                            if (CallbackReceiver != null)
                            {
                                CallbackReceiver.Exception(Exceptions.XMLMALFORMED, e.Message);
                            }
                        }
                        finally
                        {
                            // The stream is closed here, whether parsing ended normally or with an
                            // XmlException.
                            stream.Close();
                        }
                        // One last progress step marks the end of parsing.
                        if (CallbackReceiver != null)
                        {
                            CallbackReceiver.Done(1);
                        }
                    }

                    // Columns that received a cell but no explicit width are auto-fitted. Widths
                    // set by attribute are kept as given.
                    if (columns.Count > 0) { 
                        foreach (Tuple<int, int> column in columns)
                        {
                            Tuple<int, int> changed = columnsWidthChanged.SingleOrDefault(c => c.Item1 == column.Item1 && c.Item2 == column.Item2);
                            if (changed == null)
                            {
                                ExcelHelper.AutoFitColumn(workbook.Worksheets[column.Item1], column.Item2);
                            }
                        }
                    }
                    
                    // Each recorded row is fitted to its content once all cells and merges are in
                    // place.
                    foreach (Tuple<int, int> autoFitTuple in rows)
                    {
                        workbook.Worksheets[autoFitTuple.Item1].AutoFitRow(autoFitTuple.Item2);
                    }
                    #region saving
                    //create output format
                    switch (format)
                    {
                        // xlsx target. A failed save is reported as ExceptionTargetInvalidData,
                        // and the same holds for the other three targets.
                        case SpreadSheetFormats.EXCELXML:
                            try
                            {
                                workbook.Save(outfile, SaveFormat.Excel2007Xlsx);
                            }
                            catch (Exception e)
                            {
                                if (CallbackReceiver != null)
                                    CallbackReceiver.Exception(Exceptions.ExceptionTargetInvalidData, "occured at " + outfile + " message is" + e.Message);
                            }
                            break;
                        case SpreadSheetFormats.EXCEL:
                            XlsSaveOptions options;
                            try
                            {
                                // XlsSaveOptions writes the xls format. CachedFileFolder lets
                                // Aspose keep cached data in the system temp folder while saving.
                                options = new XlsSaveOptions();
                                options.CachedFileFolder = Path.GetTempPath();
                                workbook.Save(outfile, options);
                            }
                            catch (Exception e)
                            {
                                if (CallbackReceiver != null)
                                    CallbackReceiver.Exception(Exceptions.ExceptionTargetInvalidData, "occured at " + outfile + " message is" + e.Message);
                            }
                            break;
                        case SpreadSheetFormats.CSV:
                            // CSV uses delimiter as the field separator. Only the first sheet
                            // element of the input was read into the workbook.
                            TxtSaveOptions txtOptions = new TxtSaveOptions();
                            txtOptions.Separator = delimiter;
                            try
                            {
                                workbook.Save(outfile, txtOptions);
                            }
                            catch (Exception e)
                            {
                                if (CallbackReceiver != null)
                                    CallbackReceiver.Exception(Exceptions.ExceptionTargetInvalidData, "occured at " + outfile + " message is" + e.Message);
                            }
                            break;
                        case SpreadSheetFormats.OPENOFFICE:
                            try
                            {
                                // ODS target, saved as an OpenDocument spreadsheet.
                                workbook.Save(outfile, SaveFormat.Ods);
                            }
                            catch (Exception e)
                            {
                                if (CallbackReceiver != null)
                                    CallbackReceiver.Exception(Exceptions.ExceptionTargetInvalidData, "occured at " + outfile + " message is" + e.Message);
                            }
                            break;
                    }

                    // Url and COMPLETED are sent after the switch whatever happened there. A
                    // receiver may therefore see an Exception for a failed save followed by
                    // COMPLETED. A format outside the four cases saves nothing but still reports
                    // the file.
                    if (CallbackReceiver != null)
                    {
                        CallbackReceiver.Url(outfile);
                        CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
                    }
                    #endregion
                }
                else
                {
                    // When TellAmountOfNodes returns false, nothing is parsed or saved and the
                    // receiver only gets status 1.
                    if (CallbackReceiver != null)
                    {
                        //return nothing
                        CallbackReceiver.Status(1);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached for errors not handled further in, such as a missing input file or a
                // number overflow. The export stops where the error was raised, so a parse-time
                // error writes no output file.
                Logger.LogError("exceptionInfo: couldn't open or process xml file:");
                Logger.LogError("exception message " + e.Message);
                if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.CANTPARSE, e.Message);
            }
        }

        /// <summary>
        /// Maps the type attribute, ignoring case, to a SpreadSheetCellTypes value returned as an
        /// int. Anything unknown, such as "text" or "number", becomes the string type. Example:
        /// "Integer" gives CellTypeInteger.
        /// </summary>
        private int parseCellTypeAttribute(string typeString)
        {
            int cellType = 0;
            switch (typeString.ToLower())
            {
                case "integer":
                    cellType = (int)SpreadSheetCellTypes.CellTypeInteger;
                    break;
                case "float":
                    cellType = (int)SpreadSheetCellTypes.CellTypeFloat;
                    break;
                case "currency":
                    cellType = (int)SpreadSheetCellTypes.CellTypeCurrency;
                    break;
                case "percentage":
                    cellType = (int)SpreadSheetCellTypes.CellTypePercentage;
                    break;
                case "date":
                    cellType = (int)SpreadSheetCellTypes.CellTypeDate;
                    break;
                default:
                    cellType = (int)SpreadSheetCellTypes.CellTypeString;
                    break;
            }
            return cellType;
        }

        /// <summary>
        /// Case-insensitive. right and center map to their own types; left and any unknown value,
        /// such as "justify", become Left.
        /// </summary>
        private TextAlignmentType parseTextAlignmentAttribute(string textAlignmentString)
        {
            TextAlignmentType textAlignment;
            switch (textAlignmentString.ToLower())
            {
                case "right":
                    textAlignment = TextAlignmentType.Right;
                    break;
                case "center":
                    textAlignment = TextAlignmentType.Center;
                    break;
                default:
                    textAlignment = TextAlignmentType.Left;
                    break;
            }
            return textAlignment;
        }

        /// <summary>
        /// Case-insensitive. center and bottom map to their own types; top and anything else become
        /// Top.
        /// </summary>
        private TextAlignmentType parseVerticalAlignmentAttribute(string verticalAlignmentString)
        {
            TextAlignmentType textAlignment;
            switch (verticalAlignmentString.ToLower())
            {
                case "center":
                    textAlignment = TextAlignmentType.Center;
                    break;
                case "bottom":
                    textAlignment = TextAlignmentType.Bottom;
                    break;
                default:
                    textAlignment = TextAlignmentType.Top;
                    break;
            }
            return textAlignment;
        }

        /// <summary>
        /// single and double map to strike types. Any other value gives None, which the character
        /// writer turns into IsStrikeout false.
        /// </summary>
        private TextStrikeType parseTextStrikeTypeAttribute(string strikeTypeString)
        {
            TextStrikeType strike;
            switch (strikeTypeString.ToLower())
            {
                case "single":
                    strike = TextStrikeType.Single;
                    break;
                case "double":
                    strike = TextStrikeType.Double;
                    break;
                default:
                    strike = TextStrikeType.None;
                    break;
            }
            return strike;
        }

        /// <summary>
        /// Matches 19 underline names against the lowercased input, so "DashLong" gives DashLong.
        /// Names with separators, such as "dash-long", and any other unknown value give None.
        /// </summary>
        private FontUnderlineType parseUnderlineTypeAttribute(string underlineTypeString)
        {
            FontUnderlineType underlineType;
            switch (underlineTypeString.ToLower())
            {
                case "accounting":
                    underlineType = FontUnderlineType.Accounting;
                    break;
                case "dash":
                    underlineType = FontUnderlineType.Dash;
                    break;
                case "dashdotdotheavy":
                    underlineType = FontUnderlineType.DashDotDotHeavy;
                    break;
                case "dashdotheavy":
                    underlineType = FontUnderlineType.DashDotHeavy;
                    break;
                case "dashedheavy":
                    underlineType = FontUnderlineType.DashedHeavy;
                    break;
                case "dashlong":
                    underlineType = FontUnderlineType.DashLong;
                    break;
                case "dashlongheavy":
                    underlineType = FontUnderlineType.DashLongHeavy;
                    break;
                case "dotdash":
                    underlineType = FontUnderlineType.DotDash;
                    break;
                case "dotdotdash":
                    underlineType = FontUnderlineType.DotDotDash;
                    break;
                case "dotted":
                    underlineType = FontUnderlineType.Dotted;
                    break;
                case "dottedheavy":
                    underlineType = FontUnderlineType.DottedHeavy;
                    break;
                case "double":
                    underlineType = FontUnderlineType.Double;
                    break;
                case "doubleaccounting":
                    underlineType = FontUnderlineType.DoubleAccounting;
                    break;
                case "heavy":
                    underlineType = FontUnderlineType.Heavy;
                    break;
                case "single":
                    underlineType = FontUnderlineType.Single;
                    break;
                case "wave":
                    underlineType = FontUnderlineType.Wave;
                    break;
                case "wavydouble":
                    underlineType = FontUnderlineType.WavyDouble;
                    break;
                case "wavyheavy":
                    underlineType = FontUnderlineType.WavyHeavy;
                    break;
                case "words":
                    underlineType = FontUnderlineType.Words;
                    break;
                default:
                    underlineType = FontUnderlineType.None;
                    break;
            }
            return underlineType;
        }
        #endregion

    }
}
