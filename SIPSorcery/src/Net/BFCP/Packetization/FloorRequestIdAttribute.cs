/*
 * Attribute holding a single 16-bit floor request id, so its content length is a fixed 2.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class FloorRequestIdAttribute : BfcpAttribute
{
    public FloorRequestIdAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.FloorRequestId;
    public ushort FloorRequestId { get; init; }
    protected override byte ContentLength => 2; // ushort
}
