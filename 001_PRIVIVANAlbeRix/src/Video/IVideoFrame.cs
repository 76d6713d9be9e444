using System;

namespace PRIVIVAN.AlbeRix.Video
{
    public interface IVideoFrame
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
        /// Timestamp of when the frame was captured.
        /// </summary>
        TimeSpan TimeStamp { get; }

        /// <summary>
        /// Copy frame data to given buffer.
        /// </summary>
        void CopyTo(byte[] buffer);

        /// <summary>
        /// Duplicate this frame.
        /// </summary>
        /// <returns>IVideoFrame instance</returns>
        IVideoFrame Duplicate();
    }
}
