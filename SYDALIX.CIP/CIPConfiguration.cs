/*
 * Holds the application's CIP settings in one static instance. These cover part number field
 * names, the incremental part number format, manufacturer part status grouping, and the layout of
 * component, manufacturer and component-manufacturer-part tables. The instance is built either
 * from a configuration section or from an ICIPDatabase adapter, which supplies key/value
 * properties and a DataSet of table rows linked to field rows. Whichever load runs first fills the
 * static, and later loads of either kind return that object until Unload clears it. The object can
 * be written back as XML text, to a file, or as a two-table DataSet through the adapter. One
 * static lock guards loading, XML serialization and database saving, so those three never overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Configuration;
using System.Web.UI.WebControls;
using System.Data;

namespace SYDALIX.CIP {
    /// <summary>
    /// The CIPConfiguration class can be used to serialize and deserialize the CIP configuration. It should be able to pull the current CIP
    /// configuration from a configuration defined in web.config. It can serialize and save that configuration in xml form out to a file to 
    /// be used later. It can also deserialize the particulars of the xml configuration into an object.
    /// </summary>
    public class CIPConfiguration {
        // The static lock object. Used for synchronization
        private static Object _lock = new Object();

        // The static reference to the unique instance.
        private static CIPConfiguration _uniqueInstance;

        // The property names
        public const String COMPONENT_PN_PROPERTY = "ComponentPartNumberField";
        /// <summary>
        /// Each property-name constant serves twice: as the key passed to GetProperty in
        /// LoadFromDatabase and as the XML attribute name on the matching property, so changing one
        /// changes both the database key and the serialized form.
        /// </summary>
        public const String MANUFACTURER_PROPERTY = "ManufacturerNameField";
        public const String MANUFACTURER_PN_PROPERTY = "ManufacturerPartNumberField";
        public const String PART_TYPE_PROPERTY = "PartTypeField";
        public const String INCREMENTAL_PN_ENABLED_PROPERTY = "IncrementalPartNumberEnabled";
        public const String INCREMENTAL_PN_PREFIX_PROPERTY = "PartNumberPrefix";
        public const String INCREMENTAL_PN_WIDTH_PROPERTY = "PartNumberWidth";
        public const String PN_SORT_DIRECTION_PROPERTY = "PNSortDirection";
        public const String IMPORT_EXPORT_SEPARATOR_PROPERTY = "ImportExportSeparator";

        // The default fields
        public const String DEFAULT_COMPONENT_PN_FIELD = "PART_NUMBER";
        /// <summary>
        /// These default field names are both the field initializers further down and the fallback
        /// argument given to GetProperty, so a freshly constructed instance and a database load use
        /// the same starting values.
        /// </summary>
        public const String DEFAULT_MANUFACTURER_FIELD = "Manufacturer";
        public const String DEFAULT_MANUFACTURER_PN_FIELD = "Manufacturer PN";
        public const String DEFAULT_PART_TYPE_FIELD = "Part Type";

        // The default configuration
        public const bool DEFAULT_INCREMENTAL_PN_ENABLED = true;
        /// <summary>
        /// LoadFromDatabase passes these defaults to GetProperty as strings ("True", "8",
        /// "Ascending") and parses them back. A stored value that fails to parse also falls back to
        /// the default, except the sort direction, where a bad value throws.
        /// </summary>
        public const bool DEFAULT_MANUFACTURER_PART_STATUS_ENABLED = false;
        public const String DEFAULT_PN_PREFIX = "PN";
        public const int DEFAULT_PN_WIDTH = 8;
        public const SortDirection DEFAULT_PN_SORT_DIRECTION = SortDirection.Ascending;
        public const String DEFAULT_IMPORT_EXPORT_SEPARATOR = ",";

        // Manufacturer Part Specific fields
        public const String MANUFACTURER_PART_STATUS_ENABLED_PROPERTY = "ManufacturerPartStatusEnabled";

        /// <summary>
        /// These two keys are read with the single-argument GetProperty and no default; their
        /// values are XML that LoadFromDatabase deserializes into ManufacturerPartStatusField and
        /// ManufacturerPartStatusValues.
        /// </summary>
        public const String MANUFACTURER_PART_STATUS_FIELD_PROPERTY = "ManufacturerPartStatusField";
        public const String MANUFACTURER_PART_STATUS_VALUES_PROPERTY = "ManufacturerPartStatusValues";

        /// <summary>
        /// Return the CIPConfiguration section of the application's configuration file.
        /// This is used to load a CIPConfiguration from an App.config or Web.config file
        /// </summary>
        /// <returns>The CIPConfiguration from the configuration file</returns>
        public static CIPConfiguration LoadFromConfiguration() {
            // Delegates with the section name "CIPConfiguration"; the result is cached exactly
            // like every other load.
            return CIPConfiguration.LoadFromConfiguration("CIPConfiguration");
        }

        /// <summary>
        /// Returns the cached instance if one exists, whatever its source, so the section name only
        /// matters for the first load after start-up or Unload. GetSection returns null for a
        /// missing section, which leaves the cache empty so the next call tries again; a section of
        /// another type makes the cast throw InvalidCastException.
        /// </summary>
        public static CIPConfiguration LoadFromConfiguration(String configurationSection) {
            lock (_lock) {
                if (_uniqueInstance == null) {
                    _uniqueInstance = (CIPConfiguration)ConfigurationManager.GetSection(configurationSection);
                }
            }
            return _uniqueInstance;
        }

        public static CIPConfiguration LoadFromDatabase() {
            return CIPConfiguration.LoadFromDatabase(Global.dbAdapter);
        }

        /// <summary>
        /// Builds the configuration in two phases: scalar settings through GetProperty with string
        /// defaults, then the table layout from the DataSet returned by GetCIPConfiguration. An
        /// exception at any step clears the cache and is rethrown, so a partly filled object is not
        /// returned. If an instance already exists, it is returned without touching the database.
        /// </summary>
        public static CIPConfiguration LoadFromDatabase(ICIPDatabase databaseAdapter)
        {
            lock (_lock) {
                if (_uniqueInstance == null) {
                    Global.Logger.LogInfo("Loading CIP Configuration");
                    // The new object starts with the constructor's defaults, an empty component
                    // list and an empty status dictionary; each step below overwrites one part of
                    // it.
                    _uniqueInstance = new CIPConfiguration();
                    // A load that fails part way clears the instance, so the next call reads again.
                    try {
                        // Load simple incremental part number and part attribute information.. nice and easy
                        _uniqueInstance.ComponentPartNumberField = databaseAdapter.GetProperty(CIPConfiguration.COMPONENT_PN_PROPERTY, CIPConfiguration.DEFAULT_COMPONENT_PN_FIELD);
                        _uniqueInstance.ManufacturerNameField = databaseAdapter.GetProperty(CIPConfiguration.MANUFACTURER_PROPERTY, CIPConfiguration.DEFAULT_MANUFACTURER_FIELD);
                        _uniqueInstance.ManufacturerPartNumberField = databaseAdapter.GetProperty(CIPConfiguration.MANUFACTURER_PN_PROPERTY, CIPConfiguration.DEFAULT_MANUFACTURER_PN_FIELD);
                        _uniqueInstance.PartTypeField = databaseAdapter.GetProperty(CIPConfiguration.PART_TYPE_PROPERTY, CIPConfiguration.DEFAULT_PART_TYPE_FIELD);
                        Boolean parsedBool;
                        // TryParse accepts "true" or "false" in any case; anything else, such as
                        // "yes", keeps the default true instead of throwing.
                        if (!Boolean.TryParse(databaseAdapter.GetProperty(CIPConfiguration.INCREMENTAL_PN_ENABLED_PROPERTY, CIPConfiguration.DEFAULT_INCREMENTAL_PN_ENABLED.ToString()), out parsedBool)) {
                            parsedBool = CIPConfiguration.DEFAULT_INCREMENTAL_PN_ENABLED;
                        }
                        _uniqueInstance.IncrementalPNEnabled = parsedBool;
                        _uniqueInstance.PartNumberPrefix = databaseAdapter.GetProperty(CIPConfiguration.INCREMENTAL_PN_PREFIX_PROPERTY, CIPConfiguration.DEFAULT_PN_PREFIX);
                        int parsedInt;
                        // A non-numeric width such as "eight" falls back to 8; zero or a negative
                        // number parses and is accepted as is.
                        if (!int.TryParse(databaseAdapter.GetProperty(CIPConfiguration.INCREMENTAL_PN_WIDTH_PROPERTY, CIPConfiguration.DEFAULT_PN_WIDTH.ToString()), out parsedInt)) {
                            parsedInt = CIPConfiguration.DEFAULT_PN_WIDTH;
                        }
                        _uniqueInstance.PartNumberWidth = parsedInt;
                        _uniqueInstance.ImportExportSeparator = databaseAdapter.GetProperty(CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY, CIPConfiguration.DEFAULT_IMPORT_EXPORT_SEPARATOR);
                        // parsedBool is reused from the flag above, but TryParse overwrites it in
                        // both outcomes, so the earlier value cannot leak here; a bad value such
                        // as "on" gives the default false.
                        if (!Boolean.TryParse(databaseAdapter.GetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_ENABLED_PROPERTY, CIPConfiguration.DEFAULT_MANUFACTURER_PART_STATUS_ENABLED.ToString()), out parsedBool)) {
                            parsedBool = CIPConfiguration.DEFAULT_MANUFACTURER_PART_STATUS_ENABLED;
                        }
                        _uniqueInstance.ManufacturerPartStatusEnabled = parsedBool;
                        // Status data is read only when enabled; otherwise the constructor's empty
                        // SearchField and dictionary stay in place.
                        if (_uniqueInstance.ManufacturerPartStatusEnabled) {
                            String mfrPartField = databaseAdapter.GetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_FIELD_PROPERTY);
                            String mfrPartValues = databaseAdapter.GetProperty(CIPConfiguration.MANUFACTURER_PART_STATUS_VALUES_PROPERTY);
                            // Both strings must be non-empty before either is deserialized, so the
                            // object never holds a status field without its values or the reverse.
                            if (!String.IsNullOrEmpty(mfrPartField) && !String.IsNullOrEmpty(mfrPartValues)) {
                                _uniqueInstance.ManufacturerPartStatusField = XMLSerializationUtility.Deserialize<SearchField>(mfrPartField);
                                _uniqueInstance.ManufacturerPartStatusValues = XMLSerializationUtility.Deserialize<SerializableDictionary<String, ManufacturerPartStatus>>(mfrPartValues);
                            }
                        }

                        // The third argument makes the match case-insensitive, so "descending"
                        // works, but an unknown name throws ArgumentException and the catch below
                        // abandons the whole load.
                        _uniqueInstance.PNSortDirection = (SortDirection)Enum.Parse(typeof(SortDirection), databaseAdapter.GetProperty(CIPConfiguration.PN_SORT_DIRECTION_PROPERTY, CIPConfiguration.DEFAULT_PN_SORT_DIRECTION.ToString()), true);

                        // Now with more complicated component and manufacturer table data and field information.. lets use a dataset
                        DataSet cipConfiguration = databaseAdapter.GetCIPConfiguration();
                        // Fields are reached through the child relation "Table_Fields", so the
                        // returned DataSet must define it or GetChildRows throws. If the
                        // CIPInformationTables table is absent, Tables returns null and the
                        // foreach throws NullReferenceException.
                        DataTable cipTableConfiguration = cipConfiguration.Tables["CIPInformationTables"];

                        foreach (DataRow tableRow in cipTableConfiguration.Rows) {
                            String tableID = tableRow["TableID"].ToString();
                            String displayName = tableRow["DisplayName"].ToString();
                            // Whitespace-only names also count as blank, so a DisplayName of "  "
                            // becomes the TableID.
                            displayName = displayName.Trim() == "" ? tableID : displayName;  // Default display name to ID

                            // Enum.Parse throws on an unknown table type, so one bad row in
                            // CIPInformationTables aborts the whole load.
                            CIPTableType type = (CIPTableType)Enum.Parse(typeof(CIPTableType), tableRow["Type"].ToString(), true);
                            // These are direct casts, so a DBNull in UsesTable, or in any Boolean
                            // field column below, throws InvalidCastException.
                            Boolean usesTable = (Boolean)tableRow["UsesTable"];

                            List<DataRow> fieldRowList = new List<DataRow>(tableRow.GetChildRows("Table_Fields"));
                            // Sorting by Order and then display name decides both the field
                            // sequence and which key field comes first, which matters for
                            // component tables below.
                            fieldRowList.Sort(CompareFieldDataRows);

                            List<DataField> tableFieldArray = new List<DataField>();
                            List<DataField> keyFieldArray = new List<DataField>();

                            foreach (DataRow fieldRow in fieldRowList) {
                                String fieldID = fieldRow["ColumnID"].ToString();
                                String fieldDisplayName = fieldRow["DisplayName"].ToString();
                                fieldDisplayName = fieldDisplayName.Trim() == "" ? fieldID : fieldDisplayName;  // Default display name to ID

                                // Unlike the table type, the field type is parsed
                                // case-sensitively, so "Link" works while "link" throws.
                                CIPFieldType fieldType = (CIPFieldType)Enum.Parse(typeof(CIPFieldType), fieldRow["Type"].ToString());

                                // Size and Order must parse as integers here, even though
                                // CompareFieldDataRows treats an unparseable Order as last; a row
                                // with Order "x" sorts without error and then throws at this line.
                                int size = int.Parse(fieldRow["Size"].ToString());
                                int order = int.Parse(fieldRow["Order"].ToString());
                                Boolean isKey = (Boolean)fieldRow["IsKey"];
                                Boolean isEditable = (Boolean)fieldRow["IsEditable"];
                                Boolean isShown = (Boolean)fieldRow["IsShown"];
                                Boolean isSearchable = (Boolean)fieldRow["IsSearchable"];
                                Boolean allowsNull = (Boolean)fieldRow["AllowsNull"];
                                Boolean allowsRules = (Boolean)fieldRow["AllowsRules"];
                                Boolean isUserEditable = (Boolean)fieldRow["IsUserEditable"];

                                DataField tableField = new DataField();
                                tableField.id = fieldID;
                                tableField.name = fieldDisplayName;
                                // The field type survives only as the isLink flag, and
                                // SaveToDatabase writes every non-link field as Text.
                                tableField.isLink = fieldType == CIPFieldType.Link;
                                tableField.size = (uint)size;
                                tableField.isEditable = isEditable;
                                tableField.isShown = isShown;
                                tableField.isSearchable = isSearchable;
                                tableField.allowsNull = allowsNull;
                                tableField.allowsRules = allowsRules;
                                tableField.isUserEditable = isUserEditable;

                                // A key field goes into both lists as the same DataField object,
                                // in sorted order.
                                if (isKey) {
                                    keyFieldArray.Add(tableField);
                                }
                                tableFieldArray.Add(tableField);
                            }

                            if (type == CIPTableType.Component) {
                                ComponentTable componentTable = new ComponentTable(tableID, displayName);
                                componentTable.fields.AddRange(tableFieldArray);
                                // A component table keeps only the first key field in sort order.
                                // With no IsKey field, indexing the empty list throws
                                // ArgumentOutOfRangeException and the load fails.
                                componentTable.primaryKeyField = keyFieldArray[0];

                                _uniqueInstance._componentTables.Add(componentTable);
                            } else if (type == CIPTableType.Manufacturer) {
                                // Each Manufacturer row replaces the previous one, so only the
                                // last such row in table order is kept. TableName is set only when
                                // UsesTable is true; otherwise it keeps whatever ManufacturerTable
                                // starts with.
                                ManufacturerTable mfrTable = new ManufacturerTable();
                                if (usesTable) {
                                    mfrTable.TableName = tableID;
                                }
                                mfrTable.UsesTable = usesTable;
                                mfrTable.Fields.AddRange(tableFieldArray);
                                mfrTable.PrimaryKeyFields.AddRange(keyFieldArray);
                                _uniqueInstance._manufacturerTable = mfrTable;
                            } else if (type == CIPTableType.ComponentManufacturerPart) {
                                // The same last-row-wins rule applies here. IsKey flags are not
                                // used for this table, and SaveToDatabase writes IsKey false for
                                // all of its fields.
                                ComponentManufacturerPartTable compMfrTable = new ComponentManufacturerPartTable();
                                compMfrTable.TableName = tableID;
                                compMfrTable.Fields.AddRange(tableFieldArray);
                                _uniqueInstance._componentManufacturerPartTable = compMfrTable;
                            }
                        }

                        // Manufacturer Tables are now listed separately, add them to the respective component tables for now.
                        foreach (ComponentTable componentTable in _uniqueInstance.ComponentTables) {
                            // Each component table ends with exactly one manufacturer entry, the
                            // shared ManufacturerTable object. If no Manufacturer row was read,
                            // that single entry is null.
                            if (componentTable.manufacturers == null) {
                                componentTable.manufacturers = new ManufacturerTableList();
                            }
                            componentTable.manufacturers.Clear();
                            componentTable.manufacturers.Add(_uniqueInstance.ManufacturerTable);
                        }
                    } catch {
                        _uniqueInstance = null;
                        throw;
                    }
                }
            }
            return _uniqueInstance;
        }

        /// <summary>
        /// Comparer for List.Sort. Null rows come first, then rows in ascending Order, then rows by
        /// display name (ColumnID when the name is blank) using culture-sensitive comparison. An
        /// Order that does not parse, including an empty value, counts as int.MaxValue and lands
        /// last. Example: (Order 1, "Size"), (Order empty, "Code") and (Order 1, blank name,
        /// ColumnID "Color") sort as Color, Size, Code.
        /// </summary>
        private static int CompareFieldDataRows(DataRow x, DataRow y) {
            int returnValue = 0;
            if (x == null) {
                if (y == null) {
                    return 0;
                } else {
                    returnValue = -1;
                }
            } else if (y == null) {
                returnValue = 1;
            } else {
                int xOrder;
                if (!int.TryParse(x["Order"].ToString(), out xOrder)) {
                    xOrder = int.MaxValue;
                }
                int yOrder;
                if (!int.TryParse(y["Order"].ToString(), out yOrder)) {
                    yOrder = int.MaxValue;
                }

                String xID = x["ColumnID"].ToString();
                String xDisplayName = x["DisplayName"].ToString();
                xDisplayName = xDisplayName.Trim() == "" ? xID : xDisplayName;

                String yID = y["ColumnID"].ToString();
                String yDisplayName = y["DisplayName"].ToString();
                yDisplayName = yDisplayName.Trim() == "" ? yID : yDisplayName;

                int orderCompare = xOrder.CompareTo(yOrder);
                if (orderCompare == 0) {
                    // Two rows with equal Order and equal name compare as 0, and because List.Sort
                    // is not stable they may come out in either order.
                    returnValue = xDisplayName.CompareTo(yDisplayName);
                } else {
                    returnValue = orderCompare;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Clears the cache without taking _lock, so the next load of either kind builds a new
        /// instance. Objects already returned to callers are not affected.
        /// </summary>
        public static void Unload() {
            _uniqueInstance = null;
        }

        // Simple incremental PN configuration
        [XmlAttribute(AttributeName = CIPConfiguration.COMPONENT_PN_PROPERTY)]
        public String ComponentPartNumberField {
            get { return componentPartNumberField; }
            set { componentPartNumberField = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.MANUFACTURER_PROPERTY)]
        public String ManufacturerNameField {
            get { return manufacturerNameField; }
            set { manufacturerNameField = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.MANUFACTURER_PN_PROPERTY)]
        public String ManufacturerPartNumberField {
            get { return manufacturerPartNumberField; }
            set { manufacturerPartNumberField = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.PART_TYPE_PROPERTY)]
        public String PartTypeField {
            get { return partTypeField; }
            set { partTypeField = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.INCREMENTAL_PN_ENABLED_PROPERTY)]
        public Boolean IncrementalPNEnabled {
            get { return incrementalPNEnabled; }
            set { incrementalPNEnabled = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.INCREMENTAL_PN_PREFIX_PROPERTY)]
        public String PartNumberPrefix {
            get { return pnPrefix; }
            set { pnPrefix = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.INCREMENTAL_PN_WIDTH_PROPERTY)]
        public int PartNumberWidth {
            get { return pnWidth; }
            set { pnWidth = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.PN_SORT_DIRECTION_PROPERTY)]
        public SortDirection PNSortDirection {
            get { return pnSortDirection; }
            set { pnSortDirection = value; }
        }

        [XmlAttribute(AttributeName = CIPConfiguration.IMPORT_EXPORT_SEPARATOR_PROPERTY)]
        public String ImportExportSeparator {
            get { return importExportSeparator; }
            set { importExportSeparator = value; }
        }

        /// <summary>
        /// Serialized as a ComponentTables element with one Table element per entry.
        /// </summary>
        [XmlArray(ElementName = "ComponentTables"), XmlArrayItem(ElementName = "Table")]
        public ComponentTableList ComponentTables {
            get { return _componentTables; }
            set { _componentTables = value; }
        }
        [XmlElement(ElementName = "ManufacturerTable")]
        public ManufacturerTable ManufacturerTable {
            get { return _manufacturerTable; }
            set { _manufacturerTable = value; }
        }
        [XmlElement(ElementName = "ComponentManufacturerPartTable")]
        public ComponentManufacturerPartTable ComponentManufacturerPartTable {
            get { return _componentManufacturerPartTable; }
            set { _componentManufacturerPartTable = value; }
        }


        /// <summary>
        /// pnSortDirection starts at the enum's zero value, and the two table fields start null
        /// until a load or setter fills them.
        /// </summary>
        protected SortDirection pnSortDirection;
        protected ComponentTableList _componentTables;
        protected ManufacturerTable _manufacturerTable;
        protected ComponentManufacturerPartTable _componentManufacturerPartTable;
        protected bool manufacturerPartStatusEnabled;
        protected SearchField manufacturerPartStatusField;
        protected SerializableDictionary<String, ManufacturerPartStatus> manufacturerPartStatusValues;

        /// <summary>
        /// An optional set of data that can be used to consolidate manufacturer part information
        /// </summary>
        [XmlAttribute(AttributeName = CIPConfiguration.MANUFACTURER_PART_STATUS_ENABLED_PROPERTY)]
        public Boolean ManufacturerPartStatusEnabled {
            get { return manufacturerPartStatusEnabled; }
            set { manufacturerPartStatusEnabled = value; }
        }

        /// <summary>
        /// The search field configuration that is used to control which value is used to determine the status grouping for a given component partnumber
        /// </summary>
        public SearchField ManufacturerPartStatusField {
            get { return manufacturerPartStatusField; }
            set { manufacturerPartStatusField = value; }
        }

        /// <summary>
        /// The way that the field values should be grouped into status types is a bit complicated. This is a optimized way of querying it
        /// </summary>
        public SerializableDictionary<String, ManufacturerPartStatus> ManufacturerPartStatusValues {
            get { return manufacturerPartStatusValues; }
            set { manufacturerPartStatusValues = value; }
        }

        /// <summary>
        /// Field initializers apply the defaults before any deserialized values are set, so an
        /// object built by XmlSerializer keeps the default for any attribute missing from the XML.
        /// </summary>
        protected String componentPartNumberField = CIPConfiguration.DEFAULT_COMPONENT_PN_FIELD;
        protected String manufacturerNameField = CIPConfiguration.DEFAULT_MANUFACTURER_FIELD;
        protected String manufacturerPartNumberField = CIPConfiguration.DEFAULT_MANUFACTURER_PN_FIELD;
        protected String partTypeField = CIPConfiguration.DEFAULT_PART_TYPE_FIELD;
        protected bool incrementalPNEnabled = CIPConfiguration.DEFAULT_INCREMENTAL_PN_ENABLED;
        protected String pnPrefix = CIPConfiguration.DEFAULT_PN_PREFIX;
        protected int pnWidth = CIPConfiguration.DEFAULT_PN_WIDTH;
        protected String importExportSeparator = CIPConfiguration.DEFAULT_IMPORT_EXPORT_SEPARATOR;

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor. The non-null list,
        /// SearchField and dictionary let LoadFromDatabase add to them without null checks.
        /// </summary>
        public CIPConfiguration() {
            _componentTables = new ComponentTableList();
            ManufacturerPartStatusField = new SearchField();
            manufacturerPartStatusValues = new SerializableDictionary<String, ManufacturerPartStatus>();
        }

        /// <summary>
        /// Take the current configuration and return it as an encoded xml string
        /// </summary>
        /// <returns></returns>
        public String XmlEncode() {
            // Serializing with this.GetType() includes the members of a subclass. The lock keeps
            // loads and database saves from running during serialization, but property setters are
            // not blocked.
            StringBuilder stringBuilder = new StringBuilder();
            StringWriter stringWriter = new StringWriter(stringBuilder);
            XmlSerializer serializer = new XmlSerializer(this.GetType());
            lock (_lock) {
                serializer.Serialize(stringWriter, this);
            }
            stringWriter.Close();

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Take the current configuration and save the serialized contents to a file at a given path
        /// </summary>
        /// <param name="path">A string representation of a file system path</param>
        public void SaveToFile(String path) {
            // The second StreamWriter argument false overwrites an existing file rather than
            // appending. The finally block closes the writer even when serialization throws, which
            // can leave a partly written file.
            XmlSerializer serializer = null;
            StreamWriter streamWriter = null;
            try {
                serializer = new XmlSerializer(this.GetType());
                streamWriter = new StreamWriter(path, false);
                lock (_lock) {
                    serializer.Serialize(streamWriter, this);
                    streamWriter.Flush();
                }
            } finally {
                if (streamWriter != null) {
                    streamWriter.Close();
                }
                serializer = null;
                streamWriter = null;
            }
        }

        /// <summary>
        /// Uses Global.dbAdapter, the same adapter the parameterless LoadFromDatabase reads from.
        /// </summary>
        public void SaveToDatabase() {
            SaveToDatabase(Global.dbAdapter);
        }
        /// <summary>
        /// Writes only the table and field layout as two DataTables; the scalar settings that
        /// LoadFromDatabase reads through GetProperty are not written here. Each field's Order is
        /// its position in the list, starting at 0, so a reload sorted by Order reproduces the
        /// current sequence.
        /// </summary>
        public void SaveToDatabase(ICIPDatabase databaseAdapter) {
            Global.Logger.LogInfo("Saving CIP Configuration");
            DataSet cipConfiguration = new DataSet("CIPConfiguration");

            DataTable cipTableConfiguration = new DataTable("CIPInformationTables");
            cipTableConfiguration.Columns.Add(new DataColumn("TableID", typeof(String)));
            cipTableConfiguration.Columns.Add(new DataColumn("DisplayName", typeof(String)));
            cipTableConfiguration.Columns.Add(new DataColumn("Type", typeof(String)));
            cipTableConfiguration.Columns.Add(new DataColumn("UsesTable", typeof(Boolean)));
            // These primary keys make TableID unique across all tables and (TableID, ColumnID)
            // unique across fields. A duplicate makes Rows.Add throw ConstraintException, for
            // example a component table and the manufacturer table with the same id.
            cipTableConfiguration.PrimaryKey = new DataColumn[] { cipTableConfiguration.Columns["TableID"] };

            DataTable cipFieldConfiguration = new DataTable("CIPInformationFields");
            cipFieldConfiguration.Columns.Add(new DataColumn("TableID", typeof(String)));
            cipFieldConfiguration.Columns.Add(new DataColumn("ColumnID", typeof(String)));
            cipFieldConfiguration.Columns.Add(new DataColumn("DisplayName", typeof(String)));
            cipFieldConfiguration.Columns.Add(new DataColumn("Type", typeof(String)));
            cipFieldConfiguration.Columns.Add(new DataColumn("Size", typeof(Int32)));
            cipFieldConfiguration.Columns.Add(new DataColumn("Order", typeof(Int32)));
            cipFieldConfiguration.Columns.Add(new DataColumn("IsKey", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("IsEditable", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("IsShown", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("IsSearchable", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("AllowsNull", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("AllowsRules", typeof(Boolean)));
            cipFieldConfiguration.Columns.Add(new DataColumn("IsUserEditable", typeof(Boolean)));
            cipFieldConfiguration.PrimaryKey = new DataColumn[] { cipFieldConfiguration.Columns["TableID"], cipFieldConfiguration.Columns["ColumnID"] };

            // The lock spans both building the rows and the adapter call, so a LoadFromDatabase or
            // XmlEncode on another thread waits until the save finishes.
            lock (_lock) {
                // The manufacturer and component-manufacturer-part blocks sit inside this check.
                // With a null component list, the adapter receives two empty tables.
                if (_componentTables != null) {
                    // Save off all component tables and their corresponding Field configurations
                    foreach (ComponentTable table in _componentTables) {
                        DataRow tableRow = cipTableConfiguration.NewRow();
                        tableRow["TableID"] = table.id;
                        tableRow["DisplayName"] = table.name;
                        tableRow["Type"] = CIPTableType.Component.ToString();
                        // UsesTable is written as false here; LoadFromDatabase reads this column
                        // only for the manufacturer table.
                        tableRow["UsesTable"] = false;
                        cipTableConfiguration.Rows.Add(tableRow);

                        int order = 0;
                        foreach (DataField tableField in table.fields) {
                            DataRow fieldRow = cipFieldConfiguration.NewRow();
                            fieldRow["TableID"] = table.id;
                            fieldRow["ColumnID"] = tableField.id;
                            fieldRow["DisplayName"] = tableField.name;
                            fieldRow["Type"] = tableField.isLink ? CIPFieldType.Link.ToString() : CIPFieldType.Text.ToString();
                            fieldRow["Size"] = tableField.size;
                            fieldRow["Order"] = order;
                            // Calling Equals on primaryKeyField requires every component table to
                            // have one, since a null primaryKeyField throws
                            // NullReferenceException. Only fields equal to it are marked as keys.
                            fieldRow["IsKey"] = table.primaryKeyField.Equals(tableField) ? true : false;
                            fieldRow["IsEditable"] = tableField.isEditable;
                            fieldRow["IsShown"] = tableField.isShown;
                            fieldRow["IsSearchable"] = tableField.isSearchable;
                            fieldRow["AllowsNull"] = tableField.allowsNull;
                            fieldRow["AllowsRules"] = tableField.allowsRules;
                            fieldRow["IsUserEditable"] = tableField.isUserEditable;

                            cipFieldConfiguration.Rows.Add(fieldRow);
                            order++;
                        }
                    }

                    if (_manufacturerTable != null) {
                        // Save off manufacturer tables and their corresponding Field configurations
                        ManufacturerTable mfrTable = _manufacturerTable;
                        String tableName = mfrTable.TableName;
                        DataRow tableRow = cipTableConfiguration.NewRow();
                        // A manufacturer with no table of its own and a blank name is stored under
                        // TableID "ManufacturerInnerTable". LoadFromDatabase sets TableName only
                        // when UsesTable is true, so that name is not restored on reload.
                        if (!mfrTable.UsesTable) {
                            if (tableName == null || tableName.Trim() == "") {
                                tableName = "ManufacturerInnerTable";
                            }
                        }
                        tableRow["TableID"] = tableName;
                        tableRow["DisplayName"] = tableName;
                        tableRow["Type"] = CIPTableType.Manufacturer.ToString();
                        tableRow["UsesTable"] = mfrTable.UsesTable;
                        cipTableConfiguration.Rows.Add(tableRow);

                        int order = 0;
                        foreach (DataField tableField in mfrTable.Fields) {
                            DataRow fieldRow = cipFieldConfiguration.NewRow();
                            fieldRow["TableID"] = tableName;
                            fieldRow["ColumnID"] = tableField.id;
                            fieldRow["DisplayName"] = tableField.name;
                            fieldRow["Type"] = tableField.isLink ? CIPFieldType.Link.ToString() : CIPFieldType.Text.ToString();
                            fieldRow["Size"] = tableField.size;
                            fieldRow["Order"] = order;
                            // Every manufacturer key field is marked, unlike component tables,
                            // where only primaryKeyField is.
                            fieldRow["IsKey"] = mfrTable.PrimaryKeyFields.Contains(tableField) ? true : false;
                            fieldRow["IsEditable"] = tableField.isEditable;
                            fieldRow["IsShown"] = tableField.isShown;
                            fieldRow["IsSearchable"] = tableField.isSearchable;
                            fieldRow["AllowsNull"] = tableField.allowsNull;
                            fieldRow["AllowsRules"] = tableField.allowsRules;
                            fieldRow["IsUserEditable"] = tableField.isUserEditable;

                            cipFieldConfiguration.Rows.Add(fieldRow);
                            order++;
                        }
                    }

                    if (_componentManufacturerPartTable != null) {
                        // Save off the component manufacturer part table and its corresponding Field configurations
                        ComponentManufacturerPartTable compMfrTable = _componentManufacturerPartTable;
                        String tableName = compMfrTable.TableName;
                        DataRow tableRow = cipTableConfiguration.NewRow();
                        tableRow["TableID"] = tableName;
                        tableRow["DisplayName"] = tableName;
                        tableRow["Type"] = CIPTableType.ComponentManufacturerPart.ToString();
                        tableRow["UsesTable"] = false;
                        cipTableConfiguration.Rows.Add(tableRow);

                        int order = 0;
                        foreach (DataField tableField in compMfrTable.Fields) {
                            DataRow fieldRow = cipFieldConfiguration.NewRow();
                            fieldRow["TableID"] = tableName;
                            fieldRow["ColumnID"] = tableField.id;
                            fieldRow["DisplayName"] = tableField.name;
                            fieldRow["Type"] = tableField.isLink ? CIPFieldType.Link.ToString() : CIPFieldType.Text.ToString();
                            fieldRow["Size"] = tableField.size;
                            fieldRow["Order"] = order;
                            fieldRow["IsKey"] = false;
                            fieldRow["IsEditable"] = tableField.isEditable;
                            fieldRow["IsShown"] = tableField.isShown;
                            fieldRow["IsSearchable"] = tableField.isSearchable;
                            fieldRow["AllowsNull"] = tableField.allowsNull;
                            fieldRow["AllowsRules"] = tableField.allowsRules;
                            fieldRow["IsUserEditable"] = tableField.isUserEditable;

                            cipFieldConfiguration.Rows.Add(fieldRow);
                            order++;
                        }
                    }
                }
                // Both tables are added even when empty. No DataRelation is created here, while
                // LoadFromDatabase reads fields through "Table_Fields", so the DataSet returned by
                // GetCIPConfiguration has to supply that relation.
                cipConfiguration.Tables.Add(cipTableConfiguration);
                cipConfiguration.Tables.Add(cipFieldConfiguration);

                // AcceptChanges marks every new row as Unchanged before the DataSet is handed to
                // SaveCIPConfiguration.
                cipConfiguration.AcceptChanges();
                databaseAdapter.SaveCIPConfiguration(cipConfiguration);
            }
        }
    }
}
