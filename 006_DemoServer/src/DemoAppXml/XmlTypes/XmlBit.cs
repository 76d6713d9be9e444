/*
 * Wraps a bit data element; the shared data base constructor reads all of its attributes and its
 * value.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlBit : BaseXmlTypeData
    {
        public static readonly string TagName = "bit";

        public XmlBit(XElement element)
            : base(element)
        {
        }

        public static XmlBit Parse(XElement element)
        {
            return new XmlBit(element);
        }
    }
}
