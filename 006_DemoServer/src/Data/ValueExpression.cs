/*
 * Wraps a DynamicExpression built from a source string behind IValue. Create takes the return type
 * from a type argument, a Type, or DataParser.ParseType; only byte is supported, so every instance
 * evaluates through Delegate_EvalByte. MakeExpression reads the parameter list and return type
 * from that delegate's Invoke signature. It passes them to DynamicExpression together with the
 * shared namespace, using list and reference list. As an IValue it can only produce a byte, and
 * the other getters and SetValue throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using PRIVIVAN.AlbeRix.DynamicExpressions;

namespace DemoServer.Data
{
    /// <summary>
    /// This creates an object that performs the compiled equation
    /// ValueExpression.Create(typeof(Type), equationString)
    /// evaluate with ((ValueExpression)ValueExpObject).EvalByte(arg1, arg2,....argN)
    /// </summary>
    internal class ValueExpression : IValueExpression, IValue
    {
        private object Expression { get; set; }

        /// <summary>
        /// Fixed at one byte, matching the only supported return type.
        /// </summary>
        public int ByteSize => 1;

        public string Name { get; private set; }

        private static List<string> References { get; set; } = new List<string>();
        private static List<string> UsingStatements { get; set; } = new List<string>();

        private static string Namespace { get; set; } = "DemoServer.Data.Generated";

        static ValueExpression()
        {
            UsingStatements.Add("System.Text");
        }

        public static ValueExpression Create<RetType>(string expression)
        {
            return Create(typeof(RetType), expression);
        }

        public static ValueExpression Create(string returnType, string expression)
        {
            return Create(DataParser.ParseType(returnType), expression);
        }

        public byte EvalByte(params object[] args)
        {
            return (Expression as DynamicExpression<Delegate_EvalByte>).Eval(args);
        }

        public object GetValue()
        {
            throw new NotSupportedException();
        }
        public byte[] GetBytes()
        {
            throw new NotSupportedException();
        }
        public int GetInt()
        {
            throw new NotSupportedException();
        }
        public byte GetByte()
        {
            // Evaluates with an empty argument array.
            return EvalByte();
        }
        public void SetValue(object obj)
        {
            throw new NotSupportedException();
        }

        public static ValueExpression Create(Type returnType, string expression)
        {
            var ve = new ValueExpression();
            if (returnType == typeof(byte))
            {
                ve.Expression = MakeExpression<Delegate_EvalByte>(expression);
            }
            else
            {
                throw new Exception();
            }
            return ve;
        }

        private static DynamicExpression<DelegateType> MakeExpression<DelegateType>(string expression)
        {
            var del = typeof(DelegateType).GetMethod("Invoke");
            Type rt = del.ReturnType;

            var sb = new System.Text.StringBuilder();
            foreach (var pi in del.GetParameters())
            {
                // For Delegate_EvalByte this yields "System.Object[] args".
                sb.Append(pi.ParameterType.FullName + " " + pi.Name + ",");
            }
            if (sb[sb.Length - 1] == ',')
                sb.Remove(sb.Length - 1, 1);

            var sb2 = new System.Text.StringBuilder();
            // Each using name gets a trailing semicolon, which gives "System.Text;" with the
            // static list.
            foreach (var uss in UsingStatements)
                sb2.Append(uss).Append(";");
            if (sb2[sb2.Length - 1] == ',')
                sb2.Remove(sb2.Length - 1, 1);

            return new DynamicExpression<DelegateType>(expression, Namespace, rt, sb.ToString(), sb2.ToString(), References);
        }

        private delegate byte Delegate_EvalByte(params object[] args);
    }
}
