/*
 * Button choices a message box returns to its caller.
 */
namespace PRIVIVAN.AlbeRix.UI
{
    public enum MessageBoxResult
    {
        Ok,
        Cancel,
        Yes,
        No
    }
}
