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
        /// Exactly 14 to 17, the built-in date format indices that SetDateStyle stores.
        /// </summary>
        Default = 14,
        Short = 15,
        DayMonth = 16,
        MonthDay = 17
    }

    public enum TimeFormat
    {
        /// <summary>
        /// Values continue from DateFormat at 18 to 22, so the two enums never overlap.
        /// </summary>
        HalfDay = 18,
        HalfDaySeconds = 19,
        FullDay = 20,
        FullDaySeconds = 21,
        DateTime = 22,
    }
}
