/*
 * Error codes carried by BFCP Error messages, held in one byte and numbered 1 through 14 without
 * gaps; zero, the enum default, has no named member.
 */
namespace SIPSorcery.net.BFCP.Packetization
{
    public enum BfcpErrorCode : byte
    {
        ConferenceDoesNotExist = 1,
        UserDoesNotExist = 2,
        UnknownPrimitive = 3,
        UnknownMandatoryAttribute = 4,
        UnauthorizedOperation = 5,
        InvalidFloorId = 6,
        FloorRequestIdDoesNotExist = 7,
        MaximumNumberOngoingFloorRequestsReached = 8,
        UseTls = 9,
        UnableToParseMessage = 10,
        UseDtls = 11,
        UnsupportedVersion = 12,
        IncorrectMessageLength = 13,
        GenericError = 14,
    }
}
