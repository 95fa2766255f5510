using System;
using System.Data;
using System.Text;

namespace SYDALIX.CIP
{
    public static class CSV
    {
        public static string CreateCSV(DataTable table, string separator, bool header, bool excel)
        {
            return CreateCSV(table.DefaultView, separator, header, excel);
        }

        /// <summary>
        /// The rows as CSV, with a header line of column names when header is set. A value holding
        /// the separator, a quote or a line break is quoted. With excel set each value is written as
        /// a formula of its text (="0603", a quote in it doubled), so a spreadsheet keeps it as text.
        /// </summary>
        public static string CreateCSV(DataView view, string separator, bool header, bool excel)
        {
            StringBuilder csv = new StringBuilder();
            DataColumnCollection columns = view.Table.Columns;

            if (header)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    csv.Append(i == 0 ? "" : separator).Append(Quote(columns[i].ColumnName, separator));
                }
                csv.Append("\r\n");
            }

            foreach (DataRowView row in view)
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    string value = row[i].ToString();
                    csv.Append(i == 0 ? "" : separator).Append(Quote(excel ? "=\"" + value.Replace("\"", "\"\"") + "\"" : value, separator));
                }
                csv.Append("\r\n");
            }

            return csv.ToString();
        }

        private static string Quote(string value, string separator)
        {
            if (value.Contains(separator) || value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
}
