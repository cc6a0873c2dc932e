using Aspose.Cells;
using Aspose.Words;
using Aspose.Words.Drawing;


namespace RENVETIX.ElsaTia.AsposeExtensions
{
    // misc params
    // names: spread sheet standard formatting setups

    public enum SpreadSheetFormats
    {
        /// <summary>
        /// No explicit values, so members number from 0 in declaration order, and inserting or
        /// reordering members shifts them.
        /// </summary>
        EXCELXML,
        EXCEL,
        CSV,
        OPENOFFICE
    }
}
