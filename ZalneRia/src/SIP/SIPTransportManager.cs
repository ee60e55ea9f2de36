using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SIPSorcery.SIP;
using ZalneRia.Tools;

namespace ZalneRia.SIP
{
    /// <summary>
    /// 一个本地SIP端口的传输代理：绑定端口，把呼入的INVITE交给 IncomingCall 决定是否接受
    /// </summary>
    public class SIPTransportManager
    {
        /// <summary>
        /// 尝试的端口数：端口被占用时依次尝试后面的端口
        /// </summary>
        private const int MaxPortAttempts = 100;

        /// <summary>
        /// 返回 false 时拒绝该呼入
        /// </summary>
        public Func<SIPRequest, bool>? IncomingCall;

        public SIPTransport SIPTransport { get; private set; } = new SIPTransport();

        /// <summary>
        /// 实际绑定的端口
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// 绑定指定端口，被占用时绑定其后第一个空闲端口
        /// </summary>
        public Task InitialiseSIP(int port)
        {
            return Task.Run(() =>
            {
                for (int p = port; ; p++)
                {
                    try
                    {
                        var channel = new SIPUDPChannel(IPAddress.Any, p);
                        SIPTransport.AddSIPChannel(channel);
                        Port = channel.ListeningEndPoint.Port;
                        break;
                    }
                    catch (SocketException) when (p - port < MaxPortAttempts && p < IPEndPoint.MaxPort)
                    {
                        Global.WriteLog("SIPTransport", $"端口{p}被占用，尝试下一个端口");
                    }
                }
                SIPTransport.SIPTransportRequestReceived += OnRequestReceived;
            });
        }

        private Task OnRequestReceived(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
        {
            if (request.Method == SIPMethodsEnum.INVITE && IncomingCall?.Invoke(request) != true)
            {
                new SIPSorcery.SIP.App.SIPServerUserAgent(SIPTransport, request).Reject(SIPResponseStatusCodesEnum.BusyHere);
            }
            return Task.CompletedTask;
        }

        public void Shutdown()
        {
            SIPTransport.SIPTransportRequestReceived -= OnRequestReceived;
            SIPTransport.Shutdown();
        }
    }
}
