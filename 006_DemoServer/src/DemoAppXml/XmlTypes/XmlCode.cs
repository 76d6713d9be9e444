/*
 * Holds a code element's text; Parse reads nothing, so the parser sets Code afterwards.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlCode
    {
        public string Code { get; set; }

        public static readonly string TagName = "code";

        public static XmlCode Parse(XElement element)
        {
            return new XmlCode();
        }
    }
}
