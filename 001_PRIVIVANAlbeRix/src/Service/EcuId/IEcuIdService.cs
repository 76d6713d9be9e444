using System;
using PRIVIVAN.AlbeRix.Controllers;

namespace PRIVIVAN.AlbeRix.Service.EcuId
{
    public interface IEcuIdService : IService
    {
        /// <summary>
        /// Request all ECU ID fields.
        /// onFieldReceived - callback handler that is called when ECU ID field is received. The callback
        /// may set Ignore flag to ignore the field - the block is not updated as if field didn't exist.
        /// 
        /// Return filled ID block. Result block is updated result of the recieved data blocks.
        /// Calling thread is blocking for a short time during processing.
        /// </summary>
        EcuIdBlock GetEcuId(IController controller, Action<EcuIdBlock> onFieldReceived = null);
    }
}
