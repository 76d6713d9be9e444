/*
 * Models a timer and the timers list that holds them. Name and period are required attributes kept
 * as raw strings, and Parse throws if either is missing. Ops is created inline so the parser can
 * append operations from the timer's ops children.
 */
using System.Xml.Linq;


namespace DemoServer.DemoAppXml.XmlTypes
{
    internal class XmlTimer : BaseXmlType
    {
        public static readonly string TagName = "timer";

        public string Name { get; private set; }
        public string Period { get; private set; }

        public XmlOps Ops { get; private set; } = new XmlOps();

        public static XmlTimer Parse(XElement element)
        {
            return new XmlTimer()
            {
                Name = GetAttribute("name", element, true),
                Period = GetAttribute("period", element, true),
            };
        }
    }

    internal class XmlTimers : BaseXmlTypeCollection<XmlTimer>
    {
        public static readonly string TagName = "timers";
    }
}
