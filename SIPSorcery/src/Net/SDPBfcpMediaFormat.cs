/*
 * Finds the BFCP media section of an SDP and renders BFCP attributes as SDP a= lines, each ending
 * in CRLF. GetBfcpMediaAnnouncement picks the first application media whose transport contains
 * bfcp, ignoring case, or null when there is none.
 */
using System;
using System.Linq;
using System.Text;

namespace SIPSorcery.Net;

public static class SDPExtension
{
    public static SDPMediaAnnouncement? GetBfcpMediaAnnouncement(this SDP sdp)
        => sdp.Media.FirstOrDefault(media => media.Media ==
                                             SDPMediaTypesEnum.application
                                             && media.Transport.Contains(
                                                 "bfcp",
                                                 StringComparison
                                                     .InvariantCultureIgnoreCase));
}

public class SDPBfcpMediaFormat
{
    public const string m_CRLF = "\r\n";

    public int Version { get; set; }
    public string FloorControl { get; set; }
    public uint ConferenceId { get; set; }
    public ushort UserId { get; set; }
    public string? StreamLabel { get; set; }
    public ushort FloorId { get; set; }

    public override string ToString()
    {
        // Without a floor control value nothing is written, even if other fields are set.
        if (string.IsNullOrEmpty(FloorControl))
        {
            return string.Empty;
        }

        var fmtProps = new StringBuilder();

        // Zero numeric fields count as unset. Version 1, FloorControl c-s and UserId 2 give
        // a=bfcpver:1, a=floorctrl:c-s and a=userid:2 as three lines.
        if (Version != 0)
        {
            fmtProps.Append($"a=bfcpver:{Version}{m_CRLF}");
        }

        fmtProps.Append($"a=floorctrl:{FloorControl}{m_CRLF}");

        if (UserId != 0)
        {
            fmtProps.Append($"a=userid:{UserId}{m_CRLF}");
        }

        if (FloorId != 0)
        {
            // A null StreamLabel leaves mstrm: with nothing after it.
            fmtProps.Append($"a=floorid:{FloorId} mstrm:{StreamLabel}{m_CRLF}");
        }

        if (ConferenceId != 0)
        {
            fmtProps.Append($"a=confid:{ConferenceId}{m_CRLF}");
        }

        return fmtProps.ToString();
    }
}
