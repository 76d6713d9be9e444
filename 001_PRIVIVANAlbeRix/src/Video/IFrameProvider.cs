namespace PRIVIVAN.AlbeRix.Video
{


    public interface IFrameProvider
    {
        /// <summary>
        /// Frame width.
        /// </summary>
        int Width { get; }

        /// <summary>
        /// Frame height.
        /// </summary>
        int Height { get; }


        /// <summary>
        /// Capture a frame.
        /// </summary>
        IVideoFrame Capture();
    }
}
