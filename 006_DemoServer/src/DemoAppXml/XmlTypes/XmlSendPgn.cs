/*
 * Reads a sendPgn element's pgn, priority and data attributes as raw strings. Unlike in XmlPgn,
 * data is kept as text rather than turned into XmlData, and only pgn is fetched with the flag set
 * to true.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    internal class XmlSendPgn : BaseXmlTypeOp
    {
        public static readonly string TagName = "sendPgn";
        public string Pgn { get; private set; }
        public string Priority { get; private set; }
        public string Data { get; private set; }

        public static XmlSendPgn Parse(XElement element)
        {
            return new XmlSendPgn()
            {
                Pgn = GetAttribute("pgn", element, true),
                Priority = GetAttribute("priority", element, false),
                Data = GetAttribute("data", element, false),
            };
        }
    }
}
