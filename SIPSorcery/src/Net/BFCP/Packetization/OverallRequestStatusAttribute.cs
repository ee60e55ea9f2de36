/*
 * Grouped attribute for the overall status of a floor request: its id, an optional request status
 * and optional status text.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class OverallRequestStatusAttribute : GroupedBfcpAttribute
{
    public OverallRequestStatusAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.OverallRequestStatus;
    public ushort FloorRequestId { get; init; }
    public RequestStatusAttribute? RequestStatus {get; init;}
    public StatusInfoAttribute? StatusInfo {get; init;}

    protected override byte ContentLength
    {
        get
        {
            // With the constructor's values in FloorRequestInformationAttribute, the RequestStatus
            // child is set, StatusInfo is null and there are no extensions, so the total is 2 plus
            // that child's padded length.
            var contentLength = 2; // ushort FloorRequestId;
            
            if (RequestStatus != null)
            {
                contentLength += RequestStatus.Length + RequestStatus.PaddingSize;
            }
            
            if (StatusInfo != null)
            {
                contentLength += StatusInfo.Length + StatusInfo.PaddingSize;
            }

            contentLength += base.ContentLength;
            // A total above 255 wraps when cast to byte.
            return (byte)contentLength;
        }
    }
}
