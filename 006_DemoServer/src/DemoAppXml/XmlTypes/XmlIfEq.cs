/*
 * Models an ifeq operation. Its source, value and byteOffset attributes are all optional and read
 * as "" when absent. The parser fills Ops with the operations nested directly under the element,
 * in document order.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlIfEq : BaseXmlTypeOp
    {
        public static readonly string TagName = "ifeq";
        public string Source { get; private set; }
        public string ByteOffset { get; set; }
        public string Value { get; set; }
        public List<BaseXmlTypeOp> Ops { get; private set; }

        public XmlIfEq()
        {
            Ops = new List<BaseXmlTypeOp>();
        }

        public static XmlIfEq Parse(XElement element)
        {
            XmlIfEq result = new XmlIfEq();

            result.Source = GetAttribute("source", element);
            result.Value = GetAttribute("value", element);
            result.ByteOffset = GetAttribute("byteOffset", element);

            return result;
        }
    }
}
