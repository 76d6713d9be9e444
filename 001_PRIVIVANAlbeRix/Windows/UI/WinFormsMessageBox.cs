/*
 * Maps the program's button and result values onto System.Windows.Forms.MessageBox and back, so
 * callers never deal with WinForms types.
 */
using System.Windows.Forms;

namespace PRIVIVAN.AlbeRix.UI.Windows
{
    /// <summary>
    /// Modal message box of a WinForms program.
    /// </summary>
    public class WinFormsMessageBox : IMessageBox
    {
        public MessageBoxResult Show(string message, string caption, MessageBoxButton buttons = MessageBoxButton.Ok)
        {
            MessageBoxButtons formsButtons;
            // Ok and any value without its own case show a single OK button.
            switch (buttons)
            {
                case MessageBoxButton.OkCancel:
                    formsButtons = MessageBoxButtons.OKCancel;
                    break;
                case MessageBoxButton.YesNo:
                    formsButtons = MessageBoxButtons.YesNo;
                    break;
                case MessageBoxButton.YesNoCancel:
                    formsButtons = MessageBoxButtons.YesNoCancel;
                    break;
                default:
                    formsButtons = MessageBoxButtons.OK;
                    break;
            }

            // Show blocks until the user closes the box.
            switch (System.Windows.Forms.MessageBox.Show(message, caption, formsButtons))
            {
                case DialogResult.Cancel:
                    return MessageBoxResult.Cancel;
                case DialogResult.Yes:
                    return MessageBoxResult.Yes;
                case DialogResult.No:
                    return MessageBoxResult.No;
                // OK and any other DialogResult come back as Ok.
                default:
                    return MessageBoxResult.Ok;
            }
        }
    }
}
