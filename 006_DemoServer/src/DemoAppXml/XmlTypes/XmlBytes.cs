/*
 * Models a bytes data element. The base constructor reads the common attributes and value, then
 * Parse adds count, ignore and mask, each optional and "" when absent.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlBytes : BaseXmlTypeData
    {
        public static readonly string TagName = "bytes";
        public string Count { get; set; }
        public string IgnoreValue { get; set; }
        public string Mask { get; set; }

        public XmlBytes(XElement element)
            : base(element)
        {
        }

        public static XmlBytes Parse(XElement element)
        {
            XmlBytes result = new XmlBytes(element);
            result.Count = GetAttribute("count", element);
            result.IgnoreValue = GetAttribute("ignore", element);
            result.Mask = GetAttribute("mask", element);

            return result;
        }
    }
}
