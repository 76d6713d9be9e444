/*
 * Gathers the pieces needed to compile a text lambda into a delegate and hands them to
 * DynamicExpression. Derived classes add assembly references and using directives to the two
 * protected lists, may change Namespace, and then call MakeExpression. The delegate type's Invoke
 * signature supplies the return type and the parameter list, so the expression text must match it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace PRIVIVAN.AlbeRix.DynamicExpressions
{    
    /// <summary>
    /// This class provides a static method for consuming DynamicExpression classes.
    /// </summary>
    public class BaseExpression
    {
        #region Class Properties
        /// <summary>
        /// Use this to specify additional refrences required to compile the expression.
        /// </summary>
        protected List<string> References { get; private set; }
        /// <summary>
        /// Use this to specify using statements involved with compiling this expression.
        /// </summary>
        protected List<string> UsingStatements { get; private set; }
        /// <summary>
        /// This member defines the namespace used for dynamic expressions. This static class member defines the code namespace in which the dynamic lambda expressions will be generated and compiled in.
        /// </summary>
        protected string Namespace { get; set; } = "PRIVIVAN.AlbeRix.DynamicExpressions.Generated";
        #endregion       

        #region Class Construction/Finalization
        /// <summary>
        /// Both lists start empty so that derived constructors can add to them straight away.
        /// </summary>
        public BaseExpression()
        {
            References = new List<string>();
            UsingStatements = new List<string>();
        }
        #endregion

        #region Class Methods

        /// <summary>
        /// This method is the main access point to creation of dynamic lambda expressions.
        /// the provided lambda epxression string will be compiled to its actual method equivalent 
        /// and reference will be return to said method. the DelegateType must match the lambda
        /// expressions signature and return type.
        /// </summary>
        /// <typeparam name="DelegateType">Specifies the expected return/parameter 
        /// types of the expression. This must match the lambda expressions signature.</typeparam>
        /// <param name="expression">specify lambda expression. c# syntax should be used.</param>
        /// <returns>Returns a usable result of the given expression.</returns>
        protected DynamicExpression<DelegateType> MakeExpression<DelegateType>(string expression)
        {
            // Every delegate type has an Invoke method whose signature is the delegate's own, so
            // it supplies the types and names.
            MethodInfo method = typeof(DelegateType).GetMethod("Invoke");
            Type returnType = method.ReturnType;
            StringBuilder parameterStr = new StringBuilder();
            // This builds "Type name," pairs with full type names. For example, a delegate taking
            // an int named arg gives "System.Int32 arg,", and the trailing comma is then trimmed.
            // A parameterless delegate yields an empty string.
            foreach (var parameter in method.GetParameters())
                parameterStr.Append(parameter.ParameterType.FullName + " " + parameter.Name+",");
            if (parameterStr.Length > 0 && parameterStr[parameterStr.Length-1] == ',')
                parameterStr.Remove(parameterStr.Length-1,1);

            var usingBuilder = new StringBuilder();
            // Each entry gets a semicolon appended, so entries are added to the list without one.
            foreach (var usingStatement in UsingStatements)
                usingBuilder.Append(usingStatement).Append(";");
            if (usingBuilder.Length > 0 && usingBuilder[usingBuilder.Length - 1] == ',')
                usingBuilder.Remove(usingBuilder.Length - 1, 1);

            // The References list object itself is passed, while parameters and usings go as built
            // strings.
            return new DynamicExpression<DelegateType>
                (expression, Namespace, returnType,
                parameterStr.ToString(), usingBuilder.ToString(), References);
        }
        #endregion
    }
}
