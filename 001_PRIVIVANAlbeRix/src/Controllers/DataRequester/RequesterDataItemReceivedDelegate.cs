namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    /// <summary>
    /// Handler signature for a data item delivered by a requester, passing the item.
    /// </summary>
    public delegate void RequesterDataItemReceivedDelegate(object source, RequesterDataItem item);
}
