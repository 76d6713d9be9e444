/*
 * Turns demo application XML text into a tree of typed objects by walking the document from the
 * top down. Parse checks the root element. Each helper first lets the matching type's static Parse
 * read that element's own attributes. It then scans the element's direct children, hands the tags
 * it knows to further helpers, and appends their results to collections the parent object already
 * holds. Tags that match nothing are skipped without error. Any exception from the XML reader or
 * from a required-attribute check anywhere in the tree is caught once, in Parse.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using PRIVIVAN.AlbeRix.Logging;
using DemoServer.DemoAppXml.XmlTypes;

namespace DemoServer.DemoAppXml
{
    static class DemoAppXmlParser
    {
        /// <summary>
        /// Holds the parse output; Apps starts empty and is filled only by Parse.
        /// </summary>
        public class XmlObjects
        {
            public List<XmlDemoApp> Apps { get; private set; }

            public XmlObjects()
            {
                Apps = new List<XmlDemoApp>();
            }
        }

        /// <summary>
        /// Always returns an XmlObjects, never null. An XDocument has exactly one root element, so
        /// Apps ends up with at most one entry: one when the root is a demoapp tag, and none when
        /// the root is some other tag or parsing fails. Malformed XML or a missing required
        /// attribute throws inside the try and is logged. Apps is then left empty, because the app
        /// is added only after ParseDemoApp returns.
        /// </summary>
        public static XmlObjects Parse(string xmlText)
        {
            XmlObjects result = new XmlObjects();
            
            try
            {
                XDocument xDocument = XDocument.Parse(xmlText);
            
                IEnumerable<XElement> testElements = xDocument.Elements();
                foreach (XElement testElement in testElements)
                {
                    //  See if this tag is a demo app tag.
                    string name = testElement.Name.LocalName.ToLower();
                    // The local name was lower-cased before this comparison, so the match ignores
                    // case and any namespace; DemoApp and a namespaced demoapp are both accepted.
                    if (name == XmlDemoApp.TagName)
                    {
                        XmlDemoApp demoApp = ParseDemoApp(testElement);
                        result.Apps.Add(demoApp);
                    }
                }
            }
            catch(Exception exc)
            {
                PRIVIVAN.AlbeRix.Logging.Log.AppLog.ErrorException("Failed to parse demo application XML.", exc);
            }

            return result;
        }

        /// <summary>
        /// Builds the app from its attributes, then looks only two levels down: democontrollers
        /// children of the app, and democontroller children of those. Several democontrollers
        /// wrappers are allowed, and all of them feed the same Controllers collection. A
        /// democontroller placed directly under demoapp is ignored.
        /// </summary>
        private static XmlDemoApp ParseDemoApp(XElement element)
        {
            XmlDemoApp result = XmlDemoApp.Parse(element);

            IEnumerable<XElement> testElements = element.Elements();
            foreach (XElement testElement in testElements)
            {
                //  See if this tag is a demo controllers tag.
                string name = testElement.Name.LocalName.ToLower();
                if (name == XmlDemoControllers.TagName)
                {
                    IEnumerable<XElement> controllerElements = testElement.Elements();
                    foreach (XElement controllerElement in controllerElements)
                    {
                        name = controllerElement.Name.LocalName.ToLower();
                        if (name == XmlDemoController.TagName)
                        {
                            XmlDemoController controller = ParseDemoController(controllerElement);
                            result.Controllers.Collection.Add(controller);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the controller's attributes, then matches each direct child against four wrapper
        /// tags (pgns, timers, pgnresponses, vars). Inside a wrapper it parses only the matching
        /// item tag, for example pgn inside pgns. Repeated wrappers append to the same collection.
        /// An item tag in the wrong wrapper, such as timer inside pgns, is dropped.
        /// </summary>
        private static XmlDemoController ParseDemoController(XElement element)
        {
            XmlDemoController result = XmlDemoController.Parse(element);

            IEnumerable<XElement> testElements = element.Elements();
            foreach (XElement testElement in testElements)
            {
                //  See if this tag is a PGNs tag.
                string name = testElement.Name.LocalName.ToLower();
                if (name == XmlPgns.TagName)
                {
                    IEnumerable<XElement> pgnElements = testElement.Elements();
                    foreach (XElement pgnElement in pgnElements)
                    {
                        name = pgnElement.Name.LocalName.ToLower();
                        if (name == XmlPgn.TagName)
                        {
                            XmlPgn pgn = ParsePgn(pgnElement);
                            result.Pgns.Collection.Add(pgn);
                        }
                    }
                }
                else if (name == XmlTimers.TagName)
                {
                    IEnumerable<XElement> timerElements = testElement.Elements();
                    foreach (XElement timerElement in timerElements)
                    {
                        name = timerElement.Name.LocalName.ToLower();
                        if (name == XmlTimer.TagName)
                        {
                            XmlTimer timer = ParseTimer(timerElement);
                            result.Timers.Collection.Add(timer);
                        }
                    }
                }
                else if (name == XmlPgnResponses.TagName)
                {
                    IEnumerable<XElement> pgnResponseElements = testElement.Elements();
                    foreach (XElement pgnResponseElement in pgnResponseElements)
                    {
                        name = pgnResponseElement.Name.LocalName.ToLower();
                        if (name == XmlPgnResponse.TagName)
                        {
                            XmlPgnResponse pgnResponse = ParsePgnResponse(pgnResponseElement);
                            result.PgnResponses.Collection.Add(pgnResponse);
                        }
                    }
                }
                else if (name == XmlVars.TagName)
                {
                    IEnumerable<XElement> varElements = testElement.Elements();
                    foreach (XElement varElement in varElements)
                    {
                        name = varElement.Name.LocalName.ToLower();
                        if (name == XmlVar.TagName)
                        {
                            XmlVar varOp = ParseVar(varElement);
                            result.Vars.Collection.Add(varOp);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Child data tags are consulted only when XmlPgn.Parse left Data null. If several data
        /// children exist, each one overwrites the previous, so the final one wins.
        /// </summary>
        private static XmlPgn ParsePgn(XElement element)
        {
            XmlPgn result = XmlPgn.Parse(element);

            //  If the data attribute not supplied, then look for the data tag.
            if(result.Data == null)
            {
                IEnumerable<XElement> testElements = element.Elements();
                foreach (XElement testElement in testElements)
                {
                    //  See if this tag is a data tag.
                    string name = testElement.Name.LocalName.ToLower();
                    if (name == XmlData.TagName)
                    {
                        result.Data = ParseData(testElement);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only ops wrappers are read. Each wrapper's operations are appended to the timer's single
        /// Ops list, so two ops tags under one timer produce one combined list in document order.
        /// </summary>
        private static XmlTimer ParseTimer(XElement element)
        {
            XmlTimer result = XmlTimer.Parse(element);

            IEnumerable<XElement> testElements = element.Elements();
            foreach (XElement testElement in testElements)
            {
                //  See if this tag is an ops tag.
                string name = testElement.Name.LocalName.ToLower();
                if (name == XmlOps.TagName)
                {
                    ParseOps(result.Ops.Collection, testElement);
                }
            }

            return result;
        }

        /// <summary>
        /// Same pattern as ParseTimer: every ops child adds to the response's Ops list in document
        /// order.
        /// </summary>
        private static XmlPgnResponse ParsePgnResponse(XElement element)
        {
            XmlPgnResponse result = XmlPgnResponse.Parse(element);

            IEnumerable<XElement> testElements = element.Elements();
            foreach (XElement testElement in testElements)
            {
                //  See if this tag is an ops tag.
                string name = testElement.Name.LocalName.ToLower();
                if (name == XmlOps.TagName)
                {
                    ParseOps(result.Ops.Collection, testElement);
                }
            }


            return result;
        }

        /// <summary>
        /// A var may carry a data child, an expression child, or both. Each is stored in its own
        /// property, and a later duplicate of the same tag replaces the earlier one.
        /// </summary>
        private static XmlVar ParseVar(XElement element)
        {
            XmlVar result = XmlVar.Parse(element);

            IEnumerable<XElement> testElements = element.Elements();
            foreach (XElement testElement in testElements)
            {
                string name = testElement.Name.LocalName.ToLower();
                if(name == XmlData.TagName)
                {
                    result.Data = ParseData(testElement);
                }
                else if(name == XmlExpression.TagName)
                {
                    result.Expression = ParseExpression(testElement);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends the recognised operations among the element's children to ops, keeping their
        /// order. Tags that ParseOp does not know yield null and are left out.
        /// </summary>
        private static void ParseOps(List<BaseXmlTypeOp> ops, XElement element)
        {
            IEnumerable<XElement> innerElements = element.Elements();
            foreach (XElement innerElement in innerElements)
            {
                BaseXmlTypeOp op = ParseOp(innerElement);
                if (op != null)
                {
                    ops.Add(op);
                }
            }
        }

        /// <summary>
        /// Maps an op tag to its parser and returns null for anything else. Here the full XName is
        /// compared with the tag string, not the lower-cased local name. The op tag must therefore
        /// be written in exactly that case and without a namespace.
        /// </summary>
        private static BaseXmlTypeOp ParseOp(XElement element)
        {
            BaseXmlTypeOp result = null;

            if (element.Name == XmlSendPgn.TagName)
            {
                result = ParseSendPgn(element);
            }
            else if (element.Name == XmlCopy.TagName)
            {
                result = ParseCopy(element);
            }
            else if (element.Name == XmlIfEq.TagName)
            {
                result = ParseIfEq(element);
            }
            else if (element.Name == XmlSet.TagName)
            {
                result = ParseSet(element);
            }

            return result;
        }

        /// <summary>
        /// Target comes from XmlCopy.Parse. The payload comes from a data child; the last one wins
        /// if there are several, and Data stays null when there is none.
        /// </summary>
        private static XmlCopy ParseCopy(XElement element)
        {
            XmlCopy result = XmlCopy.Parse(element);

            IEnumerable<XElement> innerElements = element.Elements();
            foreach (XElement innerElement in innerElements)
            {
                //  See if this tag is a data tag.
                string name = innerElement.Name.LocalName.ToLower();
                if (name == XmlData.TagName)
                {
                    result.Data = ParseData(innerElement);
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors ParseCopy: attributes come from XmlSet.Parse and the payload from the last data
        /// child.
        /// </summary>
        private static XmlSet ParseSet(XElement element)
        {
            XmlSet result = XmlSet.Parse(element);

            IEnumerable<XElement> innerElements = element.Elements();
            foreach (XElement innerElement in innerElements)
            {
                //  See if this tag is a data tag.
                string name = innerElement.Name.LocalName.ToLower();
                if (name == XmlData.TagName)
                {
                    result.Data = ParseData(innerElement);
                }
            }

            return result;
        }

        private static XmlSendPgn ParseSendPgn(XElement element)
        {
            return XmlSendPgn.Parse(element);
        }

        /// <summary>
        /// Collects bit, bytes, byte and text children into XmlData.Data in document order, so the
        /// list order matches the order of the pieces in the XML. Other child tags are skipped.
        /// </summary>
        private static XmlData ParseData(XElement element)
        {
            XmlData result = XmlData.Parse(element);
            IEnumerable<XElement> dataElements = element.Elements();
            foreach (XElement dataElement in dataElements)
            {
                string name = dataElement.Name.LocalName.ToLower();
                if (name == XmlBit.TagName)
                {
                    XmlBit bitData = ParseBit(dataElement);
                    result.Data.Add(bitData);
                }
                else if (name == XmlBytes.TagName)
                {
                    XmlBytes bytesData = ParseBytes(dataElement);
                    result.Data.Add(bytesData);
                }
                else if (name == XmlByte.TagName)
                {
                    XmlByte byteData = ParseByte(dataElement);
                    result.Data.Add(byteData);
                }
                else if (name == XmlText.TagName)
                {
                    XmlText textData = ParseText(dataElement);
                    result.Data.Add(textData);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the expression's attributes, then keeps the last code child, if any, as Code.
        /// </summary>
        private static XmlExpression ParseExpression(XElement element)
        {
            XmlExpression result = XmlExpression.Parse(element);

            IEnumerable<XElement> expressionElements = element.Elements();
            foreach (XElement expressionElement in expressionElements)
            {
                string name = expressionElement.Name.LocalName.ToLower();
                if (name == XmlCode.TagName)
                {
                    result.Code = ParseCode(expressionElement);
                }
            }

            return result;
        }

        /// <summary>
        /// element.Value concatenates the text of the element and all its descendants, so any
        /// markup nested inside a code tag is flattened to its text.
        /// </summary>
        private static XmlCode ParseCode(XElement element)
        {
            XmlCode result = XmlCode.Parse(element);
            result.Code = element.Value.ToString();

            return result;
        }


        /// <summary>
        /// Single-element counterpart of the dispatch in ParseData. It returns the typed data
        /// object for a bit, bytes, byte or text tag, and null for any other tag.
        /// </summary>
        private static BaseXmlTypeData ParseDataType(XElement element)
        {
            BaseXmlTypeData result = null;
            string name = element.Name.LocalName.ToLower();

            if (name == XmlBit.TagName)
            {
                result = ParseBit(element);
            }
            else if (name == XmlBytes.TagName)
            {
                result = ParseBytes(element);
            }
            else if (name == XmlByte.TagName)
            {
                result = ParseByte(element);
            }
            else if (name == XmlText.TagName)
            {
                result = ParseText(element);
            }

            return result;
        }

        /// <summary>
        /// Each direct child goes through ParseOp, so an ifeq can nest any op, including further
        /// ifeq blocks, to any depth. These children sit directly under ifeq, not inside an ops
        /// wrapper.
        /// </summary>
        private static XmlIfEq ParseIfEq(XElement element)
        {
            XmlIfEq result = XmlIfEq.Parse(element);

            IEnumerable<XElement> innerElements = element.Elements();
            foreach (XElement innerElement in innerElements)
            {
                result.Ops.Add(ParseOp(innerElement));
            }

            return result;
        }

        /// <summary>
        /// These four leaf parsers add nothing beyond each type's own Parse; all reading of
        /// attributes and text happens in the data base constructor.
        /// </summary>
        private static XmlBit ParseBit(XElement element)
        {
            return XmlBit.Parse(element);
        }
        private static XmlBytes ParseBytes(XElement element)
        {
            return XmlBytes.Parse(element);
        }

        private static XmlByte ParseByte(XElement element)
        {
            return XmlByte.Parse(element);
        }

        private static XmlText ParseText(XElement element)
        {
            return XmlText.Parse(element);
        }
    }
}
