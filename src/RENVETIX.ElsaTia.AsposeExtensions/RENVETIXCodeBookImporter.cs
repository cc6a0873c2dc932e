/*
 * Reads a code book workbook through Aspose.Cells light-cells callbacks, building one
 * RENVETIXCodeListItem per row and later writing the list as XML. Import pre-counts rows, then
 * loads the workbook with this object as LightCellsDataHandler, so StartRow and ProcessCell run
 * inside the Workbook constructor and fill CurrentItem and the shared ItemList.
 */
using Aspose.Cells;
using System;
using System.Drawing;
using System.IO;
using System.Security;
using System.Text;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public class RENVETIXCodeBookImporter : RENVETIXItemImporter<RENVETIXCodeListItem>
    {

        RENVETIXExcelRowCounter RowCounter;
        Int32 FreezeRow;

        public RENVETIXCodeBookImporter(IConverterCallback callback) : base(callback) { }

        public bool Import(String name, String outDir, Char separator)
        {

            FreezeRow = -1;
            CurrentItem = null;
            OutDirectory = outDir;

            ItemList.Clear();

            String xmlFile = prepareForImport(name, outDir, separator);

            RowCounter = new RENVETIXExcelRowCounter(CallbackReceiver);
            if (!RowCounter.Count(xmlFile, false)) return false;

            LoadOptions lo = new LoadOptions();
            lo.LightCellsDataHandler = this;
            // The Workbook object is discarded, because all the work happens in the callbacks
            // while it loads; only CellsException is caught, so other exceptions reach the caller.
            try { Workbook book = new Workbook(xmlFile, lo); }
            catch (Aspose.Cells.CellsException e)
            {
                if (CallbackReceiver != null) CallbackReceiver.Exception(Exceptions.UNKNOWN_ERROR, e.Message);
                return false;
            }

            // Adds the last row's item, since no later StartRow call will add it.
            if (CurrentItem != null) ItemList.Add(CurrentItem);

            return true;

        }

        enum RENVETIXCodeBookCells { NAME = 0, COMMENT = 1, GROUP = 2 }

        public override bool StartRow(int rowIndex)
        {
            // Every row, blank or header rows included, closes the previous item and starts an
            // empty one, and Done(1) reports one row of progress.
            if (CurrentItem != null) ItemList.Add(CurrentItem);
            CurrentItem = new RENVETIXCodeListItem();
            if (CallbackReceiver != null) CallbackReceiver.Done(1);
            return true;
        }

        public override bool ProcessCell(Cell cell)
        {

            if (cell.DisplayStringValue != null)
            {

                // Column 0 is the name and column 1 the comment; every column from 2 onward falls
                // to default and adds a group.
                switch ((RENVETIXCodeBookCells)cell.Column)
                {

                    case RENVETIXCodeBookCells.NAME:

                        CurrentItem.CodeName = cell.DisplayStringValue;
                        String HTMLColor = (ColorTranslator.ToHtml(cell.GetStyle().Font.Color));

            
                        // Only an explicitly styled, unnamed colour is kept, so RGB 18,52,86 gives
                        // #123456, while a named colour such as Red is skipped.
                        if ((cell.IsStyleSet) &&
                            (!cell.GetStyle().Font.Color.IsNamedColor) &&
                            (HTMLColor.StartsWith("#")))
                        {
                            CurrentItem.CodeForegroundColor = HTMLColor;
                        }
                       
                        break;

                    case RENVETIXCodeBookCells.COMMENT:
                        CurrentItem.CodeComment = cell.DisplayStringValue;
                        break;

                    case RENVETIXCodeBookCells.GROUP:
                    default:
                        CurrentItem.addGroupName(cell.DisplayStringValue);
                        break;

                }
            }

            return true;
        }

        override protected void WriteToXML(String filename)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<xml>");
            sb.Append("<codes>");
            // Items from rows without a name return null from xmlString, which Append ignores, so
            // those rows are left out.
            foreach (RENVETIXCodeListItem listitem in ItemList) sb.Append(listitem.xmlString());
            sb.Append("</codes></xml>");
            System.IO.File.WriteAllText(filename, sb.ToString());
            sb.Clear();
        }

    }

}
