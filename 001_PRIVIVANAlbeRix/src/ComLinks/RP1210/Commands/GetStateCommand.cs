/*
 * Request object that RP1210ComLink.Connect sends to its endpoint, expecting a CommandResult
 * carrying a TimeStampWeight in reply; it takes no parameters and its Id is always 0.
 */
using PRIVIVAN.AlbeRix.EndPoints;

namespace PRIVIVAN.AlbeRix.ComLinks.RP1210.Commands
{
    public class GetStateCommand : IEndPointCommand
    {
        public class CommandResult : IEndPointCommandResult
        {
            public int TimeStampWeight { get; set; }

            public CommandResult(int timeStampWeight)
            {
                TimeStampWeight = timeStampWeight;
            }

            public CommandResult() {}
        }

        public int Id
        {
            get
            {
                return 0;
            }
        }
    }
}
