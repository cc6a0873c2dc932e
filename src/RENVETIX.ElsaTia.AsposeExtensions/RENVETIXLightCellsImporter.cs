/*
 * Prepares spreadsheet input for Aspose.Cells streaming loads and counts rows during such a load.
 * prepareForImport turns CSV and ODS files into new XLSX copies under outDir and returns the path
 * to load, leaving other files as they are. RENVETIXLightCellsImporter is a base whose
 * LightCellsDataHandler callbacks all return true until subclasses override them.
 * RENVETIXExcelRowCounter uses the same callbacks to count rows with data and to record each
 * sheet's frozen panes while its Count method loads the workbook.
 */
using System;
using System.IO;

using Aspose.Cells;

using System.Text;
using System.Collections.Generic;





namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Abstract base joining the converter base class with the Aspose.Cells light-cells callbacks;
    /// it keeps the CSV encoding choice that prepareForImport applies.
    /// </summary>
    public abstract class RENVETIXLightCellsImporter : GarsaNo, LightCellsDataHandler
    {
        
        protected Encoding CsvEncoding;
        /// <summary>
        /// While false, CsvEncoding is not passed to the CSV loader, and TxtLoadOptions keeps its
        /// own default encoding.
        /// </summary>
        protected bool EncodingIsSet;
        
        
        public RENVETIXLightCellsImporter() : base()
        {
            Initialize();
        }

        public RENVETIXLightCellsImporter(IConverterCallback callback) : base(callback)
        {
            Initialize();
        }

        /// <summary>
        /// Called by both constructors, so every instance starts with Encoding.Default and
        /// EncodingIsSet false.
        /// </summary>
        protected void Initialize()
        {
            CsvEncoding = Encoding.Default;
            EncodingIsSet = false;
        }


        /// <summary>
        /// Returns the path to load: for .csv or .ods, a new file inside outDir named from an
        /// upper-case GUID plus .xlsx; for any other extension, name unchanged. The extension is
        /// upper-cased first, so "Data.Csv" matches as well. The copies stay in outDir after the
        /// call.
        /// </summary>
        protected string prepareForImport(string name, string outDir, char separator)
        {
            string extension = Path.GetExtension(name).ToUpper();   // gibt die Extension inkl. .
            string currentName = name;
            switch (extension)
            {
                // if .csv use an other file name
                case ".CSV":
                    // separator splits the fields, for example ';' for semicolon-separated files.
                    TxtLoadOptions loadOptions = new TxtLoadOptions(LoadFormat.Csv);
                    loadOptions.Separator = separator;
                    if (EncodingIsSet)
                        loadOptions.Encoding = CsvEncoding;
                    string correctedName, localName;
                    correctedName = Guid.NewGuid().ToString().ToUpper() + ".xlsx";
                    localName = Path.Combine(outDir, correctedName);
                    Workbook atlasworkbook = new Workbook(currentName, loadOptions);
                    atlasworkbook.Save(localName, SaveFormat.Xlsx);
                    currentName = localName;
                    break;

                case ".ODS":
                    LoadOptions loadOptions1 = new LoadOptions();
                    string localName1;
                    localName1 = Guid.NewGuid().ToString().ToUpper() + ".xlsx";
                    string newFileName = Path.Combine(outDir, localName1);
                    Workbook odsworkbook = new Workbook(currentName, loadOptions1);
                    // Revisions are accepted before saving, so the XLSX copy holds the accepted
                    // content.
                    odsworkbook.AcceptAllRevisions();
                    odsworkbook.Save(newFileName, SaveFormat.Xlsx);
                    currentName = newFileName;
                    break;
            }

            return currentName;
        }

        /// <summary>
        /// Each default callback returns true, letting loading go on with that sheet, row or cell;
        /// subclasses override only the ones they need.
        /// </summary>
        public virtual bool StartSheet(Worksheet sheet) {
            return true;
        }

        public virtual bool StartRow(int rowIndex)
        {
            return true;
        }

        public virtual bool ProcessRow(Row row)
        {
            return true;
        }

        public virtual bool StartCell(int column)
        {
            return true;
        }

        public virtual bool ProcessCell(Cell cell)
        {
            return true;
        }
    }






    /// <summary>
    /// Holds the four values returned by Worksheet.GetFreezedPanes for one sheet.
    /// </summary>
    public struct Frozen
    {
        public int frozenRowStart;
        public int frozenColStart;
        public int frozenRowEnd;
        public int frozenColEnd;
    }


    /// <summary>
    /// Counts rows that hold data while Aspose.Cells loads a workbook, and records each sheet's
    /// frozen panes in load order.
    /// </summary>
    public class RENVETIXExcelRowCounter : LightCellsDataHandler
    {
        /// <summary>
        /// Adds up across every sheet and is not reset anywhere in this class, so it covers the
        /// whole workbook.
        /// </summary>
        public int RowCount;
        public string Password;
        
        public List<Frozen> frozenPanesInSheet;

        /// <summary>
        /// Set once the current row has been counted, so the remaining cells of that row add
        /// nothing.
        /// </summary>
        private bool IsValidRow;

        private IConverterCallback Callback;

        public RENVETIXExcelRowCounter(IConverterCallback c)
        {
            RowCount = 0;
            Callback = c;
            Password = null;
            frozenPanesInSheet = new List<Frozen>();
            Init();
        }

        /// <summary>
        /// Loads the Aspose license from the file named Aspose.Total.lic; the constructor calls it
        /// before any counting.
        /// </summary>
        public void Init()
        {
            Aspose.Cells.License license = new License();
            license.SetLicense("Aspose.Total.lic");
        }
        


        /// <summary>
        /// Loading the workbook with this object as handler is what calls StartSheet, StartRow and
        /// ProcessCell, so RowCount and frozenPanesInSheet are filled inside the Workbook
        /// constructor. Returns false after reporting a load failure through Callback.
        /// </summary>
        public bool Count(String infile, bool ignoreHeader = true)
        {
            LoadOptions myoptions = new LoadOptions();
            myoptions.LightCellsDataHandler = this;
            if (Password != null)
                myoptions.Password = Password;

            Workbook myworkbook = null;
            try
            {
                myworkbook = new Workbook(infile, myoptions);
            }
            catch (CellsException pe)
            {
                // A missing password is recognized only by the exact message text; any other
                // CellsException is passed on as ASSETERROR with its message.
                if (Callback != null) {
                    // despite the exception type protected, there is no exception code
                    if (pe.Message == "Please provide password for the Workbook file.")
                        Callback.Exception(Exceptions.PROTECTED);
                    else
                        Callback.Exception(Exceptions.ASSETERROR, pe.Message);
                }
                return false;
            }

            // The progress maximum is set only when more than one row was counted: 11 rows give 10
            // when the header is ignored and 11 otherwise, and a single row sets nothing.
            if (RowCount > 1 && Callback != null)
            {
                // but skip the header
                if (ignoreHeader)
                    Callback.SetMaxProgress(RowCount - 1);
                else
                    Callback.SetMaxProgress(RowCount);
            }
            return true;
        }


		// each time we start a new row, reset the validity of the row
        public bool StartRow(int rowIndex)
        {
            IsValidRow = false;
            return true;
        }

        /// <summary>
        /// Appends one Frozen entry per sheet in load order, so entry n belongs to the n-th loaded
        /// sheet.
        /// </summary>
        public bool StartSheet(Worksheet sheet)
        {
            int frozenRowStart, frozenColStart, frozenRowEnd, frozenColEnd;
            sheet.GetFreezedPanes(out frozenRowStart, out frozenColStart, out frozenRowEnd, out frozenColEnd);
            Frozen newFrozen;
            newFrozen.frozenRowStart = frozenRowStart;
            newFrozen.frozenColStart = frozenColStart;
            newFrozen.frozenRowEnd = frozenRowEnd;
            newFrozen.frozenColEnd = frozenColEnd;
            frozenPanesInSheet.Add(newFrozen);

            return true;
        }

        public bool ProcessRow(Row row)
        {
            return true;
        }

        public bool StartCell(int column)
        {
            return true;
        }

        // on processing cell, if the cell is valid and as such the row, 
        // we count the row
        public bool ProcessCell(Cell cell)
        {
            // A row counts once, at its first cell that is numeric, a date, or a string with
            // non-whitespace text. Rows holding only empty cells, whitespace strings or other
            // types such as booleans are never counted. Example: cells "  ", 5 and "x" add one.
            if (!IsValidRow)
            {
                switch (cell.Type) 
                {
                    case CellValueType.IsString:
                        if (cell.StringValue.Trim().Length > 0)
                        {
                            IsValidRow = true;
                            RowCount++;
                        }
                        break;

                    case CellValueType.IsNumeric:
                        IsValidRow = true;
                        RowCount++;
                        break;

                    case CellValueType.IsDateTime:
                        IsValidRow = true;
                        RowCount++;
                        break; 
                }
            }
            return true;
        }
    }
}
