/*
 * Compiles the source of one expression class in memory with the C# CodeDom compiler and binds
 * its static method ns.className.methodName to a delegate of the requested type. A failed compile
 * throws ExpressionCompilerException carrying the compiler errors.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.CSharp;

namespace PRIVIVAN.AlbeRix.DynamicExpressions
{
    public static class ExpressionDelegateFactory
    {
        public static DelegateType CreateExpressionDelegate<DelegateType>(string source, string methodName, string className, string ns, List<string> references)
        {
            var parameters = new CompilerParameters
            {
                GenerateInMemory = true,
                GenerateExecutable = false
            };
            // System and System.Core are always referenced; the Contains check keeps a
            // caller-supplied name that is already in the list from being added twice.
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            if (references != null)
            {
                foreach (var reference in references)
                {
                    if (!parameters.ReferencedAssemblies.Contains(reference))
                        parameters.ReferencedAssemblies.Add(reference);
                }
            }

            CompilerResults results;
            // The provider is disposed right after compiling; the results and the assembly loaded
            // in memory are used after that.
            using (var provider = new CSharpCodeProvider())
            {
                results = provider.CompileAssemblyFromSource(parameters, source);
            }

            if (results.Errors.HasErrors)
            {
                // A null references list is reported to the exception as an empty list.
                throw new ExpressionCompilerException("Failed to compile expression.", source, methodName, className, references ?? new List<string>(), results.Errors);
            }

            // With throwOnError true, a wrong namespace or class name throws instead of returning
            // null.
            var type = results.CompiledAssembly.GetType(ns + "." + className, true);
            // Only public static methods are found; if none matches, method is null and
            // CreateDelegate throws.
            var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static);
            // The cast goes through object because the unconstrained generic DelegateType cannot
            // be cast directly from Delegate; a method whose signature does not fit DelegateType
            // makes CreateDelegate throw.
            return (DelegateType)(object)Delegate.CreateDelegate(typeof(DelegateType), method);
        }
    }
}
