namespace SIPSorcery.net.BFCP.Packetization;

public class ParticipantProviderInfoAttribute : BfcpAttribute
{
    public ParticipantProviderInfoAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.ParticipantProviderInfo;
    public string Text { get; init; }
    /// <summary>
    /// UTF-8 byte count of the text; a null Text throws when the length is read.
    /// </summary>
    protected override byte ContentLength => (byte)System.Text.Encoding.UTF8.GetByteCount(Text);
}
