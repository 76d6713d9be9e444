/*
 * Container control that groups screens under a display category, adds, removes and checks for
 * screens, refreshes its content, and suspends or resumes drawing.
 */
namespace PRIVIVAN.AlbeRix.UI.Screen
{
    public interface IScreenContainerCtrl
    {
        /// <summary>
        /// Display category for screens
        /// </summary>
        string Category { get; }

        void Add(IScreen screen);
        void Remove(IScreen screen);

        void RemoveAll();
        bool Contains(IScreen screen);

        void RefreshContent();

        void SuspendDrawing();
        void ResumeDrawing();
    }
}
