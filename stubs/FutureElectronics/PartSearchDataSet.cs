// Stands in for the Future Electronics proxy's typed DataSets DSPartInfoByKeyword and
// DSPartInfoByMfrPartNumber, which have the same Part and Result tables.
using System.Data;

namespace FutureElectronics
{
    public abstract class PartSearchDataSet : DataSet
    {
        protected PartSearchDataSet(string dataSetName)
            : base(dataSetName)
        {
            Part = new PartDataTable();
            Result = new ResultDataTable();
            Tables.Add(Part);
            Tables.Add(Result);
        }

        public PartDataTable Part { get; private set; }

        public ResultDataTable Result { get; private set; }

        public class PartDataTable : TypedTable<PartRow>
        {
            internal PartDataTable()
                : base("Part")
            {
                Catalogue.AddPartColumns(this);
            }

            protected override PartRow CreateRow(DataRowBuilder builder)
            {
                return new PartRow(builder);
            }
        }

        public class PartRow : DataRow
        {
            internal PartRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// These getters cast the raw field value, so a null field throws InvalidCastException
            /// in this stub. A generated typed DataSet row throws StrongTypingException. Call the
            /// matching Is...Null method first.
            /// </summary>
            public string ItemNo
            {
                get { return (string)this["ItemNo"]; }
            }

            public string manufacturerName
            {
                get { return (string)this["manufacturerName"]; }
            }

            public string ManufacturerPartNumber
            {
                get { return (string)this["ManufacturerPartNumber"]; }
            }

            public string LongDescription
            {
                get { return (string)this["LongDescription"]; }
            }

            public string Category
            {
                get { return (string)this["Category"]; }
            }

            public int AvailableToSell
            {
                get { return (int)this["AvailableToSell"]; }
            }

            public string UnitPrice
            {
                get { return (string)this["UnitPrice"]; }
            }

            public bool IsItemNoNull()
            {
                return IsNull("ItemNo");
            }

            public bool IsmanufacturerNameNull()
            {
                return IsNull("manufacturerName");
            }

            public bool IsManufacturerPartNumberNull()
            {
                return IsNull("ManufacturerPartNumber");
            }

            public bool IsLongDescriptionNull()
            {
                return IsNull("LongDescription");
            }

            public bool IsCategoryNull()
            {
                return IsNull("Category");
            }

            public bool IsAvailableToSellNull()
            {
                return IsNull("AvailableToSell");
            }
        }

        public class ResultDataTable : TypedTable<ResultRow>
        {
            internal ResultDataTable()
                : base("Result")
            {
                Columns.Add("TotalRecords", typeof(int));
            }

            protected override ResultRow CreateRow(DataRowBuilder builder)
            {
                return new ResultRow(builder);
            }
        }

        public class ResultRow : DataRow
        {
            internal ResultRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public int TotalRecords
            {
                get { return (int)this["TotalRecords"]; }
            }
        }
    }

    public class DSPartInfoByKeyword : PartSearchDataSet
    {
        public DSPartInfoByKeyword()
            : base("DSPartInfoByKeyword")
        {
        }
    }

    public class DSPartInfoByMfrPartNumber : PartSearchDataSet
    {
        public DSPartInfoByMfrPartNumber()
            : base("DSPartInfoByMfrPartNumber")
        {
        }
    }
}
