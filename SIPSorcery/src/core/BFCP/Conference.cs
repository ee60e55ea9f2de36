/*
 * Holds one conference's ids and hands out numbered floor requests, granting or denying each one
 * from the CanShareScreen flag and the priority.
 */
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP;

public class Conference
{
    private int _floorRequestIdCounter;
    public uint Id { get; init; }
    public ushort UserId { get; init; }
    public ushort FloorId { get; init; }
    public bool CanShareScreen { get; set; } = true;

    public FloorRequest RequestFloor(BfcpPriority priority = BfcpPriority.Normal)
    {
        // The counter starts at 0, so the first request gets id 1. Interlocked keeps ids distinct
        // across threads before the ushort cast.
        var id = Interlocked.Increment(ref _floorRequestIdCounter);
        var status = CanShareScreen ? BfcpRequestStatus.Granted : BfcpRequestStatus.Denied;
        // Highest priority is granted even when CanShareScreen is false; Normal priority then gets
        // Denied.
        if (priority == BfcpPriority.Highest)
        {
            status = BfcpRequestStatus.Granted;
        }
        return new FloorRequest((ushort)id, status);
    }
}
