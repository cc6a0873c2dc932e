/*
 * Declares shared spreadsheet cell type codes, a one-string cell holder and horizontal alignment
 * values.
 */
using Aspose.Cells;
using Aspose.Words;
using Aspose.Words.Drawing;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    #region shared misc

    // string cell content

    public enum SpreadSheetCellTypes
    {
        /// <summary>
        /// Values are explicit and non-contiguous, so a member's position in the list does not give
        /// its number.
        /// </summary>
        CellTypeString = 0,
        CellTypeInteger = 1,
        CellTypeFloat = 4,
        CellTypeDate = 15,
        CellTypeCurrency = 6,
        CellTypePercentage = 9
    }

    /// <summary>
    /// Being a struct, a default instance has null content.
    /// </summary>
    public struct RENVETIXStringCell
    {
        public string content;
    }

    // horizontal orientation of cells ins spread sheet

    public enum HorizontalOrientation
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    #endregion shared misc
}
