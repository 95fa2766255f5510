// Part of the stand-in for the Future Electronics part-lookup service: its catalogue, read once
// from the embedded resource FutureElectronics.Catalogue.xml.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Xml;

namespace FutureElectronics
{
    internal static class Catalogue
    {
        private const string ResourceName = "FutureElectronics.Catalogue.xml";

        private static readonly string[] PartColumns =
        {
            "ItemNo", "FuturePartNumber", "Category", "AvailableToSell", "ShortDescription", "LongDescription",
            "manufacturerName", "ManufacturerPartNumber", "CompanyCode", "ManufacturerCode", "Packaging",
            "DatasheetUrl", "LeadFree", "Rohs", "WebUrl", "Prices", "Cpq", "UnitPrice"
        };

        private static readonly Lazy<DSPartInfoByDistributorPartNumber> parts = new Lazy<DSPartInfoByDistributorPartNumber>(Load);

        /// <summary>
        /// Every part with its attributes. Shared: only read it, under a lock on it.
        /// </summary>
        internal static DSPartInfoByDistributorPartNumber Parts
        {
            get { return parts.Value; }
        }

        internal static void AddPartColumns(DataTable table)
        {
            foreach (string name in PartColumns)
            {
                table.Columns.Add(name, name == "AvailableToSell" ? typeof(int) : typeof(string));
            }
        }

        /// <summary>
        /// Adds to the table a row holding the source's values of the columns both have.
        /// </summary>
        internal static DataRow Copy(DataRow source, DataTable table)
        {
            DataRow row = table.NewRow();
            foreach (DataColumn column in table.Columns)
            {
                int index = source.Table.Columns.IndexOf(column.ColumnName);
                if (index >= 0)
                {
                    row[column] = source[index];
                }
            }
            table.Rows.Add(row);
            return row;
        }

        private static DSPartInfoByDistributorPartNumber Load()
        {
            XmlDocument document = new XmlDocument();
            using (Stream stream = typeof(Catalogue).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("The resource " + ResourceName + " is missing.");
                }
                document.Load(stream);
            }

            DSPartInfoByDistributorPartNumber catalogue = new DSPartInfoByDistributorPartNumber();
            int id = 0;
            foreach (XmlElement element in document.DocumentElement.SelectNodes("Part"))
            {
                id++;
                DataRow part = catalogue.Part.NewRow();
                part["Part_Id"] = id;
                foreach (XmlAttribute field in element.Attributes)
                {
                    DataColumn column = catalogue.Part.Columns[field.Name];
                    part[column] = Convert.ChangeType(field.Value, column.DataType, CultureInfo.InvariantCulture);
                }
                catalogue.Part.Rows.Add(part);

                DataRow extended = catalogue.ExtendedAttributes.NewRow();
                extended["ExtendedAttributes_Id"] = id;
                extended["Part_Id"] = id;
                catalogue.ExtendedAttributes.Rows.Add(extended);

                foreach (XmlElement attribute in element.SelectNodes("Attribute"))
                {
                    DataRow row = catalogue.Attribute.NewRow();
                    row["Name"] = attribute.GetAttribute("Name");
                    row["Value"] = attribute.GetAttribute("Value");
                    row["ExtendedAttributes_Id"] = id;
                    catalogue.Attribute.Rows.Add(row);
                }
            }
            catalogue.AcceptChanges();
            return catalogue;
        }
    }
}
