// Stand-in for the maker's ContactCenter socket library: XML form of the objects the CCA server sends and takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ContactCenter
{
    public static class CcaObjectSerializer
    {
        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });

        public static string SerializeObject(object o)
        {
            return ToElement(o).ToString(SaveOptions.DisableFormatting);
        }

        public static string SerializeObjects<T>(IEnumerable<T> objects, string rootName)
        {
            return new XElement(rootName, objects.Select(o => ToElement(o))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Reads an object whose root element may carry any name; elements left out keep their defaults.
        /// Null when the XML is empty or does not fit the type.
        /// </summary>
        public static T DeserializeObject<T>(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return default(T);
            try
            {
                return FromElement<T>(XElement.Parse(xml));
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>Reads the children of the root element rootName; empty when the XML is empty or does not fit.</summary>
        public static List<T> DeserializeObjects<T>(string xml, string rootName)
        {
            List<T> list = new List<T>();
            if (string.IsNullOrWhiteSpace(xml))
                return list;
            try
            {
                XElement root = XElement.Parse(xml);
                if (root.Name.LocalName != rootName)
                    return list;
                foreach (XElement e in root.Elements())
                    list.Add(FromElement<T>(e));
            }
            catch (Exception)
            {
                list.Clear();
            }
            return list;
        }

        private static XElement ToElement(object o)
        {
            XmlSerializer serializer = new XmlSerializer(o.GetType());
            XDocument doc = new XDocument();
            using (XmlWriter w = doc.CreateWriter())
                serializer.Serialize(w, o, NoNamespaces);
            return doc.Root;
        }

        private static T FromElement<T>(XElement e)
        {
            XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootAttribute));
            e.Name = XName.Get(string.IsNullOrEmpty(root?.ElementName) ? typeof(T).Name : root.ElementName, root?.Namespace ?? "");
            using (XmlReader r = e.CreateReader())
                return (T)new XmlSerializer(typeof(T)).Deserialize(r);
        }
    }
}
