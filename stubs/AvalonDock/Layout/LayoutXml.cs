// Stand-in for Dirkster.AvalonDock (the XML form of the layout tree), written from this repo's callers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace AvalonDock.Layout
{
    /// <summary>
    /// Every node is written as an element named by its runtime type name, for example
    /// &lt;ExperimentLayoutDocument Title="..." /&gt;, and read back by finding the type of that
    /// name: first in this assembly, then in every other loaded assembly. This is the same form
    /// AnalyzerMasterLayoutRoot reads at the top of its tree, so both halves of the code meet.
    /// </summary>
    internal static class LayoutXml
    {
        private static readonly ConcurrentDictionary<string, Type> s_types = new();

        internal static void WriteElement(XmlWriter writer, object element)
        {
            writer.WriteStartElement(element.GetType().Name);
            ((IXmlSerializable)element).WriteXml(writer);
            writer.WriteEndElement();
        }

        /// <summary>Reads the element the reader stands on, end tag included.</summary>
        internal static object ReadElement(XmlReader reader)
        {
            var name = reader.LocalName;
            if (!s_types.TryGetValue(name, out var type))
            {
                type = FindType(name) ?? throw new ArgumentException("AvalonDock.LayoutRoot doesn't know how to deserialize " + name);
                s_types[name] = type;
            }
            var element = (IXmlSerializable)Activator.CreateInstance(type);
            element.ReadXml(reader);
            return element;
        }

        /// <summary>
        /// Reads the child elements of the element the reader stands on and consumes its end tag.
        /// </summary>
        internal static List<object> ReadChildElements(XmlReader reader)
        {
            var list = new List<object>();
            reader.MoveToElement();
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return list;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
                list.Add(ReadElement(reader));
            reader.ReadEndElement();
            return list;
        }

        private static Type FindType(string name)
        {
            var own = typeof(LayoutXml).Assembly;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a != own))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    if (type.Name == name && typeof(IXmlSerializable).IsAssignableFrom(type) && !type.IsAbstract)
                        return type;
                }
            }
            return null;
        }
    }
}
