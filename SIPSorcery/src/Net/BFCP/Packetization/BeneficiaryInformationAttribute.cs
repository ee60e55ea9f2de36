/*
 * Groups a beneficiary ID with an optional display-name and URI attribute, sizing its content from
 * whichever nested attributes are set.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class BeneficiaryInformationAttribute : GroupedBfcpAttribute
{
    public BeneficiaryInformationAttribute(bool mandatory = true, byte length = 0) : base(mandatory, length) { }
    

    public override BfcpAttributeType Type => BfcpAttributeType.BeneficiaryInformation;
    public ushort BeneficiaryId { get; init; }

    public UserDisplayNameAttribute UserDisplayName { get; init; }
    public UserUriAttribute UserUri { get; init; }

    protected override byte ContentLength
    {
        get
        {
            // Two bytes for the ID, then each present nested attribute's Length plus padding, then
            // the base content; a display name of Length 5 adds 5+3.
            int length = 2;
            if (UserDisplayName != null)
            {
                length += UserDisplayName.Length + UserDisplayName.PaddingSize;
            }
            if (UserUri != null)
            {
                length += UserUri.Length + UserUri.PaddingSize;
            }
            length += base.ContentLength;
            return (byte)length;
        }
    }

}
