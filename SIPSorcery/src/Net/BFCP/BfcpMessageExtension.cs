/*
 * Helpers on BfcpMessage for spotting acknowledgement primitives and for looking up a typed
 * attribute in the payload.
 */
using SIPSorcery.net.BFCP.Packetization;
using System.Linq;

namespace SIPSorcery.net.BFCP;

public static class BfcpMessageExtension
{
    /// <summary>
    /// True for the eight acknowledgement primitives, including the two Alternative codes; every
    /// other primitive gives false.
    /// </summary>
    public static bool IsAck(this BfcpMessage message)
    {
        switch (message.Header.Primitive)
        {
            case BfcpPrimitive.ChairActionAck:
            case BfcpPrimitive.HelloAck:
            case BfcpPrimitive.FloorRequestStatusAck:
            case BfcpPrimitive.ErrorAck:
            case BfcpPrimitive.FloorStatusAck:
            case BfcpPrimitive.GoodbyeAck:
            case BfcpPrimitive.FloorRequestStatusAckAlternative:
            case BfcpPrimitive.FloorStatusAckAlternative:
                return true;
            default:
                return false;
        }
    }

    public static T GetAttributeOrDefault<T>(this BfcpMessage message, BfcpAttributeType type)
        where T : BfcpAttribute
    {
        // Returns the first attribute of that type, or null if there is none. If the match is not
        // a T, the cast throws InvalidCastException.
        return (T)message.Payload.Attributes.FirstOrDefault(x => x.Type == type);
    }
}
