/*
 * Holds a 16-bit beneficiary ID: 2 content bytes plus the 2-byte header give Length 4, no padding.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class BeneficiaryIdAttribute : BfcpAttribute
{
    public BeneficiaryIdAttribute(bool mandatory = true, byte length = 0) : base(mandatory, length) { }

    public override BfcpAttributeType Type => BfcpAttributeType.BeneficiaryId;
    public ushort BeneficiaryId { get; init; }

    protected override byte ContentLength => 2;

}
