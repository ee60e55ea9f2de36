/*
 * Grouped attribute naming who made a request: a 16-bit id, an optional display name and URI, plus
 * any extensions.
 */
namespace SIPSorcery.net.BFCP.Packetization;

public class RequestedByInformationAttribute : GroupedBfcpAttribute
{
    public RequestedByInformationAttribute(bool mandatory=true, byte length=0) : base(mandatory, length)
    { }
    
    public override BfcpAttributeType Type => BfcpAttributeType.RequestedByInformation;
    public ushort RequestedById { get; init; }
    public UserDisplayNameAttribute? UserDisplayName { get; init; }
    public UserUriAttribute? UserUri { get; init; }
    protected override byte ContentLength
    {
        get
        {
            // Two bytes for the id. Each text child that is set adds its padded UTF-8 length.
            var contentLength = 2; // ushort RequestedById;
            
            if (UserDisplayName != null)
            {
                contentLength += UserDisplayName.Length + UserDisplayName.PaddingSize;
            }
            
            if (UserUri != null)
            {
                contentLength += UserUri.Length + UserUri.PaddingSize;
            }

            contentLength += base.ContentLength;
            // The sum is cut to a byte, so content above 255 bytes wraps.
            return (byte)contentLength;
        }
    }
}
