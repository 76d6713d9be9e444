/*
 * Models a set operation. Parse requires both target and the all-lower-case bytelength attribute
 * and throws if either is absent. The parser attaches Data afterwards.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlSet : XmlDataOp
    {
        public static readonly string TagName = "set";
        public string Target { get; private set; }
        public string ByteLength { get; private set; }

        public static XmlSet Parse(XElement element)
        {
            XmlSet result = new XmlSet();

            result.Target = GetAttribute("target", element, true);
            result.ByteLength = GetAttribute("bytelength", element, true);

            return result;
        }
    }
}
