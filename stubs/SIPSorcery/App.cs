// Stand-in for the SIPSorcery package (SIP stack with RTP media), which no registry here serves.
// SIPSorcery.SIP.App: the user agents keep their state, but with no SIP stack behind them they never
// report a registration, call or answer that no server made. Only the members the program calls.
using System;
using System.Threading.Tasks;
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App
{
    /// <summary>
    /// Call detail record of one call.
    /// </summary>
    public class SIPCDR
    {
        public SIPCDR(string callId, SIPFromHeader from, SIPURI destination)
        {
            CallId = callId;
            From = from;
            Destination = destination;
        }

        public string CallId { get; }
        public SIPFromHeader From { get; }
        public SIPURI Destination { get; }
        public DateTime? AnswerTime { get; set; }
        public DateTime? HangupTime { get; set; }
        public bool IsAnswered => AnswerTime != null;
    }

    public class SIPRegistrationUserAgent
    {
        public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry)
        {
        }

        public bool IsStarted { get; private set; }

        /// <summary>
        /// No registrar ever answered this stand-in.
        /// </summary>
        public bool IsRegistered => false;

#pragma warning disable CS0067
        public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
        public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
        public event Action<SIPURI, SIPResponse>? RegistrationRemoved;
#pragma warning restore CS0067

        public void Start() => IsStarted = true;

        public void Stop(bool sendZeroExpiryRegister = true) => IsStarted = false;
    }

    /// <summary>
    /// The server side of one incoming call: remembers the last answer given to it.
    /// </summary>
    public class SIPServerUserAgent
    {
        public SIPServerUserAgent(SIPTransport transport, SIPRequest callRequest)
        {
        }

        public SIPResponseStatusCodesEnum? LastStatus { get; private set; }

        /// <summary>
        /// The caller cancelled before the answer; never raised without a SIP stack.
        /// </summary>
#pragma warning disable CS0067
        public event Action<SIPServerUserAgent, SIPRequest>? CallCancelled;
#pragma warning restore CS0067

        public Task Progress(SIPResponseStatusCodesEnum status)
        {
            LastStatus = status;
            return Task.CompletedTask;
        }

        public void Reject(SIPResponseStatusCodesEnum status) => LastStatus = status;
    }

    /// <summary>
    /// No call is ever set up through this stand-in, so hanging up or cancelling has nothing to end.
    /// </summary>
    public class SIPUserAgent
    {
        public SIPUserAgent(SIPTransport transport)
        {
        }

        /// <summary>
        /// The far end hung up (BYE), and a DTMF key (0-9, 10 '*', 11 '#', 12-15 'A'-'D') with its
        /// duration; neither is raised without a SIP stack.
        /// </summary>
#pragma warning disable CS0067
        public event Action<SIPDialogue>? OnCallHungup;
        public event Action<byte, int>? OnDtmfTone;
#pragma warning restore CS0067

        /// <summary>
        /// No SIP stack: the far end never sees the answer, so it is not reported as made.
        /// </summary>
        public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession mediaSession) => Task.FromResult(false);

        /// <summary>
        /// No SIP stack: no server takes the call, so it is not reported as made.
        /// </summary>
        public Task<bool> Call(string destination, string? username, string? password, VoIPMediaSession mediaSession) => Task.FromResult(false);

        public void Cancel()
        {
        }

        public void Hangup()
        {
        }
    }
}
