// Stand-in for Aspose.Cells (see Workbook.cs): a cell, its style and its rich text runs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using NPOI.SS.UserModel;

namespace Aspose.Cells
{
    /// <summary>
    /// This stub has no IsError or IsUnknown, unlike Aspose's CellValueType, so a cell read from a
    /// file with an error in it has no value and reports IsNull.
    /// </summary>
    public enum CellValueType { IsBool, IsDateTime, IsNull, IsNumeric, IsString }
    public enum TextAlignmentType { General, Left, Center, Right, Top, Bottom }
    public enum BorderType { LeftBorder, TopBorder, RightBorder, BottomBorder }
    public enum CellBorderType { None, Thin, Medium, Dashed, Dotted, Thick, Double }
    public enum BackgroundType { None, Solid }
    public enum TextStrikeType { None, Single, Double }
    public enum FontUnderlineType
    {
        None, Single, Double, Accounting, DoubleAccounting, Dash, DashDotDotHeavy, DashDotHeavy, DashedHeavy, DashLong,
        DashLongHeavy, DotDash, DotDotDash, Dotted, DottedHeavy, Heavy, Wave, WavyDouble, WavyHeavy, Words
    }

    public class Cell
    {
        private object value;
        private Style style;
        internal List<FontSetting> Runs = new List<FontSetting>();
        internal string Formula;

        internal Cell(Worksheet sheet, int row, int column)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
        }

        internal Worksheet Sheet { get; }
        public int Row { get; internal set; }
        public int Column { get; internal set; }
        internal object Value => value;
        public bool IsFormula => Formula != null;
        public bool IsStyleSet => style != null;

        public CellValueType Type
        {
            get
            {
                switch (value)
                {
                    case null: return CellValueType.IsNull;
                    case string _: return CellValueType.IsString;
                    case bool _: return CellValueType.IsBool;
                    case DateTime _: return CellValueType.IsDateTime;
                    default: return GetStyle().IsDateFormat ? CellValueType.IsDateTime : CellValueType.IsNumeric;
                }
            }
        }

        public bool BoolValue => value is bool b && b;
        public DateTime DateTimeValue => value is DateTime t ? t : value is double d ? DateUtil.GetJavaDate(d) : DateTime.MinValue;

        /// <summary>The value as text: numbers in general form, dates as their format shows them.</summary>
        public string StringValue
        {
            get
            {
                if (value is double d && Type == CellValueType.IsNumeric)
                    return d.ToString("G15", CultureInfo.InvariantCulture);
                return DisplayStringValue;
            }
        }

        /// <summary>The value as its number format shows it.</summary>
        public string DisplayStringValue
        {
            get
            {
                var style = GetStyle();
                switch (value)
                {
                    case null: return string.Empty;
                    case string s: return s;
                    case bool b: return b ? "TRUE" : "FALSE";
                    case DateTime t:
                        return new DataFormatter(CultureInfo.InvariantCulture).FormatRawCellContents(DateUtil.GetExcelDate(t), style.IsDateFormat ? style.FormatIndex : 14, style.IsDateFormat ? style.FormatString : "m/d/yy");
                    default:
                        return new DataFormatter(CultureInfo.InvariantCulture).FormatRawCellContents((double)value, style.FormatIndex, style.FormatString);
                }
            }
        }

        public Style GetStyle() => (style ?? Sheet.Workbook.DefaultStyle).Clone();

        public void SetStyle(Style style) => this.style = style.Clone();

        public void SetStyle(Style style, StyleFlag flag)
        {
            var merged = GetStyle();
            if (flag.NumberFormat)
            {
                merged.Number = style.Number;
                merged.Custom = style.Custom;
            }
            this.style = merged;
        }

        public void PutValue(string text)
        {
            if (text != null && text.Length > 32767 && Sheet.Workbook.Settings.CheckExcelRestriction)
                throw new CellsException("The text is longer than the 32767 characters that a cell can hold.");
            Set(text);
        }

        public void PutValue(int number) => Set((double)number);
        public void PutValue(double number) => Set(number);
        public void PutValue(DateTime date) => Set(date);
        /// <summary>
        /// This overload is internal in this stub, while Aspose's PutValue(bool) is public.
        /// </summary>
        internal void PutValue(bool flag) => Set(flag);

