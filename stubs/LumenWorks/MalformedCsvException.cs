// Stands in for LumenWorks' MalformedCsvException: raised by CsvReader when the text is not
// well-formed CSV (a bad quote, or a record whose field count differs from the header's).
using System;

namespace LumenWorks.Framework.IO.Csv
{
    [Serializable]
    public class MalformedCsvException : Exception
    {
        public MalformedCsvException(string message)
            : base(message)
        {
        }
    }
}
