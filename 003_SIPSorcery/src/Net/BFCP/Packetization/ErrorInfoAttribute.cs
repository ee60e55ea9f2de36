namespace SIPSorcery.net.BFCP.Packetization;

public class ErrorInfoAttribute : BfcpAttribute
{
    public ErrorInfoAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.ErrorInfo;
    public string Text { get; init; }
    /// <summary>
    /// Counts characters, not encoded bytes, so non-ASCII text gives a short length; the byte cast
    /// wraps above 255.
    /// </summary>
    protected override byte ContentLength => (byte)Text.Length;
}
