/*
 * Grouped attribute that describes one floor request. It has a 16-bit id and optional child
 * attributes for the overall status, the per-floor statuses, the beneficiary, the requester, the
 * priority and the provider info. Its content length adds 2 bytes for the id and then each child
 * that is not null. The convenience constructor fills only the overall status and a single floor
 * status, so the other children stay null and add nothing.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class FloorRequestInformationAttribute : GroupedBfcpAttribute
{
    public FloorRequestInformationAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }

    /// <summary>
    /// Chains to the parameterless constructor, so mandatory is true and the length argument is 0.
    /// </summary>
    public FloorRequestInformationAttribute(ushort floorRequestId, ushort floorId, BfcpRequestStatus requestStatus) : this()
    {
        FloorRequestId = floorRequestId;
        // The overall status repeats the floor request id and holds the given status with queue
        // position 0.
        OverallRequestStatus = new OverallRequestStatusAttribute
        {
            FloorRequestId = floorRequestId,
            RequestStatus = new RequestStatusAttribute
            {
                RequestStatus = requestStatus,
                QueuePosition = 0
            }
        };
        // One floor status entry that carries only the floor id, with no RequestStatus or
        // StatusInfo of its own.
        FloorRequestStatuses = new FloorRequestStatusAttribute[]
        {
            new ()
            {
                FloorId = floorId
            }
        };
    }
    
    public override BfcpAttributeType Type => BfcpAttributeType.FloorRequestInformation;
    public ushort FloorRequestId { get; init; }
    public OverallRequestStatusAttribute? OverallRequestStatus {get; init;}
    public FloorRequestStatusAttribute[]? FloorRequestStatuses {get; init;}
    public BeneficiaryInformationAttribute? BeneficiaryInformation {get; init;}
    public RequestedByInformationAttribute? RequestedByInformation {get; init;}
    public PriorityAttribute? Priority {get; init;}
    public ParticipantProviderInfoAttribute? ParticipantProviderInfo {get; init;}
    
    protected override byte ContentLength
    {
        get
        {
            // The two id bytes are counted first; each optional child adds its own padded size.
            var contentLength = 2; // ushort FloorRequestId
            if (OverallRequestStatus != null)
            {
                contentLength += OverallRequestStatus.Length + OverallRequestStatus.PaddingSize;
            }
            if (FloorRequestStatuses != null)
            {
                // Each floor status entry adds its own Length plus its padding, and an empty array
                // adds 0.
                contentLength += FloorRequestStatuses.Sum(x => x.Length + x.PaddingSize);
            }
            if (BeneficiaryInformation != null)
            {
                contentLength += BeneficiaryInformation.Length + BeneficiaryInformation.PaddingSize;
            }
            if (RequestedByInformation != null)
            {
                contentLength += RequestedByInformation.Length + RequestedByInformation.PaddingSize;
            }
            if (Priority != null)
            {
                contentLength += Priority.Length + Priority.PaddingSize;
            }
            if (ParticipantProviderInfo != null)
            {
                contentLength += ParticipantProviderInfo.Length + ParticipantProviderInfo.PaddingSize;
            }

            // Extension attributes from the grouped base class are counted last.
            contentLength += base.ContentLength;
            // The byte cast keeps only the low 8 bits, so a total of 260 reads as 4.
            return (byte)contentLength;
        }
    }
}
