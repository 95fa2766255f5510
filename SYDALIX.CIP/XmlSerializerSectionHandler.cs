using System;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace SYDALIX.CIP
{
    /// <summary>
    /// Reads a configuration file section into a T with XmlSerializer; the section's element is T's
    /// root element. Registered as
    /// type="SYDALIX.CIP.XmlSerializerSectionHandler`1[[SYDALIX.CIP.CIPConfiguration, SYDALIX.CIP]], SYDALIX.CIP".
    /// </summary>
    public class XmlSerializerSectionHandler<T> : IConfigurationSectionHandler
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            return new XmlSerializer(typeof(T)).Deserialize(new XmlNodeReader(section));
        }
    }
}
