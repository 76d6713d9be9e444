/*
 * The panel that the screen manager drives through IScreenContainerCtrl. Each screen's GUIObject
 * must be a Control, which is docked to fill the panel when added. The panel reports the manager's
 * default category.
 */
using System.Windows.Forms;
using PRIVIVAN.AlbeRix.UI.Screen;

namespace PRIVIVAN.SeldeNo
{
    /// <summary>
    /// The panel of the main window that the screen manager shows the screens in.
    /// </summary>
    public class ScreenContainer : Panel, IScreenContainerCtrl
    {
        public string Category { get { return ScreenManager.DEFAULT_CATEGORY; } }

        public void Add(IScreen screen)
        {
            var control = (Control)screen.GUIObject;
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }

        public void Remove(IScreen screen)
        {
            Controls.Remove((Control)screen.GUIObject);
        }

        public void RemoveAll()
        {
            Controls.Clear();
        }

        public bool Contains(IScreen screen)
        {
            return Controls.Contains((Control)screen.GUIObject);
        }

        public void RefreshContent()
        {
            Refresh();
        }

        public void SuspendDrawing()
        {
            SuspendLayout();
        }

        public void ResumeDrawing()
        {
            // Invalidate(true) also repaints child controls, so screens added while drawing was
            // suspended are redrawn.
            ResumeLayout();
            Invalidate(true);
        }
    }
}
