/*
 * Contract for requesting named data items, or data items given by descriptor, at an interval with
 * an optional source object. Results arrive through three events: an item received, an item event,
 * or an item not received. Requests can be stopped one at a time by name, or all at once.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;

namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    public interface IDataRequester
    {
        event RequesterDataItemReceivedDelegate DataItemReceived;

        event RequesterDataItemEventDelegate DataItemEvent;

        event RequesterDataNotReceivedDelegate DataNotReceived;

        int Id { get; }

        void RequestDataItem(string name, int interval, object source = null);

        void RequestDataItem(DataItemDescriptor itemDescriptor, int interval, object source = null);

        void StopDataItemRequest(string name);

        void StopAllRequests();
    }
}
