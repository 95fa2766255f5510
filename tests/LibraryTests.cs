/*
 * Checks the library's configuration, saved-search and field types with no web site involved. A
 * sample configuration is built, turned into XML both in memory and through a temporary file, read
 * back with a plain XmlSerializer, and compared value by value. Other tests load the configuration
 * section through the shared cached instance, round-trip a search query through XML, and pin down
 * how SearchField and DataField sort, compare and match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using SYDALIX.CIP;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Builds one capacitor table with three fields keyed on the first, a manufacturer table
        /// with a two-field key linked to it, a manufacturer-part table and one status value, which
        /// together cover every part of the configuration AssertSameAsSample reads back.
        /// </summary>
        private static CIPConfiguration SampleConfiguration()
        {
            CIPConfiguration configuration = new CIPConfiguration();
            ComponentTable table = new ComponentTable("CAPS", "Capacitors");
            table.fields.Add(new DataField("PART_NUMBER", "Part Number", 20));
            table.fields.Add(new DataField("Value", "Capacitance", 0));
            table.fields.Add(new DataField("Footprint", "Footprint", 0));
            // The key is the field object itself; after loading, the check in AssertSameAsSample
            // needs the loaded key to still equal the loaded fields[0].
            table.primaryKeyField = table.fields[0];
            configuration.ComponentTables.Add(table);

            configuration.ManufacturerTable = new ManufacturerTable();
            configuration.ManufacturerTable.TableName = "ManufacturerParts";
            configuration.ManufacturerTable.UsesTable = true;
            configuration.ManufacturerTable.Fields.Add(new DataField("Manufacturer", "Manufacturer", 0));
            configuration.ManufacturerTable.Fields.Add(new DataField("Manufacturer PN", "Manufacturer PN", 0));
            // Both fields become the key, so the loaded key list must hold two entries, one of
            // them equal to Fields[1].
            configuration.ManufacturerTable.PrimaryKeyFields.AddRange(configuration.ManufacturerTable.Fields);
            configuration.ComponentManufacturerPartTable = new ComponentManufacturerPartTable();
            configuration.ComponentManufacturerPartTable.TableName = "ComponentManufacturerParts";
            configuration.ComponentManufacturerPartTable.Fields.Add(new DataField("Notes", "Notes", 0));
            table.manufacturers = new ManufacturerTableList();
            table.manufacturers.Add(configuration.ManufacturerTable);
            configuration.ManufacturerPartStatusValues.Add("obsolete", ManufacturerPartStatus.Red);
            return configuration;
        }

        /// <summary>
        /// If the table were lost, the indexer gives null (as the round-trip test asserts for an
        /// unknown name), and the next line fails with an exception rather than an assertion.
        /// </summary>
        private static void AssertSameAsSample(CIPConfiguration loaded)
        {
            ComponentTable table = loaded.ComponentTables["CAPS"];
            Assert.Equal("Capacitors", table.name);
            // Ids are compared in order, so the field order must survive serialization.
            Assert.Equal(new[] { "PART_NUMBER", "Value", "Footprint" }, table.fields.ConvertAll(f => f.id).ToArray());
            Assert.Equal("Capacitance", table.fields[1].name);
            Assert.Equal(table.fields[0], table.primaryKeyField);
            Assert.Equal("ManufacturerParts", table.manufacturers[0].TableName);
            Assert.True(loaded.ManufacturerTable.UsesTable);
            Assert.Equal(2, loaded.ManufacturerTable.PrimaryKeyFields.Count);
            Assert.Contains(loaded.ManufacturerTable.Fields[1], loaded.ManufacturerTable.PrimaryKeyFields);
            Assert.Equal("Notes", loaded.ComponentManufacturerPartTable.Fields[0].id);
            Assert.Equal(ManufacturerPartStatus.Red, loaded.ManufacturerPartStatusValues["obsolete"]);
        }

        [Fact]
        public void ConfigurationRoundTripsThroughXmlAndFile()
        {
            CIPConfiguration configuration = SampleConfiguration();
            XmlSerializer serializer = new XmlSerializer(typeof(CIPConfiguration));

            // XmlEncode's output has to be readable by a plain XmlSerializer for CIPConfiguration,
            // so the in-memory form and the file form share one schema.
            AssertSameAsSample((CIPConfiguration)serializer.Deserialize(new StringReader(configuration.XmlEncode())));

            // GetTempFileName creates an empty file, which SaveToFile then writes over.
            string path = Path.GetTempFileName();
            configuration.SaveToFile(path);
            // The reader is closed before File.Delete runs, so the file is no longer held open
            // when it is removed.
            using (StreamReader reader = new StreamReader(path))
            {
                AssertSameAsSample((CIPConfiguration)serializer.Deserialize(reader));
            }
            File.Delete(path);
            // Looking up an unknown table name yields null rather than throwing.
            Assert.Null(configuration.ComponentTables["Missing"]);
        }

        [Fact]
        public void ConfigurationLoadsFromConfigFileSection()
        {
            // Unload drops the cached configuration so the next load reads the section afresh; the
            // finally repeats it so later tests never get this instance.
            CIPConfiguration.Unload();
            try
            {
                CIPConfiguration configuration = CIPConfiguration.LoadFromConfiguration();
                Assert.Equal("TST", configuration.PartNumberPrefix);
                Assert.Equal(5, configuration.PartNumberWidth);
                Assert.Equal("Resistance", configuration.ComponentTables[0].fields[1].name);
                Assert.Equal("PART_NUMBER", configuration.ComponentTables[0].primaryKeyField.id);
                // A second load returns the very same object, so loading is cached until Unload.
                Assert.Same(configuration, CIPConfiguration.LoadFromConfiguration());
            }
            finally
            {
                CIPConfiguration.Unload();
            }
        }

        [Fact]
        public void SearchQueryRoundTripsThroughXml()
        {
            SearchQuery query = new SearchQuery("Mine", "Capacitors");
            SearchField field = new SearchField("Value", "Capacitance", SearchFieldType.Component);
            query.Fields.Add(field);
            // The two-argument constructor gives no display name; the loaded list must still equal
            // the original element by element.
            query.Fields.Add(new SearchField("Notes", SearchFieldType.ComponentManufacturer));
            // The row refers to the same object as Fields[0]; after the round trip it must equal
            // the loaded field.
            query.SearchRows.Add(new SearchRow(field, "Starts With", "10", "And", 0, 0));
            // This row's field is not in Fields and its condition is empty, as for the last row of
            // a query.
            query.SearchRows.Add(new SearchRow(new SearchField("Status", SearchFieldType.Manufacturer), "Equals", "Active", "", 0, 0));

            SearchQuery loaded = SearchQuery.XmlDeserialize(query.XmlSerialize());

            Assert.Equal("Mine", loaded.Name);
            Assert.Equal("Capacitors", loaded.Table);
            Assert.Equal(query.Fields, loaded.Fields);
            Assert.Equal(field, loaded.SearchRows[0].SearchField);
            Assert.Equal("Starts With", loaded.SearchRows[0].SearchOperator);
            Assert.Equal("10", loaded.SearchRows[0].SearchParameter);
            Assert.Equal("And", loaded.SearchRows[0].SearchCondition);
            Assert.Equal(SearchFieldType.Manufacturer, loaded.SearchRows[1].SearchField.Type);
            // Text whose root is not a query fails with InvalidOperationException, the exception
            // XmlSerializer raises for unexpected XML.
            Assert.Throws<InvalidOperationException>(() => SearchQuery.XmlDeserialize("<NotAQuery/>"));
        }

        [Fact]
        public void FieldsSortByNameAndCompareByIdAndName()
        {
            List<SearchField> searchFields = new List<SearchField>();
            searchFields.Add(new SearchField("1", "Res", SearchFieldType.Component));
            searchFields.Add(new SearchField("2", "Cap", SearchFieldType.Manufacturer));
            searchFields.Add(new SearchField("2", "Cap", SearchFieldType.Component));
            // After sorting, the two "Cap" fields come before "Res", and of the two the Component
            // one must be first.
            searchFields.Sort();
            Assert.Equal(SearchFieldType.Component, searchFields[0].Type);
            Assert.Equal("Res", searchFields[2].Name);
            // Same id and name but a different type are not equal, so equality also tells the type
            // apart.
            Assert.NotEqual(searchFields[0], searchFields[1]);
            // A blank name equals an absent one.
            Assert.Equal(new SearchField("X", " ", SearchFieldType.Component), new SearchField("X", SearchFieldType.Component));
            SearchField unnamed = new SearchField("X", "Name", SearchFieldType.Component);
            // Clearing Name makes it fall back to the id.
            unnamed.Name = null;
            Assert.Equal("X", unnamed.Name);
            // Fields with null ids compare equal, and CompareTo gives 0 without throwing.
            Assert.Equal(new SearchField(null, SearchFieldType.Component), new SearchField(null, SearchFieldType.Component));
            Assert.Equal(0, new SearchField(null, SearchFieldType.Component).CompareTo(new SearchField(null, SearchFieldType.Component)));

            List<DataField> dataFields = new List<DataField>();
            dataFields.Add(new DataField("B", "Voltage", 0));
            dataFields.Add(new DataField("C", "Capacitance", 0));
            dataFields.Add(new DataField("A", "Voltage", 0));
            // DataFields sort by name first, then id: Capacitance, then the two Voltage fields as
            // A before B.
            dataFields.Sort();
            Assert.Equal(new[] { "C", "A", "B" }, dataFields.ConvertAll(f => f.id).ToArray());

            DataFieldList list = new DataFieldList();
            list.Add(new DataField("Value", "Capacitance", 0));
            // HasField matches on id and name only; the third constructor argument (7 here, 0 in
            // the list) plays no part.
            Assert.True(list.HasField(new DataField("Value", "Capacitance", 7)));
            Assert.False(list.HasField(new DataField("Value", "Resistance", 0)));
            Assert.True(list.HasField("Value", "Capacitance"));
            // A name equal to the id also matches.
            Assert.True(list.HasField("Value", "Value"));
            Assert.False(list.HasField("Value", "Resistance"));
        }
    }
}
