/*
 * Wraps a byte data element; the shared data base constructor reads all of its attributes and its
 * value.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlByte : BaseXmlTypeData
    {
        public static readonly string TagName = "byte";

        public XmlByte(XElement element)
            : base(element)
        {
        }

        public static XmlByte Parse(XElement element)
        {
            return new XmlByte(element);
        }
    }
}
