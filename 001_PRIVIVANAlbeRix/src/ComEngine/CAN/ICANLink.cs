/*
 * Adds CAN-specific operations to IComLink: mask filtering for standard and extended identifiers,
 * sending one packet or a list, and turning raw link data into a CANPacket.
 */
using PRIVIVAN.AlbeRix.ComLinks;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.ComEngine.CAN {

    public interface ICANLink : IComLink {
        void FilterStandardId( uint mask );
        void FilterExtendedId( uint mask );
        void Send( CANPacket packet );
        void Send( List<CANPacket> packets );

        CANPacket ExtractPacket( IComLinkData data );
    }
}
