using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using SIPSorcery.Media;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Sys;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;
using ZalneRia.Tools;
using ZalneRiaComm.Enums;

namespace ZalneRia.SIP
{
    /// <summary>
    /// 一条线路的SIP客户端：注册账户，处理呼入、发起呼出，并通过 OnCallStatusChanged 报告呼叫状态
    /// </summary>
    public class SIPClient
    {
        private readonly SIPTransport transport;
        private readonly SIPUserAgent userAgent;
        private readonly string? password;
        private readonly PortRange? rtpPortRange;
        private SIPServerUserAgent? serverUserAgent;

        /// <param name="password">为 null 时不注册</param>
        public SIPClient(SIPTransport transport, string imei, string userName, string? password, string server, string fromName,
            bool isUseServerExpire, int expireSec, PortRange? rtpPortRange)
        {
            this.transport = transport;
            this.password = password;
            this.rtpPortRange = rtpPortRange;
            IMEI = imei;
            UserName = userName;
            FromName = fromName;
            SipServer = server;
            ServerUri = SIPURI.ParseSIPURIRelaxed(server);
            userAgent = new SIPUserAgent(transport);
            // 对端挂断已接通的通话（BYE）
            userAgent.OnCallHungup += _ => EndCall();
            userAgent.OnDtmfTone += (key, duration) => OnCallStatusChanged?.Invoke(this, SipCallStatus.DTMF, "0123456789*#ABCD"[key].ToString());
            if (password != null)
            {
                // 0 表示使用服务器给出的过期时间
                Account = new SIPRegistrationUserAgent(transport, userName, password, server, isUseServerExpire ? 0 : expireSec);
                Account.Start();
            }
        }

        public SIPRegistrationUserAgent? Account { get; }
        public string UserName { get; }
        public string IMEI { get; }
        public string FromName { get; }
        public string SipServer { get; }
        public SIPURI ServerUri { get; }

        public event Action<SIPClient, string?, string>? StatusMessage;
        public event Action<SIPClient, SipCallStatus, string?>? OnCallStatusChanged;
        /// <summary>
        /// 线路的声卡已不可用
        /// </summary>
        public event Action<SIPClient>? OnDeviceOffline;

        /// <summary>
        /// 当前呼叫方向
        /// </summary>
        public DirectionType DT { get; private set; }

        /// <summary>
        /// 最近一次已报告的呼叫状态；DISCONNECTED 在事件处理完后才更新，其余状态在报告前更新
        /// </summary>
        public SipCallStatus LastCallStatus { get; private set; }

        public SIPCDR? Cdr { get; private set; }
        public string? MediaCodec => MediaSession?.Codec;
        public VoIPMediaSession? MediaSession { get; private set; }
        public WindowsAudioEndPoint? WAEP { get; private set; }

        public MMDevice? AudioInDevice { get; set; }
        public MMDevice? AudioOutDevice { get; set; }
        public string? InDeviceName { get; set; }
        public string? OutDeviceName { get; set; }

        /// <summary>
        /// 声卡中断过的通话
        /// </summary>
        public List<string> MediaInterruptedCallId { get; } = new List<string>();

        public bool IsCallActive => LastCallStatus != SipCallStatus.NULL && LastCallStatus != SipCallStatus.DISCONNECTED;

        /// <summary>
        /// 接手已被接受的呼入INVITE
        /// </summary>
        public void Active(SIPRequest inviteRequest)
        {
            serverUserAgent = new SIPServerUserAgent(transport, inviteRequest);
            // 主叫在接听前取消（CANCEL）
            serverUserAgent.CallCancelled += (uas, cancelRequest) =>
            {
                if (uas == serverUserAgent) EndCall();
            };
            DT = DirectionType.呼入;
            Cdr = new SIPCDR(inviteRequest.Header.CallId, inviteRequest.Header.From, inviteRequest.URI);
            MediaSession = null;
            ChangeStatus(SipCallStatus.INCOMING);
        }

        /// <summary>
        /// 回复振铃（180），或带SDP的会话进展（183）
        /// </summary>
        public async Task Accept(bool ringingOnly, int codecNegotiateMode)
        {
            if (serverUserAgent == null)
            {
                return;
            }
            if (!ringingOnly)
            {
                OpenAudio();
            }
            await serverUserAgent.Progress(ringingOnly ? SIPResponseStatusCodesEnum.Ringing : SIPResponseStatusCodesEnum.SessionProgress);
            ChangeStatus(SipCallStatus.CONNECTING);
        }

