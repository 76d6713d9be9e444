/*
 * Carries one RP1210 API command code and its argument bytes to IComEndPoint.SendCommand.
 * RP1210ComLink.SendRP1210Command reads the reply as CommandResult and returns its short Result,
 * or 0 for any other reply.
 */
using PRIVIVAN.AlbeRix.API.RP1210;
using PRIVIVAN.AlbeRix.EndPoints;

namespace PRIVIVAN.AlbeRix.ComLinks.RP1210.Commands
{
    public class RP1210Command : IEndPointCommand
    {
        public class CommandResult : IEndPointCommandResult
        {
            public short Result { get; set; }

            public CommandResult(short result)
            {
                Result = result;
            }
        }

        public int Id
        {
            get
            {
                return 0;
            }
        }

        public RP1210API.Command Command { get; set; }
        public byte[] Data { get; set; }

        public RP1210Command(RP1210API.Command command, byte[] data)
        {
            Command = command;
            Data = data;
        }

    }
}
