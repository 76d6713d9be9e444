namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    /// <summary>
    /// Handler signature for a data-item event raised by a requester, with its arguments.
    /// </summary>
    public delegate void RequesterDataItemEventDelegate(object source, RequesterDataItemEventArgs eventArgs);
}
