namespace PRIVIVAN.AlbeRix.UI.AppWindow
{
    public interface IWindow
    {
        /// <summary>
        /// Window name
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Close window
        /// </summary>
        void Close();

        /// <summary>
        /// Windows owner
        /// </summary>
        IWindow Owner { get; set; }

        /// <summary>
        /// Arguments with which the Dialog was displayed.
        /// </summary>
        object[] DisplayArgs { get; }

        /// <summary>
        /// Display dialog window.
        /// </summary>
        bool ShowDialog(params object[] args);
    }
}
