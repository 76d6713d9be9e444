/*
 * Contracts for a named variable and for an expression that evaluates to a byte from arguments.
 */
using static DemoServer.Data.DemoData;

namespace DemoServer.Data
{
    interface IVariable
    {
        #region Properties
        string Name { get; }
        #endregion
    }

    interface IValueExpression
    {
        byte EvalByte(params object[] args);
    }
}
