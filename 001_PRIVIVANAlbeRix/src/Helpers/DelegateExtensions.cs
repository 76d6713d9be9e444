using System;
using System.Reflection;

namespace PRIVIVAN.AlbeRix.Helpers
{
    public static class DelegateExtensions
    {
        /// <summary>
        /// Calls each handler of the delegate with args; an exception from one handler goes to
        /// onError and the remaining handlers are still called.
        /// </summary>
        public static void InvokeAll(this Delegate handlers, Action<Exception> onError, params object[] args)
        {
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    onError?.Invoke(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    onError?.Invoke(e);
                }
            }
        }
    }
}
