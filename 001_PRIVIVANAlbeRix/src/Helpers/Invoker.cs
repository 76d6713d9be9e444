using System;
using System.Reflection;

namespace PRIVIVAN.AlbeRix.Helpers
{
    /// <summary>
    /// Calls a method named by assembly, type and method name, loading the assembly by name.
    /// </summary>
    public static class Invoker
    {
        public class InvokeInfo
        {
            public string AssemblyName { get; private set; }
            public string TypeName { get; private set; }
            public string MethodName { get; private set; }
            public bool IsStatic { get; private set; }

            public InvokeInfo(string assemblyName, string typeName, string methodName, bool isStatic)
            {
                AssemblyName = assemblyName;
                TypeName = typeName;
                MethodName = methodName;
                IsStatic = isStatic;
            }
        }

        /// <summary>
        /// Calls the method with args (null for none); an instance method is called on a new
        /// instance of the type. Exceptions thrown by the method are rethrown as they are.
        /// </summary>
        public static object Invoke(object[] args, InvokeInfo info)
        {
            var assembly = Assembly.Load(info.AssemblyName);
            var type = assembly.GetType(info.TypeName, true);
            var flags = BindingFlags.Public | BindingFlags.NonPublic | (info.IsStatic ? BindingFlags.Static : BindingFlags.Instance);
            var method = type.GetMethod(info.MethodName, flags);
            if (method == null)
                throw new MissingMethodException(info.TypeName, info.MethodName);

            var target = info.IsStatic ? null : Activator.CreateInstance(type);
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
        }

        public static T Invoke<T>(object[] args, InvokeInfo info)
        {
            return (T)Invoke(args, info);
        }
    }
}
