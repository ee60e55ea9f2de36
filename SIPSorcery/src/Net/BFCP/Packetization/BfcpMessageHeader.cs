/*
 * Holds the fields of a BFCP common header, and its constructor turns a payload size in bytes into
 * the stored word count.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class BfcpMessageHeader
{
    public int Version { get; set; }
    public bool TransactionResponder { get; set; }
    public bool Fragmentation { get; set; }
    public int Res { get; set; }
    public BfcpPrimitive Primitive { get; set; }
    public ushort PayloadLength { get; set; }
    public uint ConferenceId { get; set; }
    public ushort TransactionId { get; set; }
    public ushort UserId { get; set; }
    public ushort FragmentOffset { get; set; }
    public ushort FragmentLength { get; set; }
    /// <summary>
    /// The header is 16 bytes when Fragmentation is set and 12 bytes when it is not.
    /// </summary>
    public int HeaderLength => Fragmentation ? 16 : 12;

    public BfcpMessageHeader() { }
    
    public BfcpMessageHeader(int version, bool isResponse, BfcpPrimitive primitive, uint conferenceId, ushort userId, ushort transactionId, int payloadLengthInBytes)
    {
        // A version of 0 is stored as 1; any other value is kept as given.
        Version = (version == 0) ? 1 : version;
        Primitive = primitive;
        TransactionResponder = isResponse;
        TransactionId = transactionId;
        ConferenceId = conferenceId;
        UserId = userId;
        // Stored in 4-byte words, so 12 bytes gives 3, and integer division drops any remainder
        // below 4.
        PayloadLength = (ushort)(payloadLengthInBytes / 4);
    }
}
