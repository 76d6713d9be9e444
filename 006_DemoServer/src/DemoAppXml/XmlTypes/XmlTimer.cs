using System;
using System.Xml.Linq;
using PRIVIVAN.AlbeRix.DigitalNetwork;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlPgn : BaseXmlType
    {
        public static readonly string TagName = "pgn";
        public string Pgn { get; private set; }
        public string IntervalValue { get; set; }
        public XmlData Data { get; set; }

        public static XmlPgn Parse(XElement element)
        {
            XmlPgn result = new XmlPgn();

            result.Pgn = GetAttribute("pgn", element, true);
            result.Data = XmlData.Parse(element);

            return result;
        }
    }

    class XmlPgns : BaseXmlTypeCollection<XmlPgn>
    {
        public static readonly string TagName = "pgns";
    }

    class XmlTimer : BaseXmlType
    {
        public static readonly string TagName = "timer";
        public string Name { get; private set; }
        public string IntervalValue { get; set; }
        public XmlOps Ops { get; private set; }

        public XmlTimer()
        {
            Ops = new XmlOps();
        }

        public static XmlTimer Parse(XElement element)
        {
            XmlTimer result = new XmlTimer();

            result.Name = GetAttribute("name", element, true);
            result.IntervalValue = GetAttribute("interval", element, true).ToLower();
           
            return result;
        }
    }

    class XmlTimers : BaseXmlTypeCollection<XmlTimer>
    {
        public static readonly string TagName = "timers";
    }
}
