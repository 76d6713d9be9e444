/*
 * An exception derived from AlbeRixException that can carry the link data involved in a failure.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.ComLinks
{
    public class ComLinkException
        : AlbeRixException
    {
        /// <summary>
        /// Null unless passed to the message-and-data constructor or assigned through SourceData.
        /// </summary>
        private IComLinkData _sourceData;
        public IComLinkData SourceData
        {
            get { return _sourceData; }
            set { _sourceData = value; }
        }


        public ComLinkException()
        { }
        public ComLinkException(string message)
            : base(message)
        { }
        public ComLinkException(string message, IComLinkData sourceData)
            : base(message)
        {
            _sourceData = sourceData;
        }
        public ComLinkException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
        /// <summary>
        /// Leaves SourceData null; set the property afterwards to attach data alongside an inner
        /// exception.
        /// </summary>
        public ComLinkException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
