// Stands in for the Future Electronics proxy's typed DataSet DSPartInfoByDistributorPartNumber:
// Part rows with all the catalogue fields, related to ExtendedAttributes rows and their Attribute
// (Name, Value) rows.
using System;
using System.Data;

namespace FutureElectronics
{
    public class DSPartInfoByDistributorPartNumber : DataSet
    {
        private const string PartExtendedAttributes = "Part_ExtendedAttributes";
        private const string ExtendedAttributesAttribute = "ExtendedAttributes_Attribute";

        public DSPartInfoByDistributorPartNumber()
            : base("DSPartInfoByDistributorPartNumber")
        {
            Part = new PartDataTable();
            ExtendedAttributes = new ExtendedAttributesDataTable();
            Attribute = new AttributeDataTable();
            Tables.Add(Part);
            Tables.Add(ExtendedAttributes);
            Tables.Add(Attribute);
            Relations.Add(PartExtendedAttributes, Part.Columns["Part_Id"], ExtendedAttributes.Columns["Part_Id"]);
            Relations.Add(ExtendedAttributesAttribute, ExtendedAttributes.Columns["ExtendedAttributes_Id"], Attribute.Columns["ExtendedAttributes_Id"]);
        }

        public PartDataTable Part { get; private set; }

        internal ExtendedAttributesDataTable ExtendedAttributes { get; private set; }

        internal AttributeDataTable Attribute { get; private set; }

        public class PartDataTable : TypedTable<PartRow>
        {
            internal PartDataTable()
                : base("Part")
            {
                Catalogue.AddPartColumns(this);
                Columns.Add("Part_Id", typeof(int)).ColumnMapping = MappingType.Hidden;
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

            public ExtendedAttributesRow[] GetExtendedAttributesRows()
            {
                return Array.ConvertAll(GetChildRows(PartExtendedAttributes), row => (ExtendedAttributesRow)row);
            }
        }

        public class ExtendedAttributesDataTable : TypedTable<ExtendedAttributesRow>
        {
            internal ExtendedAttributesDataTable()
                : base("ExtendedAttributes")
            {
                Columns.Add("ExtendedAttributes_Id", typeof(int)).ColumnMapping = MappingType.Hidden;
                Columns.Add("Part_Id", typeof(int)).ColumnMapping = MappingType.Hidden;
            }

            protected override ExtendedAttributesRow CreateRow(DataRowBuilder builder)
            {
                return new ExtendedAttributesRow(builder);
            }
        }

        public class ExtendedAttributesRow : DataRow
        {
            internal ExtendedAttributesRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public AttributeRow[] GetAttributeRows()
            {
                return Array.ConvertAll(GetChildRows(ExtendedAttributesAttribute), row => (AttributeRow)row);
            }
        }

        public class AttributeDataTable : TypedTable<AttributeRow>
        {
            internal AttributeDataTable()
                : base("Attribute")
            {
                Columns.Add("Name", typeof(string));
                Columns.Add("Value", typeof(string));
                Columns.Add("ExtendedAttributes_Id", typeof(int)).ColumnMapping = MappingType.Hidden;
            }

            protected override AttributeRow CreateRow(DataRowBuilder builder)
            {
                return new AttributeRow(builder);
            }
        }

        public class AttributeRow : DataRow
        {
            internal AttributeRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            /// <summary>
            /// A null Name or Value here throws InvalidCastException from the plain cast. A
            /// generated typed DataSet row throws StrongTypingException instead.
            /// </summary>
            public string Name
            {
                get { return (string)this["Name"]; }
            }

            public string Value
            {
                get { return (string)this["Value"]; }
            }
        }
    }
}
