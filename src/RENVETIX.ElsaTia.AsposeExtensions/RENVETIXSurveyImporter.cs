using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aspose.Cells;
using System.IO;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    /// <summary>
    /// Header prefixes map to these roles. COMMENT is never assigned from a header, so only CODE
    /// columns reach the paragraph branch.
    /// </summary>
    public enum CellType { IGNORE, PDNAME, PDAUTHOR, PDDATE, PDCOMMENT, DICHOFAMILY, FIELDCELLFAMILY, MULTIFAMILY, COMMENT, CODE };
    /// <summary>
    /// The RENVETIXSurveyImporter takes the information from an Excel export of a qualitative survey and turns it into useful 
    /// RENVETIX-tagged html and xml files that the ATLAS.ti import wizard can handle.
    /// </summary>
    public class RENVETIXSurveyImporter : RENVETIXLightCellsImporter
    {


        /// <summary>
        /// Some counters for the roll-up report
        /// </summary>
        private int CellCount = 0;
        private int FormulaCount = 0;
        private int StringCount = 0;

        private Dictionary<string, RENVETIXComment> Comments;

        /// <summary>
        /// The length of the row is fixed by the length of the longest row in the sheet
        /// </summary>
        private int RowLength;

        /// <summary>
        /// We need to keep track of the current row, since different cells could be processed
        /// out of order (unlikely, but possible)
        /// </summary>
        private int CurrentRow;

        /// <summary>
        /// Indicates if a row is valid for processing
        /// </summary>
        private bool IsValidRow;

        /// <summary>
        /// Set up a blank array for our header cells
        /// </summary>
        private Dictionary<int,RENVETIXHeaderCell> Headers;


        /// <summary>
        /// The temporary output directory
        /// </summary>
        private String Outdir;

        /// <summary>
        /// We need a primary document to encode the contents of a given row
        /// </summary>
        private RENVETIXPrimaryDocument CurrentPD;

        /// <summary>
        /// Let's set up a Row counter, see if it's worth my salt
        /// </summary>
        private RENVETIXExcelRowCounter RowCounter;
        
        private StringBuilder stringBuilder;

        /// <summary>
        /// Construct an object that returns an XML file in the style of RENVETIX
        /// </summary>
        /// <param name="callback">an IConverterCallback object that can inform our UI</param>
        public RENVETIXSurveyImporter(IConverterCallback callback)
            : base(callback)
        {

            CellCount = 0;
            FormulaCount = 0;
            StringCount = 0;
            CurrentRow = 0;
            RowLength = 0;
            application = null;
            applicationVersion = null;
            IsValidRow = false;
            CurrentPD = new RENVETIXPrimaryDocument(callback);
            // Assembly metadata is set once here. Clear does not reset these fields, so they hold
            // for every case.
            GetAssemblyMetadata(ref CurrentPD.assemblyName, ref CurrentPD.assemblyVersion);
            CurrentPD.Name = "" + 1;
            Comments = new Dictionary<string,RENVETIXComment>();
            Headers = new Dictionary<int,RENVETIXHeaderCell>();
            CsvEncoding = Encoding.Default;
            EncodingIsSet = false;
            stringBuilder = new StringBuilder();
        }

        /// <summary>
        /// Perform the conversion of the file, using Aspose, a simple data extraction mechanism
        /// </summary>
        /// <param name="infile">The fully qualified name of a file (Excel or CSV)</param>
        /// <param name="outDir">A fully qualified path name to a directory</param>
        public void Convert(string infile, string outDir, char separator)
        {
            setDocumentName(infile);
            infile = prepareForImport(infile,outDir,separator);

            CurrentPD.documentName = documentName;
            CurrentPD.application = application;
            CurrentPD.applicationVersion = applicationVersion;
            RowCounter = new RENVETIXExcelRowCounter(CallbackReceiver);
            Outdir = outDir;
            LoadOptions loadOptions = new LoadOptions();
            if (Password != null)
            {
                RowCounter.Password = Password;
                loadOptions.Password = Password;
            }
            // The workbook is counted in a first pass, and conversion stops if that fails, for
            // example when a password is wrong.
            if (!this.RowCounter.Count(infile,true)) return;
            // While the workbook loads, Aspose streams every row and cell through this handler.
            // All conversion happens inside the constructor call below.
            loadOptions.LightCellsDataHandler = this;
            Workbook workbook = null;
            try
            {
                 workbook = new Workbook(infile, loadOptions);
            }
            catch(CellsException ce)
            {
                // The password-required message is reported as PROTECTED, any other Aspose cell
                // error as ASSETERROR with its message, as the row counter does.
                if (ce.Message == "Please provide password for the Workbook file." && CallbackReceiver != null)
                {
                    CallbackReceiver.Exception(Exceptions.PROTECTED);
                }
                else if (CallbackReceiver != null)
                    CallbackReceiver.Exception(Exceptions.ASSETERROR, ce.Message);
                return;
            }
     
            // StartRow exports only the previous row, so the last data row has to be exported
            // here, after loading finishes.
            if (CurrentRow > 0 && IsValidRow) CurrentPD.Export(Outdir);
            if (CallbackReceiver != null)
                CallbackReceiver.Status((int)ReturnCodes.COMPLETED);
        }

        public int GetCellCount { get { return CellCount; } }
        public int GetFormulaCount { get { return FormulaCount; } }
        public int GetStringCount { get { return StringCount; } }
         
        /// <summary>
        /// Overrideables from our LightCellsDataHandler
        /// We do not actually work with the entire sheet, 
        /// but we want to get an idea of overall complexity
        /// </summary>
        public override bool StartSheet(Worksheet sheet)
        {
            return true;
        }

        /// <summary>
        /// A row consists of a variety of objects - each cell can turn into
        /// a paragraph of text, a code or part of a family.
        /// </summary>
        /// <param name="rowIndex">What row of the buffer to process</param>
        /// <returns></returns>
        public override bool StartRow(int rowIndex)
        {         
            // Row 0 is the header and is never exported. A data row with no non-blank cell is
            // skipped too.
            if (CurrentRow > 0 && IsValidRow) CurrentPD.Export(Outdir);
            CurrentRow = rowIndex;
            IsValidRow = false;
            CurrentPD.Clear();
            // Each case is named by its row index unless a "!" column gives a name.
            CurrentPD.Name = "case " + CurrentRow;
            // Every case belongs to this family, so a document group always exists.
            CurrentPD.CreateFamily("Imported Survey Data", null);
            if (CallbackReceiver != null) CallbackReceiver.Done(1);
            return true;
        }

        public override bool ProcessRow(Row row)
        {
            return true;
        }

        public override bool StartCell(int column)
        {
            return true;
        }

        public override bool ProcessCell(Cell cell)
        {

            // In the header row every cell counts towards the row length.
            if (CurrentRow == 0)
            {   
                ++RowLength;
            }
            else if (!IsValidRow)
            {
                // A row becomes exportable once any cell holds a non-blank string, a number or a
                // date.
                switch (cell.Type)
                {
                    case CellValueType.IsString:
                        if (cell.StringValue.Trim().Length > 0) IsValidRow = true;
                        break;
                    case CellValueType.IsNumeric:
                        IsValidRow = true;
                        break;
                    case CellValueType.IsDateTime:
                        IsValidRow = true;
                        break;
                    default:
                        break;
                }            

            }
            string dateText = string.Empty;
            ++CellCount;
            if (cell.IsFormula)
                ++FormulaCount;
            if (cell.Type == CellValueType.IsString)
                ++StringCount;

            // Looking at header columns - the first character gives the column type:
            // null or empty column, or "<" = IGNORE
            // "!" document name, "^" author, "&" date, "~" document comment
            // "." dichotomous family, ":" field family, "#" multiple families
            // anything else is a code
            if (CurrentRow == 0)
            {
                // Only string and numeric header cells define a column. Cells in columns without a
                // header are skipped later.
                if (cell.Type == CellValueType.IsString || cell.Type == CellValueType.IsNumeric)
                {

                    String line = CheckCharacters(cell.StringValue);
                    Headers[cell.Column] = new RENVETIXHeaderCell();
                    // This skips the one-character role prefix. Code columns have no prefix, so
                    // nothing is skipped.
                    int trimStart = 1;

                    if (line == null || line.Length == 0 || line.StartsWith("<"))
                        Headers[cell.Column].Type = CellType.IGNORE;
                    else if (line.StartsWith("!"))
                        Headers[cell.Column].Type = CellType.PDNAME;
                    else if (line.StartsWith("^"))
                        Headers[cell.Column].Type = CellType.PDAUTHOR;
                    else if (line.StartsWith("&"))
                        Headers[cell.Column].Type = CellType.PDDATE;
                    else if (line.StartsWith("~"))
                        Headers[cell.Column].Type = CellType.PDCOMMENT;
                    else if (line.StartsWith("."))
                        Headers[cell.Column].Type = CellType.DICHOFAMILY;
                    else if (line.StartsWith(":"))
                        Headers[cell.Column].Type = CellType.FIELDCELLFAMILY;
                    else if (line.StartsWith("#"))
                        Headers[cell.Column].Type = CellType.MULTIFAMILY;
                    else
                    {
                        Headers[cell.Column].Type = CellType.CODE;
                        trimStart = 0;
                    }
                    // Look for a comment descriptor (::) and comment (String)
                    int commentid;
                    commentid = line.IndexOf("::");
                    // The "::" must come after the prefix. For example, ":Gender::Respondent sex"
                    // gives the title "Gender" and the comment "Respondent sex". With "::" at the
                    // very start, the whole text after the prefix becomes the title.
                    if ( commentid > -1 && commentid > trimStart)
                    {
                        Headers[cell.Column].Title = line.Substring(trimStart, commentid - trimStart);
                        commentid += 2;
                        if (line.Length > 0 && commentid <= line.Length)
                        {
                            String comline = line.Substring(commentid, line.Length - commentid);
                            // Since this is a comment header, originally one could leave it out, but it requires a "::"
                            // so I changed it.
                            if (comline.Length > 0)
                            {
                                Headers[cell.Column].Comment = comline;
                                if (!Comments.ContainsKey(comline))
                                    Comments.Add(comline, CreateComment(comline));
                            }
                        }
                        
                    }
                    else if (line.Length > 0 && trimStart <= line.Length)
                    {
                        Headers[cell.Column].Title = line.Substring(trimStart, line.Length - trimStart);
                    }
                }

            }
            // Otherwise, we will produce quotations and codes
            if (CurrentRow > 0)
            {
                // Line breaks were replaced with spaces by this point, so cell text reaches Append
                // as a single line.
                string processLine = CheckCharacters(cell.StringValue);
                string trimmed = processLine.Trim();
                if (Headers.ContainsKey(cell.Column) && trimmed.Length > 0)
                {              
                    RENVETIXHeaderCell header = Headers[cell.Column];
                    switch (header.Type)
                    {
                        case CellType.IGNORE:
                            break;
                        case CellType.PDNAME:
                            if (cell.Type == CellValueType.IsDateTime)
                            {
                                try
                                {
                                    CurrentPD.Name = cell.DateTimeValue.ToString();
                                }
                                catch (FormatException fe)
                                {
                                    Logger.LogError("exception occured " + fe.Message);
                                }
                            }
                            else
                                CurrentPD.Name = processLine;
                            break;
                        case CellType.PDAUTHOR:
                            CurrentPD.Author = processLine;
                            break;
                        case CellType.PDDATE:
                            if (cell.Type == CellValueType.IsDateTime)
                            {
                                try
                                {
                                    CurrentPD.Timestamp(cell.DateTimeValue.ToString());
                                }
                                catch (FormatException fe)
                                {
                                    Logger.LogError("exception occured " + fe.Message);
                                }                                
                            }
                            else
                                CurrentPD.Timestamp(processLine);
                            break;
                        case CellType.PDCOMMENT:
                            RENVETIXComment comment = GetComment(processLine);
                            if (comment != null)
                            {
                                CurrentPD.SetPDComment(comment);
                            }
                            break;
                        case CellType.DICHOFAMILY:
                            // The column's family is added only for "1", "yes" or "ja", in any
                            // letter case. Any other value leaves the case out of that family.
                            if (string.Equals(processLine, "1", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(cell.StringValue, "yes", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(cell.StringValue, "ja", StringComparison.OrdinalIgnoreCase))
                            {
                                RENVETIXComment comment1 = GetComment(header.Comment);
                                CurrentPD.CreateFamily(header.Title, comment1);
                            }
                            break;
                        case CellType.FIELDCELLFAMILY:
                            RENVETIXComment comment2 = GetComment(header.Comment);
                            // The family name is the title and value joined by "::". For example,
                            // title "Gender" with value "male" gives "Gender::male".
                            stringBuilder.Append(header.Title);
                            stringBuilder.Append("::");
                            stringBuilder.Append(processLine);
                            CurrentPD.CreateFamily(stringBuilder.ToString(), comment2);
                            stringBuilder.Clear();
                            break;
                        case CellType.MULTIFAMILY:
                            // Each comma-separated value becomes its own family. "a, b" yields
                            // "Title::a" and "Title::b", and an empty piece yields "Title::".
                            string[] subFamilies = cell.StringValue.Split(new char[] { ',' });
                            foreach (String subFamily in subFamilies)
                            {
                                RENVETIXComment comment3 = GetComment(header.Comment);
                                stringBuilder.Append(header.Title);
                                stringBuilder.Append("::");
                                stringBuilder.Append(subFamily.Trim());
                                CurrentPD.CreateFamily(stringBuilder.ToString(), comment3);
                                stringBuilder.Clear();
                            }
                            break;
                        case CellType.COMMENT:
                        case CellType.CODE:
                            if (cell.Type == CellValueType.IsDateTime)
                            {
                                try
                                {
                                    dateText = cell.DateTimeValue.ToString();
                                    RENVETIXComment comment4 = GetComment(header.Comment);
                                    CurrentPD.Append(header.Title,dateText,comment4 );
                                
                                }
                                catch (FormatException fe)
                                {
                                    Logger.LogError("exception occured " + fe.Message);
                                }                               
                            }
                            else
                            {
                                RENVETIXComment comment5 = GetComment(header.Comment);
                                CurrentPD.Append(header.Title, processLine, comment5);
                            }
                            // C++, generates codes.
                            break;
                    }
                }
            }
            // Returning false tells Aspose not to keep the cell, so the workbook is never held in
            // memory.
            return false;
        }

        private RENVETIXComment GetComment(String commentText)
        {

            RENVETIXComment comment = null;
            // Null or empty text means no comment. Any other text is mapped to exactly one comment
            // and one file per conversion.
            if (commentText != null && commentText.Length > 0)
            {
                if (Comments.ContainsKey(commentText))
                {
                    comment = Comments[commentText];
                }
                else
                {
                    comment = CreateComment(commentText);
                    Comments.Add(commentText, comment);
                }
            }

            return comment;
        }

        /// <summary>
        /// Create a RENVETIXComment - a file on disk tied to a bit of text
        /// </summary>
        /// <param name="commentText">The text to be saved</param>
        /// <returns></returns>
        private RENVETIXComment CreateComment(String commentText)
        {

            RENVETIXComment comment = new RENVETIXComment();
            comment.Comment = commentText;
            String commentName = Guid.NewGuid().ToString().ToUpper();
            comment.CommentId = commentName;
            String fileLoc = Path.Combine(Outdir, commentName + ".txt");
            comment.Fileloc = fileLoc;
            // The file is written at once, in UTF-8, under a new GUID name. Its path is what the
            // XML data source points to.
            File.WriteAllText(fileLoc, commentText, Encoding.UTF8);
            return comment;
        }

        /// <summary>
        /// Cheat a bit here - you can set this class to read a CSV file with a different encoding than
        /// it might autodetect. 
        /// </summary>
        /// <param name="e">An encoding, like System.Text.Encoding.Default, for example. Default is the default.</param>	
        public void SetEncoding(Encoding e)
        {
            // A chosen encoding is marked as set, so it is used instead of the default when a CSV
            // is read.
            CsvEncoding = e;
            EncodingIsSet = true;
        }

        private String CheckCharacters(string line)
        {
            int strLen = line.Length;
            StringBuilder clean = new StringBuilder(strLen);
            for (int i = 0; i < strLen; i++)
            {
                char curChar = line[i];
                // Every control character, including tab, CR and LF, becomes a space. The string
                // keeps its length, so character positions do not shift.
                if (curChar < ' ') curChar = ' ';
                clean.Append(curChar);
            }
            return clean.ToString();

        }


    }

}
