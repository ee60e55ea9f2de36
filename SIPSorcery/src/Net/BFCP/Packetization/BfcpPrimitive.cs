namespace SIPSorcery.net.BFCP.Packetization
{
    /// <summary>
    /// Explicit values are the BFCP primitive codes and must keep their numbers.
    /// </summary>
    public enum BfcpPrimitive : byte
    {
        // floor control messages - client to server
        FloorRequest = 1,
        FloorRelease = 2,
        FloorRequestQuery = 3,
        FloorRequestStatus = 4,
        UserQuery = 5,
        UserStatus = 6,
        FloorQuery = 7,
        FloorStatus = 8,
    
        // floor control messages - Chair to server
        ChairAction = 9,
        ChairActionAck = 10,

        // connection establishment messages
        Hello = 11,
        HelloAck = 12,
        Error = 13,

        // messages sent by server followed by an acknowledgement
        FloorRequestStatusAck = 14,
        ErrorAck = 15,

        // Transmit Only Messages
        FloorStatusAck = 16,
        Goodbye = 17,
        GoodbyeAck = 18,
    
        // vendor-specific
        FloorRequestStatusAckAlternative = 91, //many devices send in FloorRequestStatus this FloorRequestStatusAck for ACK, so both variants have to be supported
        FloorStatusAckAlternative = 93, //many devices send in FloorStatus this FloorStatusAck for ACK, so both variants have to be supported
    }
}
