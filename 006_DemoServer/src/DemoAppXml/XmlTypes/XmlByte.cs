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
             XmlByte result = new XmlByte(element);
            return result;
        }
    }
}
