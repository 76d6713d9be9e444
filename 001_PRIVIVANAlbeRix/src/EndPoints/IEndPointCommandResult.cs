namespace PRIVIVAN.AlbeRix.EndPoints
{
    /// <summary>
    /// Result of an IEndPointCommand; each command defines its own result type.
    /// </summary>
    public interface IEndPointCommandResult
    {
    }
}
