/*
 * Adds an attribute to the first AttachedDocument element of an XmlDocument, changing that
 * document in place, by way of a tag-name lookup helper.
 */
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace wcfCalvidorAutoFactura.Clases
{
    public class UtilidadesXml
    {
        public XmlDocument agregarAtributo(XmlDocument xml, string name, string value)
        {
            XmlNode _element = GetElementTagName(xml, "AttachedDocument", 0);
            XmlAttribute attr = xml.CreateAttribute(name);
            attr.Value = value;
            // Append replaces any existing attribute of the same name. If the document has no
            // AttachedDocument element, the indexer returns null and this line throws.
            _element.Attributes.Append(attr);
            return xml;
        }

        public XmlNode GetElementTagName(XmlDocument xml, string nameElement, int Position)
        {
            XmlNodeList nodeGetsElement;
            nodeGetsElement = xml.GetElementsByTagName(nameElement);
            XmlNode nodeElement;
            nodeElement = nodeGetsElement[Position];
            return nodeElement;
        }
    }
}
