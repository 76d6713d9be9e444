/*
 * Serializable lookup tables keyed by int, holding the fields, methods, types and literal strings
 * that a stored method body refers to.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
    [Serializable]
    public class TokenOffset
    {
        public IDictionary<int, RuntimeFieldHandle> Fields;
        public IDictionary<int, MethodBase> Methods;
        public IDictionary<int, RuntimeTypeHandle> Types;
        public IDictionary<int, string> LiteralStrings;
    }
}
