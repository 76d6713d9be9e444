namespace PRIVIVAN.AlbeRix.DataEngine
{
    public interface IDataItemExpression
    {
        string Tag { get; }

        /// <summary>
        /// Convert integer value to result.
        /// </summary>
        double Convert(int data);

        /// <summary>
        /// Parse raw frame data to integer number.
        /// </summary>
        int Parse(byte[] data);
    }
}
