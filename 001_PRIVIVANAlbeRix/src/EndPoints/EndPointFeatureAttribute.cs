using System;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Marks an endpoint method as a feature a link can call by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class EndPointFeatureAttribute : Attribute
    {
        public string MethodName { get; private set; }

        public EndPointFeatureAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }
}
