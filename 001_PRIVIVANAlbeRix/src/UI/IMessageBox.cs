namespace PRIVIVAN.AlbeRix.UI
{
    public interface IMessageBox
    {
        /// <summary>
        /// Display (modal) message box.
        /// </summary>
        /// <param name="message">Message text</param>
        /// <param name="buttons">Buttons to be displayed on message box</param>
        MessageBoxResult Show(string message, string caption, MessageBoxButton buttons = MessageBoxButton.Ok);
    }
}
