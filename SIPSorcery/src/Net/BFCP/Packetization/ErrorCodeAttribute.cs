/*
 * Error-code attribute: an error code plus optional bytes of error-specific detail.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class ErrorCodeAttribute : BfcpAttribute
{
    public ErrorCodeAttribute(bool mandatory = true, byte length = 0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.ErrorCode;
    public BfcpErrorCode ErrorCode { get; init; }
    public byte[] ErrorSpecificDetails { get; init; } = [];
    /// <summary>
    /// One byte for the code plus one per detail byte, so 3 detail bytes give 4.
    /// </summary>
    protected override byte ContentLength => (byte)(1 + ErrorSpecificDetails.Length);
}
