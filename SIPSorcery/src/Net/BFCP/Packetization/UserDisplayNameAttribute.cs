/*
 * Attribute holding a user's display name as text, with its content length taken from the UTF-8
 * encoding of that text.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class UserDisplayNameAttribute : BfcpAttribute
{
    public UserDisplayNameAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.UserDisplayName;
    public string Text { get; init; }
    /// <summary>
    /// The UTF-8 byte count of the name.
    /// </summary>
    protected override byte ContentLength => (byte)System.Text.Encoding.UTF8.GetByteCount(Text);
}
