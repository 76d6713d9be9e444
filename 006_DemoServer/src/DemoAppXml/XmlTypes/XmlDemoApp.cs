using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    /// <summary>
    /// Describes the XML data for the demo application.
    /// </summary>
    /// <remarks>
    /// The appliocation root node must be of type 'demoapp'.  This type
    /// can define one or more elements of type 'democontrollers'.
    /// </remarks>
    class XmlDemoApp : BaseXmlType
    {
        /// <summary>
        /// Stores the tag name for this element.
        /// </summary>
        public static readonly string TagName = "demoapp";

        /// <summary>
        /// Gets the name of this demo application.
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Gets the controllers on whose behalf the application simulates
        /// CAN communications.
        /// </summary>
        public XmlDemoControllers Controllers { get; private set; }

        public XmlDemoApp()
        {
            Controllers = new XmlDemoControllers();
        }

        /// <summary>
        /// Parses the specified element for a demo application.
        /// </summary>
        /// <param name="element">
        /// The element to be parsed.
        /// </param>
        public static XmlDemoApp Parse(XElement element)
        {
            XmlDemoApp result = new XmlDemoApp();
            
            result.Name = GetAttribute("name", element, true);
            
            return result;
        }
    }
}
