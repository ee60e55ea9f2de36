/*
 * A floor request with a fixed id and a status that can be changed after creation.
 */
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP;

public class FloorRequest
{
    public ushort Id { get;}
    public BfcpRequestStatus Status { get; set; }

    public FloorRequest(ushort id, BfcpRequestStatus status)
    {
        Id = id;
        Status = status;
    }
}
