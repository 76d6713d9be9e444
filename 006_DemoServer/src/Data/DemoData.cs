/*
 * Builds from demo-app XML what the demo server runs: for each controller, keyed by source
 * address, its variables, the PGNs it sends, its timers and their operations, and its responses to
 * requested PGNs. Load parses the whole XML and uses the first app whose name matches. LoadApp's
 * order matters, because most fields are parsed through DataParser against that controller's
 * Variables. The source address and plain variables are set first, each PGN is then stored as a
 * variable under its name, and timers and PGN responses are parsed last against the same
 * Variables. ParseOp turns XML ops into the nested Op classes, recursing into if-equal blocks, and
 * the byte-array ParseData assembles bytes, text and bit fields at byte offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DemoServer.DemoAppXml;
using DemoServer.DemoAppXml.XmlTypes;

using DemoServer.Data.Refs;
using PRIVIVAN.AlbeRix.Helpers;

namespace DemoServer.Data
{
    /// <summary>
    /// Container to hold a demos app details: Controller data, what runs at different times all all that jazz-ma-tazz
    /// Could be too controller specific... maybe.
    /// </summary>
    internal class DemoData
    {
        /// <summary>
        /// Used when a PGN's priority attribute is empty or not an integer.
        /// </summary>
        private const int DEFAULT_PGN_PRIORITY = 6;

        /// <summary>
        /// Keyed by source address; two XML controllers with the same address make Add in LoadApp
        /// throw.
        /// </summary>
        public Dictionary<int, ControllerData> Controllers { get; private set; } = new Dictionary<int, ControllerData>();

        /// <summary>
        /// Loads the application with the given name from the xml
        /// </summary>
        /// <param name="dataXml"></param>
        /// <param name="appName"></param>
        /// <returns></returns>
        public static DemoData Load(string dataXml, string appName)
        {
            DemoData dd = new DemoData();

            // With duplicate app names the first one wins; FirstOrDefault gives null when none
            // match.
            var app = DemoAppXmlParser.Parse(dataXml).Apps
                .Where(x => x.Name == appName)
                .FirstOrDefault();

            // An unknown app name yields a DemoData with no controllers rather than an error.
            if (app != null)
                dd.LoadApp(app);

            return dd;
        }

        private void LoadApp(XmlDemoApp app)
        {
            foreach (var c in app.Controllers.Collection)
            {
                var cd = new ControllerData();
                cd.Name = c.Name;

                // The address may be written in terms of variables, resolved through this
                // controller's Vars; the system variable then holds it as a byte.
                cd.SourceAddress = DataParser.ParseInt(c.SourceAddress, cd.Vars);
                cd.Vars.SetVar(Variables.SysVar.ControllerSourceAddress, new StaticValue<byte>((byte)cd.SourceAddress));

                //Var setup
                foreach (var v in c.Vars.Collection)
                {
                    // A data variable with no data pieces is skipped. Otherwise it is stored under
                    // its name wrapped as ${name}, while expression variables below keep the bare
                    // name.
                    if (v.Data != null)
                    {
                        if (v.Data.Data.Count > 0)
                        {
                            var value = new StaticValue<byte[]>(ParseData(v.Data));
                            cd.Vars.SetVar($"${{{v.Name}}}", value);
                        }
                    }
                    else if (v.Expression != null)
                    {
                        // The expression is built from its declared return type and code text and
                        // stored as the variable itself, so its value comes from the expression.
                        var valueExp = ValueExpression.Create(v.Expression.ReturnType, v.Expression.Code.Code);
                        cd.Vars.SetVar(v.Name, valueExp);//can mkae the expression the var...
                    }

                }

                //Pgns setup
                foreach (var p in c.Pgns.Collection)
                {
                    var pgn = new PgnRef();

                    // PGN numbers can refer to variables set above, but not to PGNs defined later
                    // in this loop.
                    pgn.Pgn = DataParser.ParseInt(p.Pgn, cd.Vars);

                    pgn.SetValue("Data", new StaticValue<byte[]>(ParseData(p.Data)));
                    int prio;
                    // An empty or non-numeric priority falls back to 6.
                    if (int.TryParse(p.Priority, out prio))
                        pgn.Priority = prio;
                    else
                        pgn.Priority = DEFAULT_PGN_PRIORITY;
                    // Maps PGN number to name; a repeated PGN number in one controller makes
                    // Dictionary.Add throw.
                    cd.Pgns.Add(pgn.Pgn, p.Name);
                    // The whole PgnRef, data and priority included, becomes a variable named after
                    // the PGN, so the timers and responses parsed below can resolve it.
                    cd.Vars.SetVar(p.Name, pgn);
                }

                //Timers setup
                foreach (var t in c.Timers.Collection)
                {
                    var timer = new Timer();
                    timer.Name = t.Name;
                    // The period is parsed through Vars, so it can be written in terms of
                    // variables.
                    timer.Period = DataParser.ParseInt(t.Period, cd.Vars);
                    foreach (var op in t.Ops.Collection)
                    {
                        timer.Ops.Add(ParseOp(op, cd.Vars));
                    }

                    cd.Timers.Add(timer);
                }

                //Pgn responses setup
                foreach (var p in c.PgnResponses.Collection)
                {
                    var pgnResponse = new PgnResponse();

                    // Kept as an IValue; it is evaluated only once, for the dictionary key below.
                    pgnResponse.PgnToRespondTo = DataParser.ParseIntValue(p.Pgn, cd.Vars, false);

                    foreach (var op in p.Ops.Collection)
                    {
                        pgnResponse.Ops.Add(ParseOp(op, cd.Vars));
                    }

                    // The evaluated value, cast to int, is the key; two responses to the same PGN
                    // make Add throw.
                    cd.PgnResponses.Add((int)pgnResponse.PgnToRespondTo.GetValue(), pgnResponse);
                }

                // Added only after all four sections have been parsed, so a controller that throws
                // part way is never added.
                Controllers.Add(cd.SourceAddress, cd);
            }
        }











        #region Helpers
        /// <summary>
        /// Turns one XML op into its runtime Op. XML op types not matched below give null.
        /// </summary>
        private Op ParseOp(BaseXmlTypeOp xmlOp, Variables vars)
        {
            Op dataOp = null;

            // Data and Priority are set only when their attributes are non-empty; otherwise Data
            // stays null and Priority 0.
            if (xmlOp is XmlSendPgn)
            {
                var xOp = (xmlOp as XmlSendPgn);
                var op = new OpSendPgn();
                op.PgnToSend = DataParser.ParseIntValue(xOp.Pgn, vars, false);
                if (xOp.Data != "")
                    op.Data = DataParser.ParseByteString(xOp.Data);
                if (xOp.Priority != "")
                    op.Priority = DataParser.ParseInt(xOp.Priority, vars);
                dataOp = op;
            }
            else if (xmlOp is XmlCopy)
            {
                var op = new OpCopy();
                op.Target = DataParser.ParseIntValue((xmlOp as XmlCopy).Target, vars);
                dataOp = op;
            }
            else if (xmlOp is XmlSet)
            {
                var op = new OpSet();
                op.Target = DataParser.ParseIntValue((xmlOp as XmlSet).Target, vars, true);
                op.ByteLength = DataParser.ParseInt((xmlOp as XmlSet).ByteLength, vars);
                dataOp = op;
            }
            else if (xmlOp is XmlIfEq)
            {
                var op = xmlOp as XmlIfEq;
                var opIfEq = new OpIfEq();
                opIfEq.Source = DataParser.ParseValue<byte[]>(op.Source, vars, false);
                opIfEq.ByteOffset = DataParser.ParseInt(op.ByteOffset, vars);
                opIfEq.Value = DataParser.ParseStaticValue(op.Value);
                // Nested ops are parsed recursively with the same Vars, so if-equal blocks can
                // nest.
                foreach (BaseXmlTypeOp innerOp in op.Ops)
                    opIfEq.Ops.Add(ParseOp(innerOp, vars));
                dataOp = opIfEq;
            }

            // Runs after the chain above. For XmlDataOp elements, the op already built receives
            // one data piece per child, and every piece reads from the data element's source
            // attribute.
            if (xmlOp is XmlDataOp)
            {
                var xOp = (xmlOp as XmlDataOp);
                foreach (var xData in xOp.Data.Data)
                    (dataOp as DataOp).Data.Add(ParseData(xOp.Data.Source, xData, vars));
            }

            return dataOp;
        }

        /// <summary>
        /// Builds one data piece for a copy or set op. Count, IgnoreValue and Mask stay null when
        /// their attributes are empty, and types other than XmlBytes and XmlByte give null.
        /// </summary>
        private Data ParseData(string source, BaseXmlTypeData xmlData, Variables vars)
        {
            if (xmlData is XmlBytes)
            {
                var xData = (xmlData as XmlBytes);
                var data = new DataBytes();
                data.Source = DataParser.ParseValue<byte[]>(source, vars, false);
                data.ByteOffset = DataParser.ParseInt(xData.ByteOffset, vars);
                data.TargetByteOffset = DataParser.ParseInt(xData.TargetByteOffset, vars);
                if (!string.IsNullOrEmpty(xData.Count))
                    data.Count = DataParser.ParseInt(xData.Count, vars);
                if (!string.IsNullOrEmpty(xData.IgnoreValue))
                    data.IgnoreValue = DataParser.ParseInt(xData.IgnoreValue, vars);
                if (!string.IsNullOrEmpty(xData.Mask))
                    data.Mask = DataParser.ParseInt(xData.Mask, vars);
                return data;
            }
            else if (xmlData is XmlByte)
            {
                var xData = (xmlData as XmlByte);
                var data = new DataByte();
                data.Source = DataParser.ParseValue<byte>(source, vars, false);
                data.TargetByteOffset = DataParser.ParseInt(xData.TargetByteOffset, vars);
                return data;
            }
            return null;
        }





        /// <summary>
        /// Assembles a byte array from pieces placed at byte offsets, padding with zeros up to each
        /// offset. Example: a bytes piece parsing to {0x01, 0x02} at offset 0, then a bit piece of
        /// value 1, position 3, length 1 at offset 1. The first gives [01, 02]; the second ORs 0x08
        /// into byte 1, giving [01, 0A].
        /// </summary>
        private byte[] ParseData(XmlData data)
        {
            var tr = new List<byte>();

            foreach (var d in data.Data)
            {
                int byteOffset = 0;
                // A missing or non-numeric offset leaves byteOffset at 0, since TryParse sets 0 on
                // failure.
                int.TryParse(d.ByteOffset, out byteOffset);
                while (tr.Count < byteOffset) { tr.Add(0); }

                if (d is XmlBytes)
                {
                    var ba = DataParser.ParseByteString(d.Value);
                    // Inserts rather than overwrites: bytes already at or after the offset move
                    // right. Inserting [X] at 1 into [A, B, C] gives [A, X, B, C].
                    tr.InsertRange(byteOffset, ba);
                }
                else if (d is XmlText)
                {
                    var ba = TextToByteArray(d.Value);
                    tr.InsertRange(byteOffset, ba);
                }
                else if (d is XmlBit)
                {
                    byte ba = BitToByte(d);

                    // Bit pieces OR into an existing byte, so several bit fields can share one
                    // byte. Past the end, padding has made Count equal to byteOffset, so the
                    // insert appends.
                    if (tr.Count > byteOffset)
                    {
                        tr[byteOffset] |= ba;
                    }
                    else
                    {
                        tr.InsertRange(byteOffset, new byte[] { ba });
                    }
                }
            }

            return tr.ToArray();
        }

        private byte[] TextToByteArray(string s)
        {
            // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET
            // Core, so the same text may give different bytes.
            return Encoding.Default.GetBytes(s);
        }

        private byte BitToByte(BaseXmlTypeData bitData)
        {
            int num, bitPos, bitLen;

            // Convert.ToInt32 of a string gives 0 for null and throws FormatException for
            // non-numeric text.
            bitPos = Convert.ToInt32(bitData.BitPosition);
            bitLen = Convert.ToInt32(bitData.BitLength);

            if (Int32.TryParse(bitData.Value, out num))
                return (byte)((num << bitPos) & ((int)Math.Pow(2, bitLen) - 1) << bitPos);
            else
                return 0;
        }
        #endregion

        #region Data
        /// <summary>
        /// Empty base for all ops; DataOp adds the list of data pieces used by copy and set.
        /// </summary>
        public class Op { }
        public class DataOp : Op
        {
            public List<Data> Data { get; private set; } = new List<Data>();
        }
        public class OpSendPgn : Op
        {
            public IValue PgnToSend { get; set; }
            public byte[] Data { get; set; }
            public int Priority { get; set; }
        }

        public class Data
        {
            public IValue Source { get; set; }
        }
        public class DataBytes : Data
        {
            public int ByteOffset { get; set; }
            public int TargetByteOffset { get; set; }
            public int? Count { get; set; }
            public int? IgnoreValue { get; set; }
            public int? Mask { get; set; }
        }
        public class DataByte : Data
        {
            public int TargetByteOffset { get; set; }
        }
        public class OpIfEq : Op
        {
            public int ByteOffset { get; set; }
            public IValue Value { get; set; }
            public IValue Source { get; set; }

            /// <summary>
            /// Compares Source's bytes, starting at ByteOffset, with Value. A byte Value is checked
            /// against one byte, a byte[] Value against as many bytes as it has, and any other type
            /// throws NotSupportedException. Example: Source [1, 2, 3, 4], ByteOffset 1, Value [2,
            /// 3] gives true.
            /// </summary>
            public bool Eval()
            {
                bool eq = true;
                var t1 = Source.GetValue().GetType();
                var t2 = Value.GetValue().GetType();
                if (t1 == typeof(byte[]))
                {
                    if (t2 == typeof(byte))
                    {
                        eq = Source.GetBytes()[ByteOffset] == Value.GetByte();
                    }
                    else if (t2 == typeof(byte[]))
                    {
                        var s = Source.GetBytes();
                        var v = Value.GetBytes();
                        for (int i = ByteOffset, j = 0; i < ByteOffset + v.Length; i++, j++)
                        {
                            if (s[i] != v[j])
                            {
                                eq = false;
                                break;
                            }
                        }
                    }
                    else
                        throw new NotSupportedException();
                }
                else
                {
                    throw new NotSupportedException();
                }

                return eq;
            }
            /// <summary>
            /// Filled from the nested XML ops; Eval only compares and does not run them.
            /// </summary>
            public List<Op> Ops { get; private set; } = new List<Op>();
        }
        public class OpCopy : DataOp
        {
            public IValue Target { get; set; }
        }
        public class OpSet : DataOp
        {
            public IValue Target { get; set; }
            public int ByteLength { get; set; }
        }

        public class Timer
        {
            public string Name { get; set; }
            public int Period { get; set; }
            public List<Op> Ops { get; private set; } = new List<Op>();
        }


        public class PgnResponse
        {
            public IValue PgnToRespondTo { get; set; }
            public List<Op> Ops { get; private set; } = new List<Op>();
        }

        public class ControllerData
        {
            public string Name { get; set; }
            public int SourceAddress { get; set; }
            /// <summary>
            /// PGN number to name, for the PGNs this controller defines.
            /// </summary>
            public Dictionary<int, string> Pgns { get; private set; } = new Dictionary<int, string>();
            public List<Timer> Timers { get; private set; } = new List<Timer>();
            /// <summary>
            /// Keyed by the evaluated PGN that a response answers.
            /// </summary>
            public Dictionary<int, PgnResponse> PgnResponses { get; private set; } = new Dictionary<int, PgnResponse>();

            /// <summary>
            /// Each controller has its own Variables, so names resolve within one controller only.
            /// </summary>
            public Variables Vars { get; private set; } = new Variables();
        }
        #endregion
    }
}
