using System;
using System.Runtime.Serialization;
using PRIVIVAN.AlbeRix.Base;

namespace PRIVIVAN.AlbeRix.API.RP1210
{
    /// <summary>
    /// Exception which contains the RP1210 error code, actual RP1210 error message (decoded thru GetErrorMsg), and the original exception text included in the StackTrace
    /// </summary>
    public class RP1210Exception : AlbeRixException
    {
        public RP1210Exception(RP1210API rp1210, short rp1210ErrorCode) : base()
        {
            RP1210ErrorMessage = GetErrorDescription(rp1210, rp1210ErrorCode);
            this.RP1210ErrorCode = rp1210ErrorCode;
        }

        public RP1210Exception(RP1210API rp1210, short rp1210ErrorCode, string message) : base(message)
        {
            RP1210ErrorMessage = GetErrorDescription(rp1210, rp1210ErrorCode);
            this.RP1210ErrorCode = rp1210ErrorCode;
        }

        public RP1210Exception(RP1210API rp1210, short rp1210ErrorCode, SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            RP1210ErrorMessage = GetErrorDescription(rp1210, rp1210ErrorCode);
            this.RP1210ErrorCode = rp1210ErrorCode;
        }

        public RP1210Exception(RP1210API rp1210, short rp1210ErrorCode, string message, Exception innerException) : base(message, innerException)
        {
            RP1210ErrorMessage = GetErrorDescription(rp1210, rp1210ErrorCode);
            this.RP1210ErrorCode = rp1210ErrorCode;
        }

        public override string ToString()
        {
            return "RP1210 Error Code = " + RP1210ErrorCode + " RP1210 Error Message = " + RP1210ErrorMessage + " \n" + base.ToString();
        }

        /// <summary>
        /// Reads the description for the error condition
        /// </summary>
        /// <param name="errorCode">The RP1210 specific error code</param>
        /// <returns>The plain text description of the error condition</returns>
        private string GetErrorDescription(RP1210API rp1210, short errorCode)
        {
            // RP1210A spec doesn't say how long the description should be.  So one must assume it is the max length.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(80);
            rp1210.GetErrorMsg(errorCode, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Gets the decoded RP1210 error message describing the RP1210ErrorCode
        /// </summary>
        public string RP1210ErrorMessage { get; private set; }

        /// <summary>
        /// Gets the RP1210 specified value describing the status of the last function called
        /// </summary>
        public short RP1210ErrorCode { get; private set; }
    }
}
