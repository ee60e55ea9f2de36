namespace SIPSorcery.net.BFCP.Packetization
{
    /// <summary>
    /// Values 1 to 7 are the BFCP request status codes.
    /// </summary>
    public enum BfcpRequestStatus : byte
    {
        /// <summary>
        /// Zero is the enum default and not a BFCP request status.
        /// </summary>
        Unknown = 0,
        // The associated Floor Request is pending.  The Floor Request has
        // entered the floor request queue
        Pending = 1,

        // The associated Floor Request has been accepted.  The 'Floor ID(s)'
        // associated with the Floor Request have been determined
        Accepted = 2,

        // The associated Floor Request has been granted permission to use
        // the resource(s) associated with the Floor.  The Floor Request has
        // been at the head of the Floor request queue and all the floors
        // associated with the Floor Request have been free
        Granted = 3,

        // The associated Floor Request was denied.  For mandatory Floors,
        // all Floor Requests associated with the same Floor Request ID are
        // denied
        Denied = 4,

        // The associated Floor Request was cancelled.  Note that the 'Status
        // Info' of the Floor Request status message might contain
        // information from the rejecting party about the reason.  For
        // optional Floors only, each Floor Request associated with the Floor
        // Request ID is cancelled
        Cancelled = 5,

        // The user has released the Floor Request and is no longer using the
        // resource associated with the Floor or has left the conference
        Released = 6,

        Revoked = 7, //also called ownerChanged

        // Status values 8, 9 and 10 only exist in implementations before RFC 4582 and are not accepted anymore.
        // 8 = ownerCancelled, 9 = confictCancelled, 10 = inactive
    }
}
