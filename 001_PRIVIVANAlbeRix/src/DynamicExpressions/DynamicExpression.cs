namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
   using System;
   using System.Collections.Generic;

   /// <summary>
   /// This class wraps dynamic expression code for compiled expressions
   /// </summary>
   public class DynamicExpression<DelegateType>
   {
      public DelegateType Eval;
      protected string _expression;
      protected string _namespaceName;
      protected string _parameters;
      protected Type _returnType;

      private const string _source = @"
                                             {6}

                                             namespace {4}
                                             {{
                                                public class {0}
                                                {{
                                                   static public {1} {2}({5})
                                                   {{
                                                      {3};
                                                   }}
                                                }}
                                             }}
                                        ";

      public DynamicExpression(string expression, string namespaceName, Type returnType, string parameters): this(expression, namespaceName, returnType, parameters, "", new List<string>())
      {
      }

      public DynamicExpression(string expression, string namespaceName, Type returnType, string parameters, string usingStatements, List<string> references)
      {
        this._expression = expression;
        this._returnType = returnType;
        this._namespaceName = namespaceName;
        this._parameters = parameters;
         
         // Generate a class name and a method name
         string methodName = GenerateMethodName();
         string className = GenerateClassName();

         // add in our usingstatements which will be important for ui controls
         string[] arrayUsingStatements = usingStatements.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
         
         string usings = "using System;";
         foreach (var statement in arrayUsingStatements)
         {
            usings += string.Format("using {0};", statement);
         }

         // Generate the source for the expression class 
         string codeString = this.PrepareSource(_source, className, methodName, usings);

         // Create the request delegate that matches the expression signature identified by the Compiled attribute.
         this.Eval = this.GenerateDelegate(codeString, className, methodName, references);
      }

      /// <summary>
      /// Replace code block parameters with real values
      /// </summary>
      /// <param name="source">Source code block</param>
      /// <param name="className">Generated class name</param>
      /// <param name="methodName">Generated method name</param>
      /// <param name="usingStatements">Using statements for the source code</param>
      /// <returns>Formatted code block</returns>
      private string PrepareSource(string source, string className, string methodName, string usingStatements)
      {
         return string.Format(source, new string[]
                                      {
                                         className,
                                         _returnType.FullName,
                                         methodName,
                                         this._expression,
                                         this._namespaceName,
                                         this._parameters,
                                         usingStatements
                                      });
      }

      /// <summary>
      /// Generates code from code block that is produced by PrepareSource method
      /// </summary>
      /// <param name="codeString">PrepareSource output string</param>
      /// <param name="className">Class name</param>
      /// <param name="methodName">Method name</param>
      /// <returns>Compiled delegate</returns>
      private DelegateType GenerateDelegate(string codeString, string className, string methodName, List<string> references)
      {
         return ExpressionDelegateFactory.CreateExpressionDelegate<DelegateType>(codeString, methodName, className, this._namespaceName, references);
      }

      protected string GenerateClassName()
      {
         return "Class_" + Guid.NewGuid().ToString("N");
      }

      protected string GenerateMethodName()
      {
         return "Method_" + Guid.NewGuid().ToString("N");
      }
   }
}
