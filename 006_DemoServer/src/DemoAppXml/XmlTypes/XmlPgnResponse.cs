/*
 * Models a response tied to a pgn attribute, which Parse requires, and the pgnresponses list that
 * holds them. Ops is created in the constructor so the parser can append operations from every ops
 * child directly.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlPgnResponse : BaseXmlType
    {
        public static readonly string TagName = "pgnresponse";
        public string Pgn { get; private set; }
        public XmlOps Ops { get; private set; }

        public XmlPgnResponse()
        {
            Ops = new XmlOps();
        }

        public static XmlPgnResponse Parse(XElement element)
        {
            XmlPgnResponse result = new XmlPgnResponse();

            result.Pgn = GetAttribute("pgn", element, true);
            
            return result;
        }
    }

    class XmlPgnResponses : BaseXmlTypeCollection<XmlPgnResponse>
    {
        public static readonly string TagName = "pgnresponses";

    }
}
