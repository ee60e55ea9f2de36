namespace SIPSorcery.net.BFCP.Packetization;

public class ErrorInfoAttribute : BfcpAttribute
{
    public ErrorInfoAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.ErrorInfo;
    public string Text { get; init; }
    /// <summary>
    /// Counts the UTF-8 bytes of the text; the byte cast wraps above 255.
    /// </summary>
    protected override byte ContentLength => (byte)System.Text.Encoding.UTF8.GetByteCount(Text);
}
