// Stand-in for Aspose.Cells (see Workbook.cs): reads and writes delimited text (CSV).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Aspose.Cells
{
    internal static class DelimitedText
    {
        /// <summary>
        /// One sheet: a row a record. Quoted fields may hold separators, doubled quotes and line
        /// breaks; a field that parses as a number is a number.
        /// </summary>
        public static void Read(Workbook workbook, string file, char separator, Encoding encoding)
        {
            var sheet = workbook.Worksheets[workbook.Worksheets.Add(Path.GetFileNameWithoutExtension(file))];
            string text;
            using (var reader = new StreamReader(file, encoding ?? new UTF8Encoding(false), true))
                text = reader.ReadToEnd();
            int row = 0, column = 0, i = 0;
            var field = new StringBuilder();
            bool quoted = false, wasQuoted = false;
            while (i <= text.Length)
            {
                char c = i < text.Length ? text[i] : '\n';
                quoted &= i < text.Length;
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else field.Append(c);
                }
                else if (c == '"' && field.Length == 0) quoted = wasQuoted = true;
                else if (c == separator || c == '\n' || c == '\r')
                {
                    Put(sheet.Cells, row, column, field.ToString(), wasQuoted);
                    field.Clear();
                    wasQuoted = false;
                    if (c == separator)
                        column++;
                    else
                    {
                        row++;
                        column = 0;
                        if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                            i++;
                    }
                }
                else field.Append(c);
                i++;
            }
        }

        private static void Put(Cells cells, int row, int column, string field, bool wasQuoted)
        {
            if (field.Length == 0)
                return;
            if (!wasQuoted && double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                cells[row, column].PutValue(number);
            else
                cells[row, column].PutValue(field);
        }

        /// <summary>The first sheet, each cell as its format shows it, quoted where it must be.</summary>
        public static void Write(Workbook workbook, string file, char separator)
        {
            var cells = workbook.Worksheets[0].Cells;
            var builder = new StringBuilder();
            int lastColumn = cells.MaxColumn;
            var byPlace = cells.All.ToDictionary(c => (c.Row, c.Column));
            for (int row = 0; row <= cells.All.Select(c => c.Row).DefaultIfEmpty(-1).Max(); row++)
            {
                for (int column = 0; column <= lastColumn; column++)
                {
                    if (column > 0)
                        builder.Append(separator);
                    if (byPlace.TryGetValue((row, column), out var cell))
                        builder.Append(Quote(cell.DisplayStringValue, separator));
                }
                builder.Append("\r\n");
            }
            File.WriteAllText(file, builder.ToString(), new UTF8Encoding(false));
        }

        private static string Quote(string text, char separator)
        {
            if (text.IndexOfAny(new[] { separator, '"', '\r', '\n' }) < 0)
                return text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
