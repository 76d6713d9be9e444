using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlVar : BaseXmlType
    {
        public static readonly string TagName = "var";
        public string Name { get; private set; }
        public XmlData Data { get; set; }
        public XmlExpression Expression { get; set; }

        public XmlVar()
        {
            
        }

        public static XmlVar Parse(XElement element)
        {
            XmlVar result = new XmlVar();
            result.Name = GetAttribute("name", element, true);
            return result;
        }
    }

    class XmlVars : BaseXmlTypeCollection<XmlVar>
    {
        public static readonly string TagName = "vars";
    }
}
