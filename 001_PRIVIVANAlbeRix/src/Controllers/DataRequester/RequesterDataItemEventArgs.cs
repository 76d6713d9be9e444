/*
 * Pairs an event kind with the descriptor of the data item it concerns. Both values are set at
 * construction and can be replaced later through the properties.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;

namespace PRIVIVAN.AlbeRix.Controllers.DataRequester
{
    public class RequesterDataItemEventArgs
    {
        private EventType _event;
        private DataItemDescriptor _itemDescriptor;

        public EventType Event
        {
            get
            {
                return _event;
            }
            set
            {
                _event = value;
            }
        }

        public DataItemDescriptor ItemDescriptor
        {
            get
            {
                return _itemDescriptor;
            }
            set
            {
                _itemDescriptor = value;
            }
        }

        public RequesterDataItemEventArgs(EventType eventType, DataItemDescriptor itemDescriptor)
        {
            _event = eventType;
            _itemDescriptor = itemDescriptor;
        }

        /// <summary>
        /// Nested, so outside code writes RequesterDataItemEventArgs.EventType. ItemRequestStopped
        /// has no explicit value and takes 1, one more than ItemRequested.
        /// </summary>
        public enum EventType
        {
            ItemRequested = 0,
            ItemRequestStopped,
        }
    }
}
