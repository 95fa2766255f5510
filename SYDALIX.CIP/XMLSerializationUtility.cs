/*
 * Turns a value of type T into XmlSerializer text and back again. Deserialize throws
 * InvalidOperationException when the text is not a serialized T.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SYDALIX.CIP
{
    public static class XMLSerializationUtility
    {
        public static string Serialize<T>(T value)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }

        public static T Deserialize<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
