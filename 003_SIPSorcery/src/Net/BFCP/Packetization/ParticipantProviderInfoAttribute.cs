namespace SIPSorcery.net.BFCP.Packetization;

public class ParticipantProviderInfoAttribute : BfcpAttribute
{
    public ParticipantProviderInfoAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.ParticipantProviderInfo;
    public string Text { get; init; }
    /// <summary>
    /// Character count used as the byte length; a null Text throws when the length is read.
    /// </summary>
    protected override byte ContentLength => (byte)Text.Length;
}
