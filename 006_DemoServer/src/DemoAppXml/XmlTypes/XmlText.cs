/*
 * Wraps a text data element; the shared data base constructor reads all of its attributes and its
 * value.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlText : BaseXmlTypeData
    {
        public static readonly string TagName = "text";

        public XmlText(XElement element)
            : base(element)
        {
        }

        public static XmlText Parse(XElement element)
        {
            return new XmlText(element);
        }
    }
}
