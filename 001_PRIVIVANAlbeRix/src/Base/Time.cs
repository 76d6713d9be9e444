namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// Provides methods and properties for sharing time related resources.
    /// </summary>
    public static class Time
    {
        #region Properties

        /// <summary>
        /// Gets the number of ticks that have passed since startup.
        /// </summary>
        public static long Tick
        {
            get { return Application.App.Instance.Platform.TickCount; }
        }

        #endregion
    }
}
