using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using PRIVIVAN.AlbeRix.ComEngine.CAN;
using PRIVIVAN.AlbeRix.ComEngine.Iso15765;
using PRIVIVAN.AlbeRix.ComEngine.J1939;
using PRIVIVAN.AlbeRix.ComLinks;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.ComEngine
{
    /// <summary>
    /// Static router class to create the proper communication engine given a communications link 
    /// </summary>
    public static class EngineStarter
    {
        /// <summary>
        /// The factories that are available for creating communications engines
        /// </summary>
        private static IDictionary<Type, IEngineFactory> _factories =
            new Dictionary<Type, IEngineFactory>();
        
        /// <summary>
        /// Make a new communications engine instance given a type and link.
        /// </summary>
        /// <param name="engineType">The <see cref="Type"/> that maps to a factory in the engine factories dictionary</param>
        /// <param name="link">The <see cref="IComLink"/> that will be passed to the factory to create the engine</param>
        /// <returns>The new <see cref="IComEngine"/> instance</returns>
        public static IComEngine Make(Type engineType, IComLink link)
        {
            if (!Reflect.DoesImplementInterface(typeof(IComEngine), engineType))
            {
                throw new ArgumentException("Argument engineType does not implement interface IComEngine");
            }

            IEngineFactory factory = null;
            if (_factories.ContainsKey(engineType))
            {
                factory = _factories[engineType];
            }
            else
            {
                try
                {
                    Activator.CreateInstance(
                    engineType,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    new MyBinder(),			//Binder			
                    new object[1],			//Create Properties
                    (CultureInfo)null);		//Locale
                }
                catch (Exception) { }

                if (_factories.ContainsKey(engineType))
                {
                    factory = _factories[engineType];
                }
            }

            if (factory != null)
            {
                return factory.Create(link);
            }
            throw new InvalidOperationException("Could not create engine. No such IEngineFactory exists or is known that can create an engine of type: " + engineType.ToString());
        }

        public static T Make<T>(IComLink link) where T : IComEngine
        {
            return (T) Make(typeof (T), link);
        }

        /// <summary>
        /// Add a new engine factory to the factories dictionary.
        /// </summary>
        /// <param name="engineType">The <see cref="Type"/> that the factory can produce</param>
        /// <param name="factory">The <see cref="IEngineFactory"/> that can create the engineType</param>
        public static void Register(Type engineType, IEngineFactory factory)
        {
            if (!Reflect.DoesImplementInterface(typeof(IComEngine), engineType))
            {
                throw new InvalidOperationException("engineType must implement IComEngine");
            }

            if (!_factories.ContainsKey(engineType))
            {
                _factories.Add(engineType, factory);
            }
        }
        
        private class MyBinder : Binder
        {
            public override MethodBase SelectMethod(BindingFlags bindingAttr, MethodBase[] match, Type[] types, ParameterModifier[] modifiers)
            {
                return null;
            }

            public override MethodBase BindToMethod(BindingFlags bindingAttr, MethodBase[] match, ref object[] args, ParameterModifier[] modifiers, CultureInfo culture, string[] names, out object state)
            {
                state = null;
                return match[0];
            }

            public override FieldInfo BindToField(BindingFlags bindingAttr, FieldInfo[] match, object value, CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public override void ReorderArgumentArray(ref object[] args, object state)
            {
                throw new NotImplementedException();
            }

            public override object ChangeType(object value, Type type, CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public override PropertyInfo SelectProperty(BindingFlags bindingAttr, PropertyInfo[] match, Type returnType, Type[] indexes, ParameterModifier[] modifiers)
            {
                throw new NotImplementedException();
            }
        }
    }
}
