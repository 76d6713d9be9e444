/*
 * Turns the text of variable and value expressions into ints, bytes, byte arrays and IValue
 * objects. Plain numbers are read as decimal, or as hex when they contain "0x", and "${name}"
 * parts are resolved through a Variables lookup. ParseIntValue and ParseValue choose between a
 * StaticValue computed once now and a DynamicValue that keeps the expression and calls
 * ConvertVarIntToInt or ConvertVarToType again each time it is read.
 */
using System;
using System.Linq;
using System.Text;

using DemoServer.Data.Refs;
using PRIVIVAN.AlbeRix.DynamicExpressions;

namespace DemoServer.Data
{
    internal static class DataParser
    {
        private const string VAR_OPEN_TOKEN = "${";
        private const string VAR_CLOSE_TOKEN = "}";

        /// <summary>
        /// Only "byte", in any letter case, is accepted; every other name throws ArgumentException.
        /// </summary>
        public static Type ParseType(string type)
        {
            if (type.ToLower() == "byte")
                return typeof(byte);

            throw new ArgumentException();
        }

        public static int ParseInt(string expression, Variables vars)
        {
            // Without a variable the text is a literal: any "0x" switches to base 16, which
            // Convert.ToInt32 accepts with that prefix, so "0x1F" and "31" both give 31.
            if (!expression.Contains(VAR_OPEN_TOKEN))
                return Convert.ToInt32(expression, expression.ToLower().Contains("0x") ? 16 : 10);

            string name = ExtractVarName(expression);
            // The variable's current value is spliced in once, so the result does not follow later
            // changes to it.
            return ConvertVarIntToInt(expression, vars.GetValue(name));
        }

        /// <summary>
        /// Returns the values of a comma list such as "1, 0x02,3" as {1, 2, 3}, or null when any
        /// entry is not a decimal or hex byte.
        /// </summary>
        public static byte[] ParseByteString(string s)
        {
            var split = s.Split(new char[] { ',' });
            var tr = new string[split.Length];
            for (int i = 0; i < tr.Length; i++)
                tr[i] = split[i].Trim().ToLower();

            //at this point, the only entry that could be a number, is one that a byte.tryparse method would succeed or fail on, so thats all we need to test
            bool isNumberArray = true;
            int byteCount = 0;
            // Trial pass that stops at the first entry Convert.ToByte rejects, such as "256" or an
            // empty entry.
            foreach (var n in tr)
            {
                try
                {
                    if (n.StartsWith("0x"))
                        Convert.ToByte(n, 16);//hex string
                    else
                        Convert.ToByte(n);//decimal
                    byteCount++;
                }
                catch (Exception)
                {
                    isNumberArray = false;
                    break;
                }
            }

            if (isNumberArray)
            {
                var tr2 = new byte[byteCount];
                for (int i = 0; i < tr.Length; i++)
                    tr2[i] = Convert.ToByte(tr[i], tr[i].Contains("0x") ? 16 : 10);
                return tr2;
            }

            return null;
        }

        public static IValue ParseIntValue(string expression, Variables vars, bool isStatic = true)
        {
            // A DynamicValue is made only when isStatic is false; with the default of true, the
            // variable is resolved once through ParseInt.
            if (expression.Contains(VAR_OPEN_TOKEN) && !isStatic)
                return new DynamicValue<int>(expression, vars, ConvertVarIntToInt);

            return new StaticValue<int>(ParseInt(expression, vars));
        }

        public static IValue ParseValue<T>(string expression, Variables vars, bool isStatic = true)
        {
            if (expression.Contains(VAR_OPEN_TOKEN) && !isStatic)
            {
                // GetVar takes the bare name, while DynamicValue keeps the "${name}" form for its
                // own lookups.
                var name = ExtractVarName(expression, false);
                var test = vars.GetVar(name);
                // A variable that is itself an expression object is returned as it is rather than
                // wrapped.
                if (test != null && test is IValueExpression)
                    return (IValue)test;
                return new DynamicValue<T>(expression, vars, ConvertVarToType<T>);
            }

            return new StaticValue<T>(StaticParse<T>(expression, vars));
        }

        public static IValue ParseStaticValue(string expression)
        {
            // A comma marks a byte list; otherwise the size of the number picks the type, so "300"
            // becomes an int value and "0x10" a byte value of 16.
            if (expression.Contains(','))
                return new StaticValue<byte[]>(StaticParse<byte[]>(expression, null));

            var val = StaticParse<int>(expression, null);
            if (val > byte.MaxValue) return new StaticValue<int>(val);
            return new StaticValue<byte>((byte)val);
        }

