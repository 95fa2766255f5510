/*
 * Holds the distributor's name, the column that a sync stamps with its time, and the column
 * mappings. XmlSerializer fills these through the public setters when the section is read.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml.Serialization;

namespace SYDALIX.CIP.DistributorSearch.Future
{
    /// <summary>
    /// The distributor's settings, read from the FutureConfiguration section of the configuration
    /// file (registered with XmlSerializerSectionHandler).
    /// </summary>
    public class FutureConfiguration : IDistributorConfiguration
    {
        /// <summary>
        /// XmlSerializer leaves a missing attribute unset, so these initial values keep an absent
        /// Name or UpdateTimeField as an empty string.
        /// </summary>
        private string name = "";
        private string updateTimeField = "";
        private List<ManufacturerFieldMapping> manufacturerPartMappings = new List<ManufacturerFieldMapping>();

        public static FutureConfiguration LoadFromConfiguration()
        {
            // GetSection returns null when no FutureConfiguration section is declared, and the
            // cast passes that null through.
            return (FutureConfiguration)ConfigurationManager.GetSection("FutureConfiguration");
        }

        [XmlAttribute]
        public string Name { get { return name; } set { name = value; } }

        [XmlAttribute]
        public string UpdateTimeField { get { return updateTimeField; } set { updateTimeField = value; } }

        /// <summary>
        /// Each Mapping element sits directly under the root with no wrapping list element and
        /// becomes one ManufacturerFieldMapping.
        /// </summary>
        [XmlElement("Mapping")]
        public List<ManufacturerFieldMapping> ManufacturerPartMappings
        {
            get { return manufacturerPartMappings; }
            set { manufacturerPartMappings = value; }
        }
    }
}