        private void Set(object newValue)
        {
            value = newValue;
            Runs.Clear();
        }

        /// <summary>A run of the text whose font is changed apart from the cell's.</summary>
        public FontSetting Characters(int startIndex, int length)
        {
            var run = new FontSetting(startIndex, length, GetStyle().Font.Clone());
            Runs.Add(run);
            return run;
        }
    }

    public class FontSetting
    {
        internal FontSetting(int startIndex, int length, Font font)
        {
            StartIndex = startIndex;
            Length = length;
            Font = font;
        }

        public int StartIndex { get; }
        public int Length { get; }
        public Font Font { get; }
    }

    public class Font
    {
        public string Name { get; set; } = "Calibri";
        public int Size { get; set; } = 11;
        /// <summary>Color.Empty is the automatic colour.</summary>
        public Color Color { get; set; } = Color.Empty;
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public FontUnderlineType Underline { get; set; }
        public TextStrikeType StrikeType { get; set; }

        public bool IsStrikeout
        {
            get { return StrikeType != TextStrikeType.None; }
            set { StrikeType = value ? (StrikeType == TextStrikeType.None ? TextStrikeType.Single : StrikeType) : TextStrikeType.None; }
        }

        internal Font Clone() => (Font)MemberwiseClone();
        internal string Key => $"{Name}|{Size}|{Color.ToArgb()}|{Color.IsEmpty}|{IsBold}|{IsItalic}|{Underline}|{StrikeType}";
    }

    public class Border
    {
        public CellBorderType LineStyle { get; set; }
    }

    public class BorderCollection
    {
        private readonly Border[] borders = { new Border(), new Border(), new Border(), new Border() };
        public Border this[BorderType type] => borders[(int)type];

        internal BorderCollection Clone()
        {
            var copy = new BorderCollection();
            for (int i = 0; i < borders.Length; i++)
                copy.borders[i].LineStyle = borders[i].LineStyle;
            return copy;
        }
    }

    /// <summary>
    /// Only the number format flag exists in this stub. Aspose's StyleFlag also has flags for font,
    /// borders, alignment, fill and more, and SetStyle applies each one that is set, whereas
    /// SetStyle here copies only Number and Custom.
    /// </summary>
    public class StyleFlag
    {
        public bool NumberFormat { get; set; }
    }

    public class CellsFactory
    {
        public Style CreateStyle() => new Style();
    }

    public class Style
    {
        public Font Font { get; private set; } = new Font();
        public TextAlignmentType HorizontalAlignment { get; set; } = TextAlignmentType.General;
        public TextAlignmentType VerticalAlignment { get; set; } = TextAlignmentType.Bottom;
        public BorderCollection Borders { get; private set; } = new BorderCollection();
        /// <summary>The fill colour when Pattern is Solid.</summary>
        public Color ForegroundColor { get; set; } = Color.Empty;
        public BackgroundType Pattern { get; set; }
        public bool IsTextWrapped { get; set; }
        /// <summary>A built-in number format index.</summary>
        public int Number { get; set; }
        /// <summary>A number format of its own; when not empty it wins over Number.</summary>
        public string Custom { get; set; } = string.Empty;

        internal int FormatIndex => Custom.Length > 0 ? 164 : Number;
        internal string FormatString => Custom.Length > 0 ? Custom : BuiltinFormats.GetBuiltinFormat((short)Number) ?? "General";
        internal bool IsDateFormat => DateUtil.IsADateFormat(FormatIndex, FormatString);

        internal Style Clone()
        {
            var copy = (Style)MemberwiseClone();
            copy.Font = Font.Clone();
            copy.Borders = Borders.Clone();
            return copy;
        }

        internal string Key => string.Join("|", Font.Key, HorizontalAlignment, VerticalAlignment, ForegroundColor.ToArgb(), ForegroundColor.IsEmpty, Pattern, IsTextWrapped, Number, Custom,
            Borders[BorderType.LeftBorder].LineStyle, Borders[BorderType.TopBorder].LineStyle, Borders[BorderType.RightBorder].LineStyle, Borders[BorderType.BottomBorder].LineStyle);
    }
}
