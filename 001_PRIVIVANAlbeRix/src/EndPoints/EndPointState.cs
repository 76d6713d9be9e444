namespace PRIVIVAN.AlbeRix.EndPoints
{
    public enum EndPointState
    {
        /// <summary>
        /// Connection lost to not usable device
        /// </summary>
        Lost,

        /// <summary>
        /// Connection restored to usable device
        /// </summary>
        Restored,

        /// <summary>
        /// End point is connected.
        /// </summary>
        Connected,

        /// <summary>
        /// End point is disconnected.
        /// </summary>
        Disconnected,

        /// <summary>
        /// End point is in error state.
        /// </summary>
        Error
    }
}
