/*
 * Models a democontroller and the democontrollers list that holds them. Parse requires both name
 * and sourceAddress and throws if either is absent; both are kept as raw strings. The constructor
 * creates all four child collections empty, so the parser can append pgns, timers, responses and
 * vars to them directly.
 */
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlDemoController : BaseXmlType
    {
        public static readonly string TagName = "democontroller";
        public string Name { get; private set; }
        public string SourceAddress { get; private set; }
        public XmlPgns Pgns { get; set; }
        public XmlTimers Timers { get; set; }
        public XmlPgnResponses PgnResponses { get; set; }
        public XmlVars Vars { get; set; }

        public XmlDemoController()
        {
            Pgns = new XmlPgns();
            Timers = new XmlTimers();
            PgnResponses = new XmlPgnResponses();
            Vars = new XmlVars();
        }
        
        public static XmlDemoController Parse(XElement element)
        {
            XmlDemoController result = new XmlDemoController();

            result.Name = GetAttribute("name", element, true);
            result.SourceAddress = GetAttribute("sourceAddress", element, true);

            return result;
        }
    }

    class XmlDemoControllers : BaseXmlTypeCollection<XmlDemoController>
    {
        public static readonly string TagName = "democontrollers";

    }
}
