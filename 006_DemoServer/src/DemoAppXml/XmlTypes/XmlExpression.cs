/*
 * Models an expression element. Parse requires the return attribute, and Code stays null unless
 * the parser finds a code child.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlExpression : BaseXmlType
    {
        public static readonly string TagName = "expression";
        public string ReturnType { get; private set; }
        public XmlCode Code { get; set; }

        public static XmlExpression Parse(XElement element)
        {
            XmlExpression result = new XmlExpression();
            result.ReturnType = GetAttribute("return", element, true);

            return result;
        }
    }
}
