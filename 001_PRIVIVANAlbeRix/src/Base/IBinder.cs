/*
 * Type-binding registry that maps an interface type to an implementation type. A binding can carry
 * a constructor argument, a list of BindingParam values or an activation callback, in plain,
 * singleton, static and singleton-static variants. Get resolves a bound type to an instance,
 * either generically or by System.Type, optionally with extra BindingParam values.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Base {
    public interface IBinder {
        void ClearBindings();

        void Bind<Interface, Impl>();
        void Bind<Interface, Impl, Arg>( Arg constructorArg );
        void Bind<Interface, Impl>( IList<BindingParam> bindingParameters );
        void Bind<Interface, Impl, Arg>( Arg constructorArg, IList<BindingParam> bindingParameters );

        /// <summary>
        /// onActivate defaults to null and is typed on Impl rather than Interface, so the callback
        /// sees the concrete type.
        /// </summary>
        void BindSingleton<Interface, Impl>( System.Action<Impl> onActivate = null );
        void BindSingleton<Interface, Impl>( IList<BindingParam> bindingParameters, System.Action<Impl> onActivate = null );

        void BindStatic<Interface, Impl>();
        void BindStatic<Interface, Impl>( IList<BindingParam> bindingParameters );
        void BindStatic<Interface, Impl, Arg>( Arg constructorArg );
        void BindStatic<Interface, Impl, Arg>( Arg constructorArg, IList<BindingParam> bindingParameters );

        void BindSingletonStatic<Interface, Impl>( System.Action<Impl> onActivate = null );
        void BindSingletonStatic<Interface, Impl>( IList<BindingParam> bindingParameters, System.Action<Impl> onActivate = null );

        Interface Get<Interface>();
        Interface Get<Interface>( IList<BindingParam> bindingParameters );

        /// <summary>
        /// The non-generic overloads return object, so callers cast the result themselves.
        /// </summary>
        object Get( System.Type type );
        object Get( System.Type type, IList<BindingParam> bindingParameters );
    }
}
