/*
 * Callback for objects told when a floor request status changes.
 */
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP
{
    public interface IFloorSubscriber
    {
        void NotifyFloorStatusChanged(BfcpRequestStatus floorStatus);
    }
}
