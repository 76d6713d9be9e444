namespace PRIVIVAN.AlbeRix.EndPoints
{
    public interface IEndPointCommand
    {
        /// <summary>
        /// ID that can be used to differentiate different type of commands.
        /// </summary>
        int Id { get; }
    }
}
