/*
 * Compiles two expression strings into delegates when constructed and runs them on demand. Parse
 * turns a raw byte array into an int, and Convert turns an int into a double, so Parse's output
 * fits Convert's input.
 */
using PRIVIVAN.AlbeRix.Data;
using System;

namespace PRIVIVAN.AlbeRix.DataEngine
{
    /// <summary>
    /// Implements an IDataItemExpression that performs raw data conversions
    /// to/from a specific data item.
    /// </summary>
    class DataItemExpression : DynamicExpressions.BaseExpression, IDataItemExpression
    {
        private delegate double ConvertExpressionDelegateType(int data);

        private delegate int ParseExpressionDelegateType(byte[] data);

        private DynamicExpressions.DynamicExpression<ConvertExpressionDelegateType> ConvertExpression { get; set; }

        private DynamicExpressions.DynamicExpression<ParseExpressionDelegateType> ParseExpression { get; set; }

        public string Tag { get; private set; }

        public DataItemExpression(string convertExpression, string parseExpression)
        {
            // Added before both MakeExpression calls, so both expressions are built with the
            // System.Text using statement in place.
            this.UsingStatements.Add("System.Text");
            ConvertExpression = MakeExpression<ConvertExpressionDelegateType>(convertExpression);
            ParseExpression = MakeExpression<ParseExpressionDelegateType>(parseExpression);
        }

        public double Convert(int data)
        {
            return ConvertExpression.Eval.Invoke(data);
        }

        public int Parse(byte[] data)
        {
            return ParseExpression.Eval.Invoke(data);
        }
    }
}
