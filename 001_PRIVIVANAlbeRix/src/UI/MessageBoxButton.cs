/*
 * Button sets a message box can display, passed to IMessageBox.Show.
 */
namespace PRIVIVAN.AlbeRix.UI
{
    public enum MessageBoxButton
    {
        Ok,
        OkCancel,
        YesNo,
        YesNoCancel
    }
}
