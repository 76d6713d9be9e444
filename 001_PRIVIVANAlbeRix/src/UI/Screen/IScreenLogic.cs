/*
 * Disposable screen logic, initialized with a screen type and then activated or deactivated by a
 * caller.
 */
using System;

namespace PRIVIVAN.AlbeRix.UI.Screen
{
    public interface IScreenLogic : IDisposable
    {
        ScreenManager.ScreenRef Screen { get; }
        void Initialize(Type screenType);

        void Activate(object caller);
        void Deactivate(object caller);
    }
}
