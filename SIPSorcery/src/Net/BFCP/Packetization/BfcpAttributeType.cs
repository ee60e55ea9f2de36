/*
 * Attribute type codes for BFCP messages, held in one byte and numbered 1 through 18 without gaps;
 * a cast value outside that range matches no named member.
 */
namespace SIPSorcery.net.BFCP.Packetization
{
    public enum BfcpAttributeType : byte
    {
        BeneficiaryId = 1,
        FloorId = 2,
        FloorRequestId = 3,
        Priority = 4,
        RequestStatus = 5,
        ErrorCode = 6,
        ErrorInfo = 7,
        ParticipantProviderInfo = 8,
        StatusInfo = 9,
        SupportedAttributes = 10,
        SupportedPrimitives = 11,
        UserDisplayName = 12,
        UserUri = 13,
        BeneficiaryInformation = 14,
        FloorRequestInformation = 15,
        RequestedByInformation = 16,
        FloorRequestStatus = 17,
        OverallRequestStatus = 18,
    }
}
