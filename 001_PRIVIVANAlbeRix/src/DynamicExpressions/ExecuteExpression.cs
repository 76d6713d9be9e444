/*
 * Parameterless delegate that evaluates an expression and returns a result of type R.
 */
namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
    public delegate R ExecuteExpression<R>();
}
