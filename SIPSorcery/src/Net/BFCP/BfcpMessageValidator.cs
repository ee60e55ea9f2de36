/*
 * Runs pre-dispatch checks on a received request. Length is checked before primitive, and the
 * first failure's error response is returned; null means the message may go to its handler.
 */
using System.Collections.Generic;
using System.Linq;
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.net.BFCP;

public class BfcpMessageValidator
{
    public static BfcpMessage? ValidateRequest(BfcpMessage requestMessage,
        IEnumerable<BfcpPrimitive> supportedPrimitives)
    {
        var errorMessage = CheckPayloadLength(requestMessage);
        if (errorMessage != null) return errorMessage;

        errorMessage = CheckPrimitive(requestMessage, supportedPrimitives);
        if (errorMessage != null) return errorMessage;

        return null;
    }

    private static BfcpMessage? CheckPrimitive(BfcpMessage requestMessage,
        IEnumerable<BfcpPrimitive> supportedBfcpPrimitives)
    {
        var messagePrimitive = requestMessage.Header.Primitive;
        // A primitive missing from the supported list gets an UnknownPrimitive error response.
        if (supportedBfcpPrimitives.Contains(messagePrimitive))
        {
            return null;
        }
        return BfcpMessageFactory.CreateErrorResponse(requestMessage, BfcpErrorCode.UnknownPrimitive);
    }

    private static BfcpMessage? CheckPayloadLength(BfcpMessage requestMessage)
    {
        // The header counts the payload in 4-octet words, so a 12-byte payload must declare 3.
        if (requestMessage.Header.PayloadLength == requestMessage.Payload.Length / 4)
        {
            return null;
        }
        return BfcpMessageFactory.CreateErrorResponse(requestMessage, BfcpErrorCode.IncorrectMessageLength);
    }
}
