/*
 * Reads a var element, along with its vars collection type. Parse sets only the name, so Data and
 * Expression stay null until they are assigned through their public setters.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    internal class XmlVar : BaseXmlType
    {
        public static readonly string TagName = "var";

        public string Name { get; private set; }

        public XmlData Data { get; set; }
        public XmlExpression Expression { get; set; }


        public static XmlVar Parse(XElement element)
        {
            return new XmlVar()
            {
                Name = GetAttribute("name", element, true)
            };
        }
    }

    internal class XmlVars : BaseXmlTypeCollection<XmlVar>
    {
        public static readonly string TagName = "vars";
    }
}
