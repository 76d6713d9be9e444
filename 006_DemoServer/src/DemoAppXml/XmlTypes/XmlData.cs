using System.Collections.Generic;
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class XmlData : BaseXmlType
    {
        public static readonly string TagName = "data";
        public string Source { get; private set; }
        public List<BaseXmlTypeData> Data { get; private set; }

        public XmlData()
        {
            Data = new List<BaseXmlTypeData>();
        }

        /// <summary>
        /// Parses the specified element for a data tag.
        /// </summary>
        /// <param name="element">
        /// The element to be parsed.
        /// </param>
        public static XmlData Parse(XElement element)
        {
            XmlData result = new XmlData();
            result.Source = GetAttribute("source", element);

            return result;
        }
    }
}
