/*
 * Carries the compiler errors and the inputs of a failed expression compile: the error collection
 * is kept as a property, while the source, method, class and reference names go into the
 * exception's Data dictionary.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text;

namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
    public class ExpressionCompilerException : Exception
    {
        private CompilerErrorCollection _errors;
        public CompilerErrorCollection Errors
        {
            get { return _errors; }
        }

        public ExpressionCompilerException(string message, 
            string source, 
            string methodName, 
            string className, 
            List<string> references, 
            CompilerErrorCollection errors)
            :base(message)
        {
            _errors = errors;
            // The "Source" entry lives in Data and is separate from the inherited Exception.Source
            // property.
            this.Data.Add("Source", source);
            this.Data.Add("Method", methodName);
            this.Data.Add("Class", className);
            StringBuilder sb = new StringBuilder();
            foreach(var r in references)
            {
                sb.Append(r + ",");
            }
            // Drops the trailing comma, so ["a.dll","b.dll"] becomes "a.dll,b.dll"; an empty list
            // gives an empty string.
            if (sb.Length > 0 && sb[sb.Length - 1] == ',')
            {
                sb.Remove(sb.Length - 1, 1);
            }
            this.Data.Add("References", sb.ToString());
        }
    }
}
