namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// A command result that carries only a status code.
    /// </summary>
    public class GenericEndPointCommandResult : IEndPointCommandResult
    {
        public int Result { get; set; }

        public GenericEndPointCommandResult(int result)
        {
            Result = result;
        }
    }
}
