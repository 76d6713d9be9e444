using System;
using System.Runtime.Serialization;

namespace PRIVIVAN.AlbeRix.Base
{
    /// <summary>
    /// AlbeRix exception.
    /// </summary>
    public class AlbeRixException : Exception
    {
        /// <summary>
        /// Construction.
        /// </summary>
        public AlbeRixException()
            : base()
        {
            CommonInit();
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="message"></param>
        public AlbeRixException(String message)
            : base(message)
        {
            CommonInit();
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public AlbeRixException(String message, Exception innerException)
            : base(message, innerException)
        {
            CommonInit();
        }

        /// <summary>
        /// Construction.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public AlbeRixException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            CommonInit();
        }

        void CommonInit()
        {
        }
    }
}
