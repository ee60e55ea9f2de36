/*
 * Contract for a BFCP floor-control session: start and close it, request, release or revoke a
 * floor, and be told when floor status changes.
 */
using System;
using SIPSorcery.core.BFCP;
using SIPSorcery.Net;
using SIPSorcery.net.BFCP.Packetization;

namespace SIPSorcery.net.BFCP
{
    internal interface IBfcpCommunication : IDisposable
    {
        event Action<BfcpRequestStatus> FloorStatusChanged;

        SDPBfcpMediaFormat BfcpMediaFormat { get; }

        void Start();
        void Close(string reason);

        FloorRequest RequestFloor(BfcpPriority priority);
        void ReleaseFloor(FloorRequest floorRequest);
        void RevokeFloor();
    }
}
