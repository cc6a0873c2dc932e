using Aspose.Cells;
using Aspose.Words;
using Aspose.Words.Drawing;
using System;
using System.Drawing;
using DrawingImage = System.Drawing.Image; // beware: can get confused with Aspose.Words.Drawing
using SysImage = System.Drawing.Image;

namespace RENVETIX.ElsaTia.AsposeExtensions
{
    public enum RENVETIXDocFormats
    {
        /// <summary>
        /// Numbered implicitly from 0 in declaration order, so reordering changes any stored
        /// values.
        /// </summary>
        REPORTDOC,
        REPORTDOCX,
        REPORTPDF,
        REPORTOPENOFFICE,
        REPORTHTML
    }

    public enum DateFormat
    {
        /// <summary>
        /// OR with 0 leaves each value unchanged, so these are exactly 14 to 17.
        /// </summary>
        Default = 14 | 0,
        Short = 15 | 0,
        DayMonth = 16 | 0,
        MonthDay = 17 | 0
    }

    public enum TimeFormat
    {
        /// <summary>
        /// Values continue from DateFormat at 18 to 22, so the two enums never overlap.
        /// </summary>
        HalfDay = 18 | 0,
        HalfDaySeconds = 19 | 0,
        FullDay = 20 | 0,
        FullDaySeconds = 21 | 0,
        DateTime = 22 | 0,
    }
}
