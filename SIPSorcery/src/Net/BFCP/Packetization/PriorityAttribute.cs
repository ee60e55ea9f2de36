/*
 * Attribute holding a priority value, with a content length fixed at 2 bytes.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class PriorityAttribute : BfcpAttribute
{
    public PriorityAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.Priority;
    public BfcpPriority Priority { get; init; }
    protected override byte ContentLength => 2;
}
