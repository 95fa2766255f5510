// Stands in for LumenWorks' CsvReader: a forward-only IDataReader over delimited text whose fields
// are all strings. The parsing is done by CsvHelper's CsvParser (RFC 4180 quoting); spaces around
// a field are trimmed, as LumenWorks does by default for unquoted values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDataReader
    {
        private readonly CsvParser parser;
        private readonly bool hasHeaders;
        private string[] headers;
        private string[] pending;
        private string[] record;
        private int field;
        private bool closed;

        /// <summary>
        /// The reader is not closed by this object. Columns without a header name (all of them when
        /// hasHeaders is false) are named Column1, Column2 and so on by position.
        /// </summary>
        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            CsvConfiguration configuration = new CsvConfiguration(CultureInfo.InvariantCulture);
            configuration.Delimiter = delimiter.ToString();
            configuration.Mode = CsvMode.RFC4180;
            configuration.TrimOptions = TrimOptions.Trim;
            configuration.BadDataFound = OnBadData;

            this.parser = new CsvParser(reader, configuration, true);
            this.hasHeaders = hasHeaders;
        }

        /// <summary>
        /// Reads the header record on first use. Raises ArgumentException when two headers have
        /// the same name, ignoring case.
        /// </summary>
        public string[] GetFieldHeaders()
        {
            return (string[])Headers.Clone();
        }

        private string[] Headers
        {
            get
            {
                if (headers == null)
                {
                    ReadHeaders();
                }
                return headers;
            }
        }

        private void ReadHeaders()
        {
            string[] first = ParseRecord();
            if (first == null)
            {
                headers = new string[0];
            }
            else if (hasHeaders)
            {
                // Case is ignored as DataTable.Load does: it renames a second "Part" or "part".
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < first.Length; i++)
                {
                    if (first[i].Length == 0)
                    {
                        first[i] = "Column" + (i + 1);
                    }
                    if (!seen.Add(first[i]))
                    {
                        throw new ArgumentException(string.Format("The header '{0}' appears more than once.", first[i]));
                    }
                }
                headers = first;
            }
            else
            {
                headers = new string[first.Length];
                for (int i = 0; i < first.Length; i++)
                {
                    headers[i] = "Column" + (i + 1);
                }
                pending = first;
            }
        }

        private string[] ParseRecord()
        {
            if (closed || !parser.Read())
            {
                return null;
            }
            // Reading each field makes CsvHelper check its quoting, which may call OnBadData.
            string[] fields = new string[parser.Count];
            for (field = 0; field < fields.Length; field++)
            {
                fields[field] = parser[field];
            }
            return fields;
        }

        private void OnBadData(BadDataFoundArgs args)
        {
            // As in LumenWorks, a quote is special only at the start of a field, so 10" cable is kept as it is.
            if (!args.Field.TrimStart().StartsWith("\""))
            {
                return;
            }
            throw new MalformedCsvException(string.Format("Field {0} of the record ending at line {1} is badly quoted.", field + 1, parser.RawRow));
        }

        private string[] Current
        {
            get
            {
                if (record == null)
                {
                    throw new InvalidOperationException("There is no current record.");
                }
                return record;
            }
        }

        public bool Read()
        {
            string[] fields;
            int count = Headers.Length;

            if (pending != null)
            {
                fields = pending;
                pending = null;
            }
            else
            {
                fields = ParseRecord();
            }

            record = fields;
            if (fields == null)
            {
                return false;
            }
            if (fields.Length != count)
            {
                record = null;
                throw new MalformedCsvException(string.Format("The record at line {0} has {1} fields where {2} were expected.", parser.RawRow, fields.Length, count));
            }
            return true;
        }

        public bool NextResult()
        {
            return false;
        }

        public int FieldCount
        {
            get { return Headers.Length; }
        }

        public int Depth
        {
            get { return 0; }
        }

        public bool IsClosed
        {
            get { return closed; }
        }

        public int RecordsAffected
        {
            get { return -1; }
        }

        public object this[int i]
        {
            get { return GetValue(i); }
        }

        public object this[string name]
        {
            get { return GetValue(GetOrdinal(name)); }
        }

        public string GetName(int i)
        {
            return Headers[i];
        }

        public int GetOrdinal(string name)
        {
            string[] names = Headers;
            int index = Array.IndexOf(names, name);
            if (index < 0)
            {
                index = Array.FindIndex(names, delegate(string header) { return string.Equals(header, name, StringComparison.OrdinalIgnoreCase); });
            }
            if (index < 0)
            {
                throw new IndexOutOfRangeException(string.Format("There is no field named '{0}'.", name));
            }
            return index;
        }

        public Type GetFieldType(int i)
        {
            CheckField(i);
            return typeof(string);
        }

        public string GetDataTypeName(int i)
        {
            return GetFieldType(i).Name;
        }

        public string GetString(int i)
        {
            return Current[i];
        }

        public object GetValue(int i)
        {
            return Current[i];
        }

        public int GetValues(object[] values)
        {
            string[] fields = Current;
            int count = Math.Min(values.Length, fields.Length);
            Array.Copy(fields, values, count);
            return count;
        }

        public bool IsDBNull(int i)
        {
            return Current[i] == null;
        }

        public DataTable GetSchemaTable()
        {
            DataTable schema = new DataTable("SchemaTable");
            schema.Locale = CultureInfo.InvariantCulture;
            schema.Columns.Add(SchemaTableColumn.ColumnName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add(SchemaTableColumn.ColumnSize, typeof(int));
            schema.Columns.Add(SchemaTableColumn.NumericPrecision, typeof(short));
            schema.Columns.Add(SchemaTableColumn.NumericScale, typeof(short));
            schema.Columns.Add(SchemaTableColumn.DataType, typeof(Type));
            schema.Columns.Add(SchemaTableColumn.ProviderType, typeof(int));
            schema.Columns.Add(SchemaTableColumn.IsLong, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.AllowDBNull, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsReadOnly, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsRowVersion, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsUnique, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.IsKey, typeof(bool));
            schema.Columns.Add(SchemaTableOptionalColumn.IsAutoIncrement, typeof(bool));
            schema.Columns.Add(SchemaTableColumn.BaseSchemaName, typeof(string));
            schema.Columns.Add(SchemaTableOptionalColumn.BaseCatalogName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseTableName, typeof(string));
            schema.Columns.Add(SchemaTableColumn.BaseColumnName, typeof(string));

            string[] names = Headers;
            for (int i = 0; i < names.Length; i++)
            {
                DataRow row = schema.NewRow();
                row[SchemaTableColumn.ColumnName] = names[i];
                row[SchemaTableColumn.ColumnOrdinal] = i;
                row[SchemaTableColumn.ColumnSize] = int.MaxValue;
                row[SchemaTableColumn.DataType] = typeof(string);
                row[SchemaTableColumn.IsLong] = false;
                row[SchemaTableColumn.AllowDBNull] = true;
                row[SchemaTableOptionalColumn.IsReadOnly] = false;
                row[SchemaTableOptionalColumn.IsRowVersion] = false;
                row[SchemaTableColumn.IsUnique] = false;
                row[SchemaTableColumn.IsKey] = false;
                row[SchemaTableOptionalColumn.IsAutoIncrement] = false;
                row[SchemaTableColumn.BaseColumnName] = names[i];
                schema.Rows.Add(row);
            }
            return schema;
        }

        public void Close()
        {
            if (!closed)
            {
                closed = true;
                record = null;
                pending = null;
                parser.Dispose();
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void CheckField(int i)
        {
            if (i < 0 || i >= Headers.Length)
            {
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Every typed getter from here on throws NotSupportedException in this stub. LumenWorks'
        /// CsvReader instead parses the field text into the requested type. Only GetString,
        /// GetValue, GetValues and the indexers return field data here.
        /// </summary>
        public bool GetBoolean(int i)
        {
            throw new NotSupportedException();
        }

        public byte GetByte(int i)
        {
            throw new NotSupportedException();
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException();
        }

        public char GetChar(int i)
        {
            throw new NotSupportedException();
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new NotSupportedException();
        }

        public IDataReader GetData(int i)
        {
            throw new NotSupportedException();
        }

        public DateTime GetDateTime(int i)
        {
            throw new NotSupportedException();
        }

        public decimal GetDecimal(int i)
        {
            throw new NotSupportedException();
        }

        public double GetDouble(int i)
        {
            throw new NotSupportedException();
        }

        public float GetFloat(int i)
        {
            throw new NotSupportedException();
        }

        public Guid GetGuid(int i)
        {
            throw new NotSupportedException();
        }

        public short GetInt16(int i)
        {
            throw new NotSupportedException();
        }

        public int GetInt32(int i)
        {
            throw new NotSupportedException();
        }

        public long GetInt64(int i)
        {
            throw new NotSupportedException();
        }
    }
}
