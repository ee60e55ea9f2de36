/*
 * Grouped attribute for the status of one floor: a 16-bit floor id, an optional request status and
 * optional status text, plus any extension attributes.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class FloorRequestStatusAttribute : GroupedBfcpAttribute
{
    public FloorRequestStatusAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.FloorRequestStatus;
    
    public ushort FloorId { get; init; }
    public RequestStatusAttribute? RequestStatus { get; init; }
    public StatusInfoAttribute? StatusInfo { get; init; }
    protected override byte ContentLength
    {
        get
        {
            var contentLength = 2; // ushort floorId;
            if (RequestStatus != null)
            {
                contentLength += RequestStatus.Length + RequestStatus.PaddingSize;
            }
            
            if (StatusInfo != null)
            {
                contentLength += StatusInfo.Length + StatusInfo.PaddingSize;
            }

            // Adds the grouped base class's extension total; the sum is then cut to a byte, so
            // anything above 255 wraps.
            contentLength += base.ContentLength;
            return (byte)contentLength;
        }
    }
}
