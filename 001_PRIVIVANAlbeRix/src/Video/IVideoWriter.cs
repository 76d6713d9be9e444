namespace PRIVIVAN.AlbeRix.Video
{
    public interface IVideoWriter
    {
        /// <summary>
        /// Called when video writer should be initialized.
        /// </summary>
        void Start();

        /// <summary>
        /// Called when video writer should shut down.
        /// </summary>
        void Stop();

        /// <summary>
        /// Write a video frame.
        /// </summary>
        void WriteFrame(IVideoFrame frame);
    }
}
