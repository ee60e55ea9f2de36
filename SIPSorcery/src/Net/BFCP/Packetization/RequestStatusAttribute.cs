/*
 * Attribute pairing a request status with a queue position.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class RequestStatusAttribute : BfcpAttribute
{
    public RequestStatusAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.RequestStatus;
    public BfcpRequestStatus RequestStatus { get; init; }
    public byte QueuePosition { get; init; }
    /// <summary>
    /// Fixed at 2 whatever the status or the queue position is.
    /// </summary>
    protected override byte ContentLength => 2;
}
