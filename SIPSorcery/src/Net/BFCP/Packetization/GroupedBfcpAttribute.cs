/*
 * Base class for attributes that contain other attributes, and the source of the
 * extension-attribute total in the content length.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public abstract class GroupedBfcpAttribute : BfcpAttribute
{
    protected GroupedBfcpAttribute(bool mandatory = true, byte length = 0) : base(mandatory, length)
    { }

    public BfcpAttribute[]? ExtensionAttributes { get; init; }

    /// <summary>
    /// Null extensions give 0; otherwise each extension adds its Length and padding.
    /// </summary>
    protected override byte ContentLength => ExtensionAttributes == null ? (byte)0 : (byte)ExtensionAttributes.Sum(x=> x.Length + x.PaddingSize);
}
