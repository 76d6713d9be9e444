/*
 * Shared base classes for the XML model: attribute reading with optional enforcement, a base that
 * owns a list, and a data base that captures the position and value attributes common to bit,
 * byte, bytes and text. The op classes let mixed operations share one list, and let some of them
 * carry a data payload.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DemoServer.DemoAppXml.XmlTypes
{
    class BaseXmlType
    {
        /// <summary>
        /// Returns the attribute's text when it is present. When it is missing, this throws if
        /// required is true and otherwise returns an empty string, so callers get "" rather than
        /// null. The attribute name must match exactly, including case.
        /// </summary>
        protected static string GetAttribute(string attributeName, XElement element, bool required = false)
        {
            string result = null;

            XAttribute attribute = element.Attribute(attributeName);
            if (attribute != null)
            {
                result = attribute.Value;
            }
            else
            {
                if (required)
                {
                    throw new Exception(string.Format(
                        "The attribute {0} is required for element {1}", attributeName,
                            element.Name));
                }
                else
                {
                    result = "";
                }
            }

            return result;
        }
    }

    class BaseXmlTypeCollection<T> : BaseXmlType where T : BaseXmlType
    {
        public List<T> Collection { get; protected set; }

        public BaseXmlTypeCollection()
        {
            Collection = new List<T>();
        }
    }

    class BaseXmlTypeData : BaseXmlType
    {
        public string Name { get; protected set; }
        public string ByteOffset { get; protected set; }
        public string BitPosition { get; protected set; }
        public string BitLength { get; protected set; }
        public string TargetByteOffset { get; protected set; }
        public string Value { get; protected set; }

        /// <summary>
        /// Value falls back to the element's text when the data attribute is absent or empty, and
        /// ByteOffset defaults to "0". For example, &lt;byte&gt;7&lt;/byte&gt; gives Value "7",
        /// ByteOffset "0", and "" for the other properties.
        /// </summary>
        public BaseXmlTypeData(XElement element)
        {
            Name = GetAttribute("name", element, false);
            ByteOffset = GetAttribute("byteOffset", element, false);
            BitPosition = GetAttribute("bitPosition", element, false);
            BitLength = GetAttribute("bitLength", element, false);
            TargetByteOffset = GetAttribute("targetByteOffset", element, false);
            Value = GetAttribute("data", element, false);
            if (Value == "")
            {
                Value = element.Value;
            }
            if (ByteOffset == "")
            {
                ByteOffset = "0";
            }
        }
    }

    class BaseXmlTypeOp : BaseXmlType
    {
    }

    class XmlDataOp : BaseXmlTypeOp
    {
        public XmlData Data { get; set; }
    }

}
