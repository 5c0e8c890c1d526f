using System;
using System.Collections.Generic;
using System.Resources;
using System.Xml;
using System.Xml.Schema;

namespace Mivolix.Action
{
    internal static class SerializationUtility
    {
        public static void WriteBooleanElement(XmlWriter writer, string name, bool value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value);
            writer.WriteEndElement();
        }

        public static void SkipElement(XmlReader reader)
        {
            reader.Skip();
        }

        /// <summary>
        /// The reader must be on the scope element's start tag, and the loop ends at its matching
        /// end tag or at the end of the input.
        /// </summary>
        public static void ParseTree(XmlReader reader, Dictionary<string, XmlElementFoundEventHandler> handlers, string scopeName)
        {
            int depth = reader.Depth;

            reader.Read(); // step into the element

            for (;;)
            {
                if (reader.EOF)
                    break;

                // Depth is compared with the starting depth so that a nested element of the same
                // name does not end the scope early. The end tag is checked before any element is
                // read, as it comes right after the start tag of an empty scope.
                if ((depth == reader.Depth) && (reader.NodeType == XmlNodeType.EndElement) && (reader.Name.Equals(scopeName)))
                {
                    reader.ReadEndElement();
                    break;
                }

                // A handler must consume its whole element, as ReadElementString does, or the loop
                // reads the same node again.
                if (handlers.ContainsKey(reader.Name))
                {
                    handlers[reader.Name]();
                }
                else
                {
                    SkipElement(reader);
                }
            }
        }
    }
}