        /// <summary>
        /// 接听呼入；声卡不可用或对端未完成应答时返回 false
        /// </summary>
        public async Task<bool> Answer(int codecNegotiateMode)
        {
            if (serverUserAgent == null || !IsCallActive)
            {
                return false;
            }
            if (!OpenAudio() || !await userAgent.Answer(serverUserAgent, MediaSession))
            {
                return false;
            }
            Cdr!.AnswerTime = DateTime.UtcNow;
            ChangeStatus(SipCallStatus.CONFIRMED);
            return true;
        }

        /// <summary>
        /// 经本线路的账户呼出；未能接通时返回 false
        /// </summary>
        public async Task<bool> Call(string phone)
        {
            if (IsCallActive)
            {
                return false;
            }
            var destination = new SIPURI { User = phone, Host = ServerUri.Host };
            DT = DirectionType.呼出;
            Cdr = new SIPCDR(Guid.NewGuid().ToString("N"), new SIPFromHeader(FromName, new SIPURI { User = UserName, Host = ServerUri.Host }, null), destination);
            ChangeStatus(SipCallStatus.CALLING);
            if (!OpenAudio() || !await userAgent.Call(destination.ToString(), UserName, password, MediaSession))
            {
                StatusMessage?.Invoke(this, phone, "呼叫未接通");
                EndCall();
                return false;
            }
            Cdr.AnswerTime = DateTime.UtcNow;
            ChangeStatus(SipCallStatus.CONFIRMED);
            return true;
        }

        public void Reject(SIPResponseStatusCodesEnum code)
        {
            serverUserAgent?.Reject(code);
            EndCall();
        }

        public void Cancel()
        {
            userAgent.Cancel();
            EndCall();
        }

        public void Hangup()
        {
            userAgent.Hangup();
            EndCall();
        }

        public void Shutdown()
        {
            if (IsCallActive)
            {
                Hangup();
            }
            Account?.Stop(true);
        }

        /// <summary>
        /// 打开线路声卡，并以它为音源和放音建立媒体会话；声卡已不可用时记下该通话并报告 OnDeviceOffline
        /// </summary>
        private bool OpenAudio()
        {
            if (AudioInDevice?.State != DeviceState.Active || AudioOutDevice?.State != DeviceState.Active)
            {
                MediaInterruptedCallId.Add(Cdr!.CallId);
                Global.WriteLog("SIPClient", $"[{IMEI}] 声卡不可用，通话{Cdr.CallId}无法建立");
                OnDeviceOffline?.Invoke(this);
                return false;
            }
            WAEP ??= new WindowsAudioEndPoint(InDeviceName ?? AudioInDevice.FriendlyName, OutDeviceName ?? AudioOutDevice.FriendlyName);
            MediaSession ??= new VoIPMediaSession(new VoIPMediaSessionConfig
            {
                MediaEndPoint = new MediaEndPoints { AudioSource = WAEP, AudioSink = WAEP },
                RtpPortRange = rtpPortRange
            });
            return true;
        }

        private void EndCall()
        {
            if (!IsCallActive)
            {
                return;
            }
            if (Cdr != null)
            {
                Cdr.HangupTime = DateTime.UtcNow;
            }
            WAEP?.Close();
            MediaSession?.Close();
            ChangeStatus(SipCallStatus.DISCONNECTED);
            WAEP = null;
            MediaSession = null;
            serverUserAgent = null;
        }

        /// <summary>
        /// DISCONNECTED 的处理要读到之前的状态；其余状态先更新，处理中拒接时 EndCall 才看得到呼叫
        /// </summary>
        private void ChangeStatus(SipCallStatus status)
        {
            if (status != SipCallStatus.DISCONNECTED)
            {
                LastCallStatus = status;
            }
            StatusMessage?.Invoke(this, Cdr?.Destination.User, status.ToString());
            OnCallStatusChanged?.Invoke(this, status, null);
            if (status == SipCallStatus.DISCONNECTED)
            {
                LastCallStatus = status;
            }
        }
    }
}
