using System;
using System.Data;

namespace SYDALIX.CIP.DistributorSearch.Future
{
    /// <summary>
    /// Reads named values from the distributor's result rows and field sets.
    /// </summary>
    public class FutureResultsHelper : IDistributorSearchResultsHelper
    {
        public DistributorFieldValue GetProductAttributeValue(string field, DistributorFieldValueSet values)
        {
            DistributorFieldValue value;
            return values.TryGetValue(field, out value) ? value : null;
        }

        /// <summary>
        /// A column of the row whose name matches the field with spaces left out and case ignored
        /// ("Manufacturer Name" reads manufacturerName); otherwise the Value of the attribute row of
        /// that Name found below the row through its child relations; otherwise null.
        /// </summary>
        public object GetProductAttributeValue(string field, DataRow row)
        {
            string columnName = field.Replace(" ", "");
            foreach (DataColumn column in row.Table.Columns)
            {
                if (String.Equals(column.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return row[column];
                }
            }

            foreach (DataRelation relation in row.Table.ChildRelations)
            {
                foreach (DataRow child in row.GetChildRows(relation))
                {
                    if (child.Table.Columns.Contains("Name") && child.Table.Columns.Contains("Value") && field.Equals(child["Name"].ToString()))
                    {
                        return child["Value"];
                    }

                    object value = GetProductAttributeValue(field, child);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }

            return null;
        }
    }
}
