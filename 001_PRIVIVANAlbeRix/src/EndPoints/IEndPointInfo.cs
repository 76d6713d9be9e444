using System;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    public interface IEndPointInfo : ICloneable
    {
        /// <summary>
        /// Connection string. Used by end point to open ceratin port on this machine or over the networl.
        /// </summary>
        string ConnectionString { get; set; }

        /// <summary>
        /// Description of end point
        /// </summary>
        string Description { get; set; }


        /// <summary>
        /// End point class type
        /// Class must implement IComEndPoint interface.
        /// </summary>
        Type EndPointType { get; }

        /// <summary>
        /// Setting this to true will tell application that end point hardware handles transport protocl itself. Default is false.
        /// </summary>
        /// <remarks>
        /// Generally it means that sent frames are already have error checks in place and don't need and acknowledge. 
        /// For example data fragments are reassembled in sequence or dropped and do not need to be acknowledged.
        /// </remarks>
        bool HardwareHandlesTransport { get; set; }
    }
}
