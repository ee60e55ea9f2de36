/*
 * Attribute holding a single 16-bit floor id, so its content length is fixed.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class FloorIdAttribute : BfcpAttribute
{
    public FloorIdAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.FloorId;
    public ushort FloorId { get; init; }
    protected override byte ContentLength => 2; // ushort
}