        public static string ParseVarName(string nameExpression)
        {
            return VAR_OPEN_TOKEN + nameExpression + VAR_CLOSE_TOKEN;
        }

        /// <summary>
        /// For "0x12${v}34" this returns "${v}", or "v" when keepVarSig is false; text lacking "${"
        /// or "}" throws.
        /// </summary>
        public static string ExtractVarName(string s, bool keepVarSig = true)
        {
            int varStart = s.IndexOf(VAR_OPEN_TOKEN);
            if (varStart != -1)
            {
                var varEnd = s.IndexOf(VAR_CLOSE_TOKEN);
                if (varEnd == -1)
                    throw new Exception();
                if (!keepVarSig)
                    return s.Substring(varStart + 2, varEnd - varStart - 2);//remove the "${ and }
                return s.Substring(varStart, varEnd - varStart + 1);//includes "${ and }
            }

            throw new Exception();
        }


        /// <summary>
        /// Parses immediately and keeps no variable; types other than int, byte and byte[] throw.
        /// </summary>
        private static T StaticParse<T>(string expression, Variables vars)
        {
            if (typeof(T) == typeof(int))
                return (T)(object)ParseInt(expression, vars);
            if (typeof(T) == typeof(byte))
                return (T)(object)(byte)ParseInt(expression, vars);
            if (typeof(T) == typeof(byte[]))
                return (T)(object)ParseByteString(expression);

            throw new Exception();
        }
        /// <summary>
        /// Callback for DynamicValue&lt;T&gt;; for byte the expression text is ignored and the
        /// variable's own byte is used.
        /// </summary>
        private static T ConvertVarToType<T>(string expression, IValue value)
        {
            if (typeof(T) == typeof(int))
                return (T)(object)ConvertVarIntToInt(expression, value);
            if (typeof(T) == typeof(byte))
                return (T)(object)value.GetByte();
            if (typeof(T) == typeof(byte[]))
                return (T)(object)ConvertVarToByteArray(expression, value);
            throw new Exception();
        }
        private static byte[] ConvertVarToByteArray(string expression, IValue val)
        {
            return val.GetBytes();
        }
        /// <summary>
        /// Reads "0x&lt;hex&gt;${var}&lt;hex&gt;". For "0x12${v}34", with v at 0xAB and ByteSize 1:
        /// shifting 0xAB left two digits gives 0xAB00, adding 0x34 gives 0xAB34, and 0x12 shifted 2
        /// + 1*2 digits adds 0x120000, for 0x12AB34.
        /// </summary>
        private static int ConvertVarIntToInt(string expression, IValue val)
        {
            // Text without "0x" has no form this method reads, so it throws.
            if (expression.ToLower().Contains("0x"))
            {
                //Basic math is possible
                int varNameStart = expression.IndexOf(VAR_OPEN_TOKEN);
                int varNameEnd = expression.IndexOf(VAR_CLOSE_TOKEN);

                string afterMath = expression.Substring(varNameEnd + 1, expression.Length - 1 - varNameEnd);
                // Starting at index 2 skips the leading "0x", so the prefix must come first.
                string beforeMath = expression.Substring(2, varNameStart - 2);

                int varValue = val.GetInt();

                ulong afterValue;
                int afterMathDigits = afterMath.Length;
                // An empty tail adds nothing; any other text that is not hex throws.
                if (!PRIVIVAN.AlbeRix.Helpers.Numbers.TryParse(afterMath, 16, out afterValue))
                {
                    if (afterMath.Length > 0)//if this is the case, we really cant parse it
                        throw new Exception();
                    afterMathDigits = 0;//1 * 0 = 0, so the vars value not effected by what is after it
                }

                ulong shiftedVarValue = (ulong)(varValue * Math.Pow(16, afterMathDigits));

                ulong beforeValue;
                int beforeMathDigits = beforeMath.Length;
                if (!PRIVIVAN.AlbeRix.Helpers.Numbers.TryParse(beforeMath, 16, out beforeValue))
                {
                    if (beforeMath.Length > 0)//if this is the case, we really cant parse it
                        throw new Exception();
                    beforeMathDigits = 0;//1 * 0 = 0, so the vars value not effected by what is before it
                }

                int newValue = (int)shiftedVarValue;
                if (afterMathDigits > 0)
                    newValue += (int)afterValue;
                if (beforeMathDigits > 0)
                    newValue += (int)(beforeValue * Math.Pow(16, afterMathDigits + val.ByteSize * 2));

                return newValue;
            }
            else
            {
                //no math
                throw new Exception();
            }

        }


    }
}
