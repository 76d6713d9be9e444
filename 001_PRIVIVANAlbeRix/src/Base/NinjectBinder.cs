using Ninject;
using Ninject.Parameters;
using Ninject.Planning.Targets;
using Ninject.Syntax;
using System;
using System.Collections.Generic;
using PRIVIVAN.AlbeRix.Logging;
namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Binder which may be used to find implementations of interfaces based off bindings defined at the call site rather than in 
    /// App.cs
    /// </summary>
    public class NinjectBinder : IBinder
    {
        /// <summary>
        /// Temporary kernel. Destroyed/reinitialized when you call ClearBindings
        /// </summary>
        IKernel _kernel = null;

        /// <summary>
        /// Eternal kernel. Never destroyed. Built for Statics.
        /// </summary>
        IKernel _staticKernel = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public NinjectBinder()
        {
            _kernel = new StandardKernel();
            _staticKernel = new StandardKernel();
        }

        #region Public Methods

        /// <summary>
        /// Bind an interface (Interface) to an implementation (Impl)
        /// </summary>
        public void Bind<Interface, Impl>()
        {
            BindInternalStd<Interface, Impl>();
        }

        /// <summary>
        /// Bind an interface (Interface) to an implementation (Impl). All of the binding
        /// parameters in bindingParameters must be matched for this binding to be considered 
        /// defined.
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="bindingParameters"></param>
        public void Bind<Interface, Impl>(IList<BindingParam> bindingParameters)
        {
            BindInternalStd<Interface, Impl>(bindingParameters);
        }

        /// <summary>
        /// Bind an interface (Interface) to a particular implementation (Impl) with a constructor 
        /// argument whose value = constructorArg
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <typeparam name="Arg"></typeparam>
        /// <param name="constructorArg"></param>
        public void Bind<Interface, Impl, Arg>(Arg constructorArg)
        {
            BindInternalStd<Interface, Impl>()
                .WithConstructorArgument(constructorArg);
        }

        /// <summary>
        /// Bind an interface (Interface) to a particular implementation (Impl) with a constructor 
        /// argument whose value = constructorArg. All of the binding
        /// parameters in bindingParameters must be matched for this binding to be considered 
        /// defined.
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <typeparam name="Arg"></typeparam>
        /// <param name="constructorArg"></param>
        public void Bind<Interface, Impl, Arg>(Arg constructorArg, System.Collections.Generic.IList<BindingParam> bindingParameters)
        {
            BindInternalStd<Interface, Impl>(bindingParameters)
                .WithConstructorArgument(constructorArg);
        }

        /// <summary>
        /// Bind an interface (Interface) to a particular implementation (Impl) with a singleton scope. That is
        /// every time Get() is called, the same instance will be returned.
        /// </summary>
        /// <param name="onActivate">The method to call when the binding gets activated.</param>
        public void BindSingleton<Interface, Impl>(Action<Impl> onActivate = null)
        {
            if (onActivate == null)
                BindInternalStd<Interface, Impl>()
                    .InSingletonScope();
            else
                BindInternalStd<Interface, Impl>()
                    .InSingletonScope()
                    .OnActivation(onActivate);
        }

        /// <summary>
        /// Bind an interface (Interface) to a particular implementation (Impl) with a singleton scope. That is
        /// every time Get() is called, the same instance will be returned. The binding will only be
        /// recognized when bindingParameters are fulfilled.
        /// </summary>
        /// <param name="onActivate">The method to call when the binding gets activated.</param>
        public void BindSingleton<Interface, Impl>(IList<BindingParam> bindingParameters, Action<Impl> onActivate = null)
        {
            if (onActivate == null)
                BindInternalStd<Interface, Impl>(bindingParameters)
                    .InSingletonScope();
            else
                BindInternalStd<Interface, Impl>(bindingParameters)
                    .InSingletonScope()
                    .OnActivation(onActivate);
        }

        /// <summary>
        /// Static version of Bind
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        public void BindStatic<Interface, Impl>()
        {
            BindInternalStatic<Interface, Impl>();
        }

        /// <summary>
        /// Static version of Bind
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="bindingParameters"></param>
        public void BindStatic<Interface, Impl>(IList<BindingParam> bindingParameters)
        {
            BindInternalStatic<Interface, Impl>(bindingParameters);
        }

        /// <summary>
        /// Static version of Bind
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <typeparam name="Arg"></typeparam>
        /// <param name="constructorArg"></param>
        public void BindStatic<Interface, Impl, Arg>(Arg constructorArg)
        {
            BindInternalStatic<Interface, Impl>()
                .WithConstructorArgument(constructorArg);
        }

        /// <summary>
        /// Static version of Bind
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <typeparam name="Arg"></typeparam>
        /// <param name="constructorArg"></param>
        public void BindStatic<Interface, Impl, Arg>(Arg constructorArg, System.Collections.Generic.IList<BindingParam> bindingParameters)
        {
            BindInternalStatic<Interface, Impl>(bindingParameters)
                .WithConstructorArgument(constructorArg);
        }

        /// <summary>
        /// Static version of BindSingleton
        /// </summary>
        /// <param name="onActivate">The method to call when the binding gets activated.</param>
        public void BindSingletonStatic<Interface, Impl>(Action<Impl> onActivate = null)
        {
            if (onActivate == null)
                BindInternalStatic<Interface, Impl>()
                    .InSingletonScope();
            else
                BindInternalStatic<Interface, Impl>()
                    .InSingletonScope()
                    .OnActivation(onActivate);
        }

        /// <summary>
        /// Static version of BindSingleton
        /// </summary>
        /// <param name="onActivate">The method to call when the binding gets activated.</param>
        public void BindSingletonStatic<Interface, Impl>(IList<BindingParam> bindingParameters, Action<Impl> onActivate = null)
        {
            if (onActivate == null)
                BindInternalStatic<Interface, Impl>(bindingParameters)
                    .InSingletonScope();
            else
                BindInternalStatic<Interface, Impl>(bindingParameters)
                    .InSingletonScope()
                    .OnActivation(onActivate);
        }

        /// <summary>
        /// Clear the temporary kernel
        /// </summary>
        public void ClearBindings()
        {
            _kernel.Dispose();
            _kernel = new StandardKernel();
        }

        /// <summary>
        /// Retrieve an implementing instance of Interface, a.k.a you spent all that
        /// fun time defining bindings, might as resolve em!
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <returns></returns>
        public Interface Get<Interface>()
        {
            return (Interface)GetInternal(typeof(Interface));
        }

        /// <summary>
        /// Another version of Get, this one takes a type rather than take it from templating
        /// the type must be registered with the kernel
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public object Get(Type type)
        {
            return GetInternal(type);
        }

        /// <summary>
        /// Retrie an implementing instance of Interface, provide binding parameters
        /// for when there are multiple bindings of the type and you wish to control
        /// which binding is used.
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <param name="bindingParameters"></param>
        /// <returns></returns>
        public Interface Get<Interface>(IList<BindingParam> bindingParameters)
        {
            return (Interface)GetInternal(typeof(Interface), bindingParameters);
        }

        /// <summary>
        /// Retrie an implementing instance of Interface, provide binding parameters
        /// for when there are multiple bindings of the type and you wish to control
        /// which binding is used.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="bindingParameters"></param>
        /// <returns></returns>
        public object Get(Type type, IList<BindingParam> bindingParameters)
        {
            return GetInternal(type, bindingParameters);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Used to bind standard bindings
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <returns></returns>
        private IBindingWhenInNamedWithOrOnSyntax<Interface> BindInternalStd<Interface, Impl>()
        {
            return BindInternal<Interface, Impl>(_kernel);
        }

        /// <summary>
        /// Used to bind statics
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <returns></returns>
        private IBindingWhenInNamedWithOrOnSyntax<Interface> BindInternalStatic<Interface, Impl>()
        {
            return BindInternal<Interface, Impl>(_staticKernel);
        }

        /// <summary>
        /// Used to bind standard bindings with binding parameters
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="bindingParameters"></param>
        /// <returns></returns>
        private IBindingInNamedWithOrOnSyntax<Interface> BindInternalStd<Interface, Impl>(IList<BindingParam> bindingParameters)
        {
            return BindInternal<Interface, Impl>(_kernel, bindingParameters);
        }

        /// <summary>
        /// Used to bind statics with binding parameters
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="bindingParameters"></param>
        /// <returns></returns>
        private IBindingInNamedWithOrOnSyntax<Interface> BindInternalStatic<Interface, Impl>(IList<BindingParam> bindingParameters)
        {
            return BindInternal<Interface, Impl>(_staticKernel, bindingParameters);
        }

        /// <summary>
        /// Used to bind a type to another
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="kernel"></param>
        /// <returns></returns>
        private IBindingWhenInNamedWithOrOnSyntax<Interface> BindInternal<Interface, Impl>(IKernel kernel)
        {
            IBindingWhenInNamedWithOrOnSyntax<Interface> retVal = kernel.Bind<Interface>().To(typeof(Impl));

            Log.AppLog.Trace(String.Format("{0} bound to {1}.", typeof(Interface).ToString(), typeof(Impl).ToString()));

            return retVal;
        }

        /// <summary>
        /// Used to bind a type to another
        /// </summary>
        /// <typeparam name="Interface"></typeparam>
        /// <typeparam name="Impl"></typeparam>
        /// <param name="kernel"></param>
        /// <returns></returns>
        private IBindingInNamedWithOrOnSyntax<Interface> BindInternal<Interface, Impl>(IKernel kernel, IList<BindingParam> bindingParameters)
        {
            IBindingInNamedWithOrOnSyntax<Interface> retVal = kernel.Bind<Interface>().To(typeof(Impl)).When(request =>
            {
                bool hasMatch = request.Parameters.Count == 0 ? true : false;

                foreach (Parameter param in request.Parameters)
                {
                    hasMatch = true;

                    bool found = false;

                    foreach (var providedBindingParam in bindingParameters)
                    {
                        if (providedBindingParam.Name == param.Name)
                        {
                            var value = param.ValueCallback(null, null);

                            if (value == null)
                            {
                                throw new AlbeRixException(string.Format("No value provided for binding parameter. Name={0}.", providedBindingParam.Name));
                            }

                            if (value.GetType() != providedBindingParam.Value.GetType())
                            {
                                throw new AlbeRixException(string.Format("Incompatible binding parameters specified. Name={0}.", providedBindingParam.Name));
                            }
                            
                            if (value.Equals(providedBindingParam.Value))
                                found = true;
                        }
                    }

                    if (!found)
                        hasMatch = false;

                    if (!hasMatch)
                        break;
                }

                return hasMatch;
            });

            Log.AppLog.Trace(String.Format("{0} bound to {1} with params:[{2}].", typeof(Interface).ToString(), typeof(Impl).ToString(), BindingParamsToString(bindingParameters)));

            return retVal;
        }

        /// <summary>
        /// Used to get a bound object
        /// </summary>
        /// <param name="kernel"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private object GetInternal(IKernel kernel, Type type)
        {
            Object retVal = null;
            try
            {
                retVal = kernel.Get(type);
            }
            catch (Ninject.ActivationException)
            {
                // Just return null, this is not a break error rather a descriptive method to allow users to 
                // check to ensure the class is bound if they so desire
            }
            try
            {
                if (retVal == null)
                    throw new AlbeRixException(String.Format("Cannot find binding for type {0}.", type.ToString()));
            }
            catch (Exception E)
            {
                Log.AppLog.DebugException("Failed to resolve binding.", E);
            }

            return retVal;
        }

        /// <summary>
        /// Used to get a bound object with parameters
        /// </summary>
        /// <param name="kernel"></param>
        /// <param name="type"></param>
        /// <param name="bindingParameters"></param>
        /// <returns></returns>
        private object GetInternal(IKernel kernel, Type type, IList<BindingParam> bindingParameters)
        {
            IParameter[] parameters = new Parameter[bindingParameters.Count];

            int c = 0;
            foreach (var param in bindingParameters)
            {
                parameters[c++] = new Parameter(param.Name, (context, target) => param.Value, true);
            }

            Object retVal = null;
            try
            {
                retVal = kernel.Get(type, parameters);
            }
            catch (Ninject.ActivationException)
            {
                // Just return null, this is not a break error rather a descriptive method to allow users to 
                // check to ensure the class is bound if they so desire
            }
            try
            {
                if (retVal == null)
                    throw new AlbeRixException(String.Format("Cannot find binding for type {0} with parameters:[{1}].", type.ToString(), BindingParamsToString(bindingParameters)));
            }
            catch (Exception E)
            {
                Log.AppLog.DebugException("Failed to resolve binding.", E);
            }
    
            return retVal;
        }

        /// <summary>
        /// Used to get a bound object
        /// </summary>
        /// <param name="type"></param>
        private object GetInternal(Type type)
        {
            object bindingStd = GetInternal(_kernel, type);

            if (bindingStd != null)
                return bindingStd;

            return GetInternal(_staticKernel, type);
        }

        /// <summary>
        /// Used to get a bound object
        /// </summary>
        /// <param name="type"></param>
        /// <param name="bindingParameters"></param>
        private object GetInternal(Type type, IList<BindingParam> bindingParameters)
        {
            object bindingStd = GetInternal(_kernel, type, bindingParameters);

            if (bindingStd != null)
                return bindingStd;

            return GetInternal(_staticKernel, type, bindingParameters);
        }

        /// <summary>
        /// Used to output a bindingparams list to trace logging
        /// </summary>
        /// <param name="bindingParams"></param>
        /// <returns></returns>
        private static String BindingParamsToString(IList<BindingParam> bindingParams)
        {
            String retVal = "";

            foreach (BindingParam bindingParam in bindingParams)
            {
                retVal += String.Format("Param Name: {0} Param Value: {1}", bindingParam.Name, bindingParam.Value);
            }

            return retVal;
        }
        #endregion
    }
}
