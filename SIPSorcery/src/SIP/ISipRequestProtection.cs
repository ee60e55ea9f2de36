/*
 * Check that decides whether a SIP request from a given remote endpoint passes.
 */
using System.Net;

namespace SIPSorcery.SIP
{
    public interface ISipRequestProtection
    {
        bool Validate(IPEndPoint endPoint);
    }
}
