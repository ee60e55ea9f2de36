/*
 * Attribute that lists attribute types, counted as one content byte per listed type.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class SupportedAttributesAttribute : BfcpAttribute
{
    public SupportedAttributesAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.SupportedAttributes;
    public BfcpAttributeType[] SupportedAttributes { get; init; }
    /// <summary>
    /// Five listed types give 5. A null array throws when this is read.
    /// </summary>
    protected override byte ContentLength => (byte)SupportedAttributes.Length;
}
