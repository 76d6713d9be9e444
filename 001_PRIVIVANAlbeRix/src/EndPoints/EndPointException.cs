/*
 * An exception type whose only data is the message passed to Exception.
 */
using System;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    public class EndPointException : Exception
    {
        public EndPointException(string message)
            : base(message)
        {
        }
    }
}
