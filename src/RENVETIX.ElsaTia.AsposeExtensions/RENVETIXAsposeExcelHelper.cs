using System;
using System.Drawing;
using Aspose.Cells;


namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// utility functions for the Aspose Excel writers 
    /// </summary>
    class RENVETIXAsposeExcelHelper
    {
        
        /**
         * Sets the basic style of the cell
         *
         * @param cell
         *            The cell which should be changed
         */
        internal void SetBaseStyle(Cell cell) {
            // basic cell config
            Aspose.Cells.Style baseStyle = CreateStyle();
            // Only the font, the alignment and the bold, italic and strikeout flags are copied
            // from the base style. The cell's fill, borders, wrapping and number format stay as
            // they were.
            Aspose.Cells.Style cellStyle = cell.GetStyle();
            cellStyle.Font.Name                = baseStyle.Font.Name;
            cellStyle.Font.Size                = baseStyle.Font.Size;
            cellStyle.VerticalAlignment        = baseStyle.VerticalAlignment;
            cellStyle.HorizontalAlignment      = baseStyle.HorizontalAlignment;
            cellStyle.Font.Color               = baseStyle.Font.Color;
            cellStyle.Font.IsBold              = baseStyle.Font.IsBold;
            cellStyle.Font.IsItalic            = baseStyle.Font.IsItalic;
            cellStyle.Font.IsStrikeout         = baseStyle.Font.IsStrikeout;
            cell.SetStyle(cellStyle);
        }

        /// <summary>
        /// Creates a basic style to work with 
        /// </summary>
         internal Style CreateStyle() {
            // create basic style
            CellsFactory factory = new CellsFactory();
            // Built through CellsFactory rather than from a workbook. SetBaseStyle(cell) reads its
            // values from this style.
            Aspose.Cells.Style style = factory.CreateStyle();
            style.Font.Name               = "Arial";
            style.Font.Size               = 11;
            style.VerticalAlignment       = TextAlignmentType.Bottom;
            style.HorizontalAlignment     = TextAlignmentType.Left;
            style.Font.Color              = Color.Empty;
            style.Font.IsBold             = false;
            style.Font.IsItalic           = false;
            style.Font.IsStrikeout        = false;
            // Borders are set here, but SetBaseStyle(cell) does not copy them.
            style.Borders[BorderType.LeftBorder  ].LineStyle = CellBorderType.None;
            style.Borders[BorderType.TopBorder   ].LineStyle = CellBorderType.None;
            style.Borders[BorderType.RightBorder ].LineStyle = CellBorderType.None;
            style.Borders[BorderType.BottomBorder].LineStyle = CellBorderType.None;
            return style;
        }

        /// <summary>
        /// Specifies the custom font
        /// </summary>
        internal void SetFont(Cell cell, String fontName) {
            Style style = cell.GetStyle();
            style.Font.Name = fontName;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Specifies the custom font size
        /// </summary>
        internal void SetFontSize(Cell cell, int fontSize) {
            Style style = cell.GetStyle();            
            style.Font.Size = fontSize;
            cell.SetStyle(style);
        }
        
        /// <summary>
        /// Sets the base style
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="foreGround"></param>
        /// <param name="textColorSpecified"></param>
        internal void SetBaseStyle(Cell cell, Color foreGround, bool textColorSpecified)
        {
            // Color.Transparent as background means no fill.
            SetBaseStyle(cell, foreGround, Color.Transparent, textColorSpecified);
        }
        
        /// <summary>
        /// Sets the specified basic style
        /// </summary>
        internal void SetBaseStyle(Cell cell, Color foreGround, Color backGround, bool textColorSpecified) {
            SetBaseStyle(cell, "Arial", foreGround, backGround, 11, false, false, false, textColorSpecified);
        }
        
        /// <summary>
        /// Sets the manually specified very basic style
        /// </summary>
        internal void SetBaseStyle(Cell cell, String fontName, Color foreGround, Color backGround, int fontSize, bool bold, bool italic, bool strikeout, bool textColorSpecified) {
            Style style = cell.GetStyle();
            style.Font.Name         = fontName;
            style.Font.Size         = fontSize;
            style.Font.IsBold       = bold;
            style.Font.IsItalic     = italic;
            style.Font.IsStrikeout  = strikeout;
            // Without textColorSpecified the given foreground is ignored and the font color is set
            // to Color.Empty.
            style.Font.Color        = (textColorSpecified) ? foreGround : Color.Empty;
            // System.Drawing equality also compares the named-color state. So only
            // Color.Transparent itself means no fill, and Color.FromArgb(0, 255, 255, 255) still
            // gives a solid fill.
            if (backGround != Color.Transparent) {
                // With a solid pattern, ForegroundColor is the fill color of the cell.
                style.ForegroundColor = backGround;
                style.Pattern         = BackgroundType.Solid;
            } else {
                style.Pattern         = BackgroundType.None;
            }
            cell.SetStyle(style);
        }
        
        /// <summary>
        /// Sets a base style
        /// </summary>
        internal void SetBaseStyle(Cell cell, Style style, Color backgroundColor) {
            // The given style replaces the cell's style as a whole. The number-format setters
            // below then re-read the style from the cell.
            if (backgroundColor != Color.Transparent) {
                style.ForegroundColor = backgroundColor;
                style.Pattern         = BackgroundType.Solid;
            } else {
                style.Pattern         = BackgroundType.None;
            }
            cell.SetStyle(style);
            // Number is the built-in format index. Indices 1 and 6 are written back unchanged and
            // 15 becomes DateFormat.Default's value. Index 4 becomes 2 and 9 becomes 10, while any
            // other index is kept.
            int number            = style.Number;
            if (number == (int)SpreadSheetCellTypes.CellTypeInteger) {
                SetNumberStyle(cell);
            } else if (number == (int)SpreadSheetCellTypes.CellTypeFloat) {
                SetFloatStyle(cell);
            } else if (number == (int)SpreadSheetCellTypes.CellTypeDate) {
                SetDateStyle(cell, DateFormat.Default);
            } else if (number == (int)SpreadSheetCellTypes.CellTypeCurrency) {
                SetCurrencyStyle(cell);
            } else if (number == (int)SpreadSheetCellTypes.CellTypePercentage) {
                SetPercentStyle(cell);
            }
        }

        /// <summary>
        /// Sets a block text style
        /// </summary>
        internal void SetBlockTextStyle(Cell cell) {
            // The base style resets the font first, and wrapping is added on top of it.
            SetBaseStyle(cell);
            Style style = cell.GetStyle();
            style.IsTextWrapped = true;    
            cell.SetStyle(style);
        }

        /// <summary>
        /// Makes a text "bold"
        /// </summary>
        internal void SetBoldStyle(Cell cell) {
            Style style            = cell.GetStyle();
            style.Font.IsBold      = true;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Makes a text "italic"
        /// </summary>
        internal void SetItalicStyle(Cell cell) {
            Style style            = cell.GetStyle();
            style.Font.IsItalic    = true;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Sets a text to strike out
        /// </summary>
        internal void SetStrikeOutStyle(Cell cell) {
            Style style               = cell.GetStyle();
            style.Font.IsStrikeout    = true;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Adds an customised text style of "bold", "italic" or "striked out"
        /// </summary>
        internal void SetTextStyle(Cell cell, bool bold, bool italic, bool strikeout) {
            Style style            = cell.GetStyle();
            style.Font.IsBold      = bold;
            style.Font.IsItalic    = italic;
            style.Font.IsStrikeout = strikeout;
            cell.SetStyle(style);
        }

        /// <summary>
        /// Just like SetTextStyle(...), but instead of a cell you can input an intersection
        /// </summary>
        internal void SetTextStyle(Worksheet sheet, int row, int column, bool bold, bool italic, bool strikeout) {
            Cell cell = sheet.Cells[row, column];
            Style style = cell.GetStyle();
            style.Font.IsBold	 = bold;
            style.Font.IsItalic	 = italic;
            style.Font.IsStrikeout       = strikeout;
            // Unlike the Cell overload, this also switches the cell to a solid fill, using
            // whatever ForegroundColor the style already holds.
            style.Pattern = BackgroundType.Solid;
            cell.SetStyle(style);
        }

       

        internal void SetNumberStyle(Cell cell) {
            Style style            = cell.GetStyle();
            style.Number = (int)SpreadSheetCellTypes.CellTypeInteger;
            cell.SetStyle(style);
        }

        internal void SetFloatStyle(Cell cell) {
            Style style            = cell.GetStyle();           
            style.Number           = 2;
            cell.SetStyle(style);
        }

        internal void SetCurrencyStyle(Cell cell) {
            Style style            = cell.GetStyle();            
            style.Number           = (int)SpreadSheetCellTypes.CellTypeCurrency;
            cell.SetStyle(style);
        }

        internal void SetPercentStyle(Cell cell) {
            Style style            = cell.GetStyle();
            style.Number           = 10;
            cell.SetStyle(style);
        }

        internal void SetDateStyle(Cell cell, DateFormat format) {
            Style st               = cell.GetStyle();            
            // The numeric value of the DateFormat member is stored directly as the number format
            // index.
            st.Number           = (int) format;
            cell.SetStyle(st);
        }

        internal void SetTimeStyle(Cell cell, TimeFormat format) {
            Style style            = cell.GetStyle();
            style.Number           = (int) format;
            cell.SetStyle(style);
        }

        internal void SetHorizontalAllignment(Worksheet sheet, int row, int column, HorizontalOrientation orientation) {
            Cell cell = sheet.Cells[row, column];
            Style style = cell.GetStyle();
            // Any orientation other than Left or Right gives Center.
            if (orientation == HorizontalOrientation.Left) style.HorizontalAlignment = TextAlignmentType.Left;
            else if (orientation == HorizontalOrientation.Right) style.HorizontalAlignment = TextAlignmentType.Right;
            else style.HorizontalAlignment = TextAlignmentType.Center;
            cell.SetStyle(style);
        }

        internal void SetHorizontalAlignment(Worksheet sheet, int row, int column, TextAlignmentType  orientation) {
            Cell cell = sheet.Cells[row, column];
            Style style = cell.GetStyle();
            style.HorizontalAlignment = orientation;
                
            cell.SetStyle(style);
        }

        internal void SetVerticalAlignment(Worksheet sheet, int row, int column, TextAlignmentType orientation) {
            Cell   cell       = sheet.Cells[row, column];
            Style  style      = cell.GetStyle();
            style.VerticalAlignment = orientation;
            cell.SetStyle(style);
        }

        internal void SetBackgroundColor(Worksheet sheet, int row, int column, Color background) {
            Cell cell = sheet.Cells[row, column];
            Style style            = cell.GetStyle();            
            // Dark fills get white text. GetBrightness is (max + min) / 2 of the RGB channels, so
            // Navy (0, 0, 128) gives about 0.25. Light fills leave the font color as it was,
            // including a white one set earlier.
            if (background.GetBrightness() < 0.5) style.Font.Color = Color.White;
            style.Pattern = BackgroundType.Solid;
            style.ForegroundColor  = background;
            cell.SetStyle(style);
        }

        internal void SetForegroundColor(Worksheet sheet, int row, int column, Color foreground) {   
            Cell cell = sheet.Cells[row, column];
            Style style            = cell.GetStyle();            
            style.Font.Color       = foreground;
            cell.SetStyle(style);
        }

        internal void SetFontHeight(Worksheet sheet, int row, int column, int height) {            
            Cell cell = sheet.Cells[row, column];
            Style style            = cell.GetStyle();           
            // Changes the font size in points, not the row height.
            style.Font.Size        = height;
            cell.SetStyle(style);
        }

        internal void SetBorders(Worksheet sheet, int row, int column, bool left, bool top, bool right, bool bottom) {            
            Cell  cell = sheet.Cells[row, column];
            Style s    = cell.GetStyle();            
            ApplyBorders(ref s, left, top, right, bottom);
            cell.SetStyle(s);
        }

        internal void ApplyBorders(ref Style style, bool left, bool top, bool right, bool bottom) {
            // true draws a medium line; false removes any existing border on that side.
            style.Borders[BorderType.LeftBorder  ].LineStyle = (left  ? CellBorderType.Medium : CellBorderType.None);
            style.Borders[BorderType.TopBorder   ].LineStyle = (top   ? CellBorderType.Medium : CellBorderType.None);
            style.Borders[BorderType.RightBorder ].LineStyle = (right ? CellBorderType.Medium : CellBorderType.None);
            style.Borders[BorderType.BottomBorder].LineStyle = (bottom? CellBorderType.Medium : CellBorderType.None);            
        }

        
        /// <summary>
        /// Sets the width of a column, ignoring values outside 0 to 255      
        /// </summary>  
        internal void SetColumnsWidth(Worksheet sheet, int columnNumber, double width) {
            // Widths below 0 or above 255 are dropped silently, while 0 and 255 themselves are
            // applied.
            if (width  < 0 || width > 255) {
                //no need to do this, in case of weirdness default will be set anyways 
            } else 
                sheet.Cells.SetColumnWidth(columnNumber, width);    
        }

        /// <summary>
        /// Sets the height of a row    
        /// </summary>
        internal void SetRowHeight(Worksheet sheet, int rowNumber, double height) {            
            sheet.Cells.SetRowHeight(rowNumber, height);            
        }

        /// <summary>
        /// Freezes a table in one direction (eg top header)
        /// </summary>
        internal void FreezeHeader(Worksheet sheet, int columns, int rows) {            
            sheet.FreezePanes(rows, columns, rows, columns);
        }

        internal void FreezeHeader(Worksheet sheet, int startColumn, int columns, int startRow, int rows) {            
            sheet.FreezePanes(startRow, startColumn, rows, columns);
        }

        /// <summary>
        /// Gets a column auto fitting function to format the document properly      
        /// </summary>  
        internal void AutoFitColumn(Worksheet worksheet, int columnNumber) {
            worksheet.AutoFitColumn(columnNumber);
        }

        /// <summary>
        /// Gets a row auto fitting function to format the document properly    
        /// </summary>
        internal void AutoFitRow(Worksheet worksheet, int rowNumber) {
            worksheet.AutoFitRow(rowNumber);
        }

         /// <summary>
        /// Write String Cell without special attributes
        /// </summary>
        internal void WriteStringCell(  Worksheet worksheet, string term, int row,int column ) {
             WriteStringCell( worksheet,  term,  row,  column,false, false, false);
        }

        /// <summary>
        /// Write String Cell with the given text attributes
        /// </summary>
        internal void WriteStringCell(  Worksheet worksheet, string term, int row,int column,
                                        bool bold, bool italic, bool strikeout) 
        {
            Cell cell = worksheet.Cells[row, column];
            cell.PutValue(term);
            // The base style resets bold, italic and strikeout, so the text flags have to be
            // applied after it.
            SetBaseStyle(cell);
            SetTextStyle(cell, bold, italic, strikeout);
        }


        /// <summary>
        /// Writes an block text cell
        /// </summary>
        internal void WriteTextBlockCell(Worksheet worksheet, string term, int row,int column ) {
            WriteTextBlockCell( worksheet,  term,  row,  column,false, false, false);
        }


        /// <summary>
        /// Writes an block text cell into a work sheet 
        /// </summary>
        /// <param name="term"> the text for this cell </param>
        /// <param name="row"> the row of this cell </param>
        /// <param name="column"> the column of this cell </param>
        /// <param name="bold"> true if entry should be bold</param>
        /// <param name="italic"> true if entry should be italic</param>
        /// <param name="strikeout"> true if entry should strike out </param>
        internal void WriteTextBlockCell(Worksheet worksheet, string term, int row, int column,
                                         bool bold, bool italic, bool strikeout) {
            Cell cell = worksheet.Cells[row, column];
            cell.PutValue(term);
            // SetBlockTextStyle applies the base style again before turning on wrapping, and the
            // text flags come last so they survive that reset.
            SetBaseStyle(cell);
            SetBlockTextStyle(cell);
            SetTextStyle(cell, bold, italic, strikeout);
        }

        /// <summary>
        /// Writes an integer cell
        /// </summary>
        internal void WriteIntegerCell(Worksheet worksheet, int value, int row, int column) {
            WriteIntegerCell(worksheet, value, row, column, false, false, false);
        }

        /// <summary>
        /// Writes an integer cell into a work sheet 
        /// </summary>
        /// <param name="value"> the integer value for this cell </param>
        /// <param name="row"> the row of this cell </param>
        /// <param name="column"> the column of this cell </param>
        /// <param name="bold"> true if entry should be bold</param>
        /// <param name="italic"> true if entry should be italic</param>
        /// <param name="strikeout"> true if entry should strike out </param>
        internal void WriteIntegerCell(Worksheet worksheet, int value, int row, int column,
                                        bool bold, bool italic, bool strikeout) {
            Cell cell = worksheet.Cells[row, column];
            cell.PutValue(value);
            SetBaseStyle(cell);
            SetNumberStyle(cell);
            SetTextStyle(cell, bold, italic, strikeout);

        }

        /// <summary>
        /// Writes percent cell
        /// </summary>
        internal void WritePercentCell(Worksheet worksheet, double percent, int row, int column) {
            WritePercentCell(worksheet, percent, row, column, false, false, false);
        }

        /// <summary>
        /// Writes a cell that is formatted as percent
        /// </summary>
        /// <param name="percent"> the value for this cell </param>
        /// <param name="row"> the row of this cell </param>
        /// <param name="column"> the column of this cell </param>
        /// <param name="bold"> true if entry should be bold</param>
        /// <param name="italic"> true if entry should be italic</param>
        /// <param name="strikeout"> true if entry should strike out </param>
        internal void WritePercentCell(Worksheet worksheet, double percent, int row, int column,
                                      bool bold, bool italic, bool strikeout) {
            Cell cell = worksheet.Cells[row, column];
            cell.PutValue(percent);
            SetBaseStyle(cell);
            // Percent formats multiply by 100 for display, so pass a fraction: 0.25 shows as
            // 25.00%.
            SetPercentStyle(cell);
            SetTextStyle(cell, bold, italic, strikeout);
        }

        /// <summary>
        ///   Writes a cell that contains a date object 
        /// </summary>
        internal void WriteDateCell(Worksheet worksheet, System.DateTime date, int row, int column) {
            WriteDateCell(worksheet, date, row, column, false, false, false);
        }

        /// <summary>
        ///  Writes a cell that contains a date object, formatted with the default date format
        /// </summary>
        internal void WriteDateCell(Worksheet worksheet, System.DateTime date, int row, int column,
                                    bool bold, bool italic, bool strikeout) {

            Cell cell = worksheet.Cells[row, column];
            cell.PutValue(date);
            SetBaseStyle(cell);
            // The value goes in as a DateTime, and the format index comes from DateFormat.Default.
            SetDateStyle(cell, DateFormat.Default);
            SetTextStyle(cell, bold, italic, strikeout);
        }

    }
}
