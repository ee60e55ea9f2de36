/*
 * Pairs a parsed header with its attribute payload and reports the message's total size in bytes.
 */
namespace SIPSorcery.net.BFCP.Packetization;

using System.Reflection.Metadata;

public class BfcpMessage
{
    public BfcpMessageHeader Header { get; }

    public BfcpMessagePayload Payload { get; }

    public int Length
    {
        get
        {
            // PayloadLength counts 4-byte words; for example, a 12-byte header with PayloadLength
            // 3 gives 24.
            return Header.HeaderLength + Header.PayloadLength * 4;
        }
    }

    public BfcpMessage(BfcpMessageHeader header, BfcpMessagePayload payload)
    {
        this.Header = header;
        this.Payload = payload; 
    }
}
