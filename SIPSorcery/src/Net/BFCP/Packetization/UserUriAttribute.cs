namespace SIPSorcery.net.BFCP.Packetization;

public class UserUriAttribute : BfcpAttribute
{
    public UserUriAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.UserUri;
    public string Text { get; init; }
    /// <summary>
    /// The length counts UTF-8 bytes; Text must not be null.
    /// </summary>
    protected override byte ContentLength => (byte)System.Text.Encoding.UTF8.GetByteCount(Text);
}
