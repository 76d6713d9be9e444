namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    /// <summary>
    /// Handler signature for a requested data item that was not received.
    /// </summary>
    public delegate void RequesterDataNotReceivedDelegate(object source, RequesterDataItem item);
}
