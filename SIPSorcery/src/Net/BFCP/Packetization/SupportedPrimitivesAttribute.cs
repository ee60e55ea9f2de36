/*
 * Attribute that lists primitives, counted as one content byte per listed primitive.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class SupportedPrimitivesAttribute : BfcpAttribute
{
    public SupportedPrimitivesAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.SupportedPrimitives;
    public BfcpPrimitive[] SupportedPrimitives { get; init; }
    /// <summary>
    /// Five listed primitives give 5. A null array throws when this is read.
    /// </summary>
    protected override byte ContentLength => (byte)SupportedPrimitives.Length;
}
