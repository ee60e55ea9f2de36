/*
 * Builds BFCP messages from a payload of attributes and a header whose payload length is taken
 * from that payload, so the attributes must be fixed before the header is made. The two response
 * builders extend a received request and copy its addressing fields. The other builders take the
 * protocol version and a Conference, and fill conference id, user id and floor id from it.
 * FloorRequest objects supply the request id and status that some of these messages carry.
 */
using SIPSorcery.core.BFCP;

namespace SIPSorcery.net.BFCP.Packetization;

public static class BfcpMessageFactory
{
    /// <summary>
    /// The reply gets the request's version, conference id, user id and transaction id, and its
    /// responder flag is set to true; only the primitive and the attributes come from the caller.
    /// </summary>
    public static BfcpMessage CreateResponse(this BfcpMessage requestMessage, BfcpPrimitive primitive, params BfcpAttribute[] attributes)
    {
        var requestHeader = requestMessage.Header;
        var payload = new BfcpMessagePayload(attributes);
        // The length is read from the payload built just above, so the header always matches these
        // attributes.
        var header = new BfcpMessageHeader(requestHeader.Version, true, primitive, requestHeader.ConferenceId, requestHeader.UserId, requestHeader.TransactionId, payload.Length);
        return new BfcpMessage(header, payload);
    }
    
    public static BfcpMessage CreateErrorResponse(this BfcpMessage requestMessage, BfcpErrorCode errorCode, string message = "")
    {
        // The error-code attribute always comes first, with an empty byte array of error-specific
        // details.
        var attributes = new List<BfcpAttribute> {
            new ErrorCodeAttribute{ErrorCode = errorCode}
        };
        // A null or empty message adds no ErrorInfo attribute, so the error reply then holds just
        // the code.
        if(!string.IsNullOrEmpty(message))
        {
            attributes.Add(new ErrorInfoAttribute{Text = message});
        }
        return requestMessage.CreateResponse(BfcpPrimitive.Error, attributes.ToArray());
    }

    public static BfcpMessage CreateFloorStatusMessage(int version, Conference conference, FloorRequest floorRequest)
    {
        // The FloorId attribute goes before the request information, and both use
        // conference.FloorId.
        var payload = new BfcpMessagePayload([
            new FloorIdAttribute {FloorId = conference.FloorId},
            new FloorRequestInformationAttribute(floorRequest.Id, conference.FloorId, floorRequest.Status)
        ]);
        // This builder and the three below all pass transaction id 0 and a responder flag of
        // false.
        var header = new BfcpMessageHeader(version, false, BfcpPrimitive.FloorStatus, conference.Id, conference.UserId,0, payload.Length);
        return new BfcpMessage(header, payload);
    }
    
    public static BfcpMessage CreateFloorRequestStatusMessage(int version, Conference conference, FloorRequest floorRequest)
    {
        var attribute = new FloorRequestInformationAttribute(floorRequest.Id, conference.FloorId, floorRequest.Status);
        var payload = new BfcpMessagePayload([attribute]);
        var header = new BfcpMessageHeader(version, false, BfcpPrimitive.FloorRequestStatus, conference.Id, conference.UserId,0, payload.Length);
        return new BfcpMessage(header, payload);
    }

    public static BfcpMessage CreateFloorRequestMessage(int version, Conference conference)
    {
        var attribute = new FloorIdAttribute { FloorId = conference.FloorId};
        var payload = new BfcpMessagePayload([attribute]);
        var header = new BfcpMessageHeader(version, false, BfcpPrimitive.FloorRequest, conference.Id, conference.UserId,0, payload.Length);
        return new BfcpMessage(header, payload);
    }

    public static BfcpMessage CreateFloorReleaseMessage(int version, Conference conference, FloorRequest floorRequest)
    {
        // A release names the floor request by its id alone, with no FloorId attribute.
        var attribute = new FloorRequestIdAttribute { FloorRequestId = floorRequest.Id };
        var payload = new BfcpMessagePayload([attribute]);
        var header = new BfcpMessageHeader(version, false, BfcpPrimitive.FloorRelease, conference.Id, conference.UserId,0, payload.Length);
        return new BfcpMessage(header, payload);
    }

    public static BfcpMessage CreateHelloMessage(int version, Conference conference)
    {
        // A Hello carries just the conference's floor id.
        BfcpAttribute attribute = new FloorIdAttribute {FloorId = conference.FloorId};
        var payload = new BfcpMessagePayload([attribute]);
        var header = new BfcpMessageHeader(version, false, BfcpPrimitive.Hello, conference.Id, conference.UserId,0, payload.Length);
        return new BfcpMessage(header, payload);
    }
}
