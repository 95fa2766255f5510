using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SYDALIX.CIP.DistributorSearch
{
    public enum DistributorFieldType
    {
        Standard,
        Attribute
    }

    public class DistributorFieldValue
    {
        private string name;
        private object value;
        private DistributorFieldType type;

        public DistributorFieldValue(string name, object value, DistributorFieldType type)
        {
            this.name = name;
            this.value = value;
            this.type = type;
        }

        public string Name { get { return name; } }

        public object Value { get { return value; } }

        public DistributorFieldType Type { get { return type; } }
    }

    /// <summary>
    /// The fields of one distributor part, by field name.
    /// </summary>
    public class DistributorFieldValueSet : Dictionary<string, DistributorFieldValue>
    {
    }

    /// <summary>
    /// Maps a manufacturer table column (CISField) to a distributor field. Sync columns are
    /// refreshed by DistributorSync; the DistributorPartNumberMapping column holds the
    /// distributor's part number that the sync searches by.
    /// </summary>
    public class ManufacturerFieldMapping
    {
        [XmlAttribute]
        public string CISField;

        [XmlElement("DistributorField")]
        public List<string> DistributorField = new List<string>();

        [XmlAttribute]
        public bool Sync;

        [XmlAttribute]
        public bool DistributorPartNumberMapping;
    }
}
