/*
 * Screen contract covering the screen's native handle and GUI object, its manager and logic, and
 * its name and enabled state. It supports show, hide, close, reset and enable calls, a
 * screen-changed callback, and lookup of named controls by type.
 */
namespace PRIVIVAN.AlbeRix.UI.Screen
{
    public interface IScreen
    {
        nint GUIHandle { get; }

        ScreenManager Manager { get; set; }
        bool AllowClose { get; set; }

        object GUIObject { get; }

        string ScreenName { get; }
        IScreenLogic Logic { get; }

        bool IsScreenEnabled { get; }

        void OnScreenChanged(ScreenManager.ScreenChangedEventArgs args);

        void Hide();
        void Show();
        void Close();
        void Reset();

        void SetEnabled(bool enabled);

        T GetControl<T>(string name) where T : class;
    }
}
