namespace SIPSorcery.net.BFCP.Packetization;

public class StatusInfoAttribute : BfcpAttribute
{
    public StatusInfoAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.StatusInfo;
    public string Text { get; init; }
    /// <summary>
    /// Length is the UTF-8 byte count; Text must be set before the length is read.
    /// </summary>
    protected override byte ContentLength => (byte)System.Text.Encoding.UTF8.GetByteCount(Text);
}
