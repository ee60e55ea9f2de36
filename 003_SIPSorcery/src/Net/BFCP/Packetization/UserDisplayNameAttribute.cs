namespace SIPSorcery.net.BFCP.Packetization;

public class UserDisplayNameAttribute : BfcpAttribute
{
    public UserDisplayNameAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.UserDisplayName;
    public string Text { get; init; }
    /// <summary>
    /// The character count is used as the byte length, so non-ASCII names come out short.
    /// </summary>
    protected override byte ContentLength => (byte)Text.Length;
}
