/*
 * Exception that records which attribute type was looked for and not found.
 */
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.core.BFCP.Exceptions;

public class AttributeNotFoundException : Exception
{
    public BfcpAttributeType AttributeType { get; }

    public AttributeNotFoundException(BfcpAttributeType attributeType)
    {
        AttributeType = attributeType;
    }
}
