/*
 * Models a copy operation. Its target attribute is required, so Parse throws when it is missing;
 * the parser attaches Data afterwards.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlCopy : XmlDataOp
    {
        public static readonly string TagName = "copy";
        public string Target { get; private set; }

        public static XmlCopy Parse(XElement element)
        {
            XmlCopy result = new XmlCopy();

            result.Target = GetAttribute("target", element, true);

            return result;
        }
    }
}
