/*
 * Reads a pgn element's name, pgn and priority attributes as strings. XmlPgns is the matching
 * collection for a pgns element.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    internal class XmlPgn : BaseXmlType
    {
        public static readonly string TagName = "pgn";

        public string Name { get; private set; }
        public string Pgn { get; private set; }
        public string Priority { get; private set; }

        public XmlData Data { get; set; }

        public static XmlPgn Parse(XElement element)
        {
            XmlData data = null;
            // When the element has a non-empty data attribute, the whole element is handed to
            // XmlBytes inside a new XmlData; otherwise Data stays null.
            if (!string.IsNullOrEmpty(GetAttribute("data", element, false)))
            {
                data = new XmlData();
                data.Data.Add(new XmlBytes(element));
            }

            return new XmlPgn()
            {
                Name = GetAttribute("name", element, true),
                Pgn = GetAttribute("pgn", element, true),
                Priority = GetAttribute("priority", element, false),
                Data = data
            };
        }
    }

    internal class XmlPgns : BaseXmlTypeCollection<XmlPgn>
    {
        public static readonly string TagName = "pgns";
    }
}
