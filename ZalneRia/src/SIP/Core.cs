/*
 * Manages SIP accounts for call devices: each account gets a SIPClient that is bound to a
 * transport manager for one local port, and devices are grouped by that port. The transport
 * managers and the port-to-device groups are static, so every Core instance shares them. The
 * intended order is: construct, call Initialize to start the timeout loop, add or replace accounts
 * with UpdateAccount, and finally Dispose. The background loop rebuilds a port's transport when
 * enough of its devices have timed out. An incoming call is handed to the client whose account
 * matches the From user, and only if the request comes from that client's resolved server address.
 */
using ZalneRia.Entitys;
using ZalneRia.Tools;
using NewLife;
using SIPSorcery.Sys;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalneRia.SIP
{
    /// <summary>
    /// SIP 通话核心代码
    /// </summary>
    public class Core : IDisposable
    {
        /// <summary>
        /// Holds transport managers keyed by the port each one actually bound. GetManager locks
        /// this dictionary while it creates a manager, so two callers asking for the same port do
        /// not both create one.
        /// </summary>
        public static ConcurrentDictionary<int, SIPTransportManager> STDIC = new ConcurrentDictionary<int, SIPTransportManager>();
        /// <summary>
        /// 端口设备分组集合
        /// </summary>
        public static ConcurrentDictionary<int, List<CallDevice>> PortDeviceDIC = new ConcurrentDictionary<int, List<CallDevice>>();
        /// <summary>
        /// 使用 线程安全
        /// </summary>
        private ConcurrentDictionary<string, SIPClient> _sipClients = null;

        /// <summary>
        /// 过滤的Rtp端号
        /// </summary>
        public PortRange RtpPortRange { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTimeOffset StartedTime { get; set; }

        /// <summary>
        /// Dispose 后为 true，超时检测线程随之结束
        /// </summary>
        private volatile bool IsDisposed;

        /// <summary>
        /// SIP 通话核心初始化
        /// </summary>
        public Core()
        {
            // The same Global.DateTimeZoneOffset shift is applied to "now" in the check loop, so
            // the offset cancels out and only the 40-second grace period matters.
            StartedTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
            _sipClients = new ConcurrentDictionary<string, SIPClient>();
        }

        /// <summary> 初始化
        /// </summary>
        /// <param name="rtpPortRange"> 端口池</param>
        public void Initialize(PortRange rtpPortRange = null)
        {
            // Passing null keeps any previously set range; the range is only used by SIPClients
            // that are created after this call.
            if (rtpPortRange != null)
            {
                RtpPortRange = rtpPortRange;
            }
            //后台监听注册超时
            StartCheckThread();
        }

        /// <summary>
        /// Every 5 seconds after the previous pass ends, runs one timeout pass on its own thread
        /// and waits at most about 40 seconds for it, until the Core is disposed.
        /// </summary>
        private void StartCheckThread()
        {
            // LongRunning gives the loop a dedicated thread. IsDisposed is only checked at the
            // start of each pass, so the loop can run up to one more pass after Dispose.
            Task.Factory.StartNew(() =>
            {
                System.Threading.Thread.CurrentThread.Name = " SIP超时检测";
                while (!IsDisposed)
                {
                    //超时自动检测,会影响接听
                    System.Threading.Thread taskThread = new System.Threading.Thread((o) =>
                    {
                        try
                        {
                            Global.WriteLog($"超时检测开始 ");

                            foreach (var item in PortDeviceDIC)
                            {
                                int timedOutCount = item.Value.Where(J => J.IsTimeOut).Count();
                                try
                                {
                                    // Uses integer division. With 3 devices, 3/2 = 1, so a single
                                    // timed-out device triggers a reset. With 4 devices, two are
                                    // needed. With 1 device the threshold is 0, so the first test
                                    // requires at least one timeout.
                                    if (timedOutCount > 0 && timedOutCount >= item.Value.Count / 2)
                                    {
                                        // No port is reset during the first 40 seconds after the
                                        // Core was constructed.
                                        if (StartedTime.AddSeconds(40) < DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset))
                                        {
                                            Global.WriteLog($"Port:{item}检测到SIP登录超时,开始重新初始化Port:{item}");
                                            //重新初始化
                                            foreach (var p in item.Value)
                                            {
                                                // Stops and forgets each device's client;
                                                // RemoveAccount ignores devices whose SC is already
                                                // null.
                                                RemoveAccount(p.SC);
                                                p.SC = null;
                                            }
                                            // The old transport is shut down and removed from
                                            // STDIC, so the GetManager call below builds and binds
                                            // a new one.
                                            STDIC[item.Key].Shutdown();
                                            STDIC.Remove(item.Key);
                                            Global.WriteLog($"Port[{item.Key}]关闭注册代理及传输代理完成");
                                            System.Threading.Thread.Sleep(1000);
                                            Global.WriteLog($"Port[{item.Key}]开始初始化");
                                            //初始化一个注册代理及传输代理
                                            SIPTransportManager manager = GetManager(item.Key);
                                            Global.WriteLog($"Port[{item.Key}]初始化传输代理{item.Key}=>{item.Key}");
                                            // If the new manager bound a different port, this
                                            // device group is dropped from the old key. The
                                            // devices' LocalPort is not changed here; AddSIPClient
                                            // writes the real port back later.
                                            if (manager.Port != item.Key)
                                            {
                                                PortDeviceDIC.Remove(item.Key);
                                            }
                                            Global.WriteLog($"Port[{item.Key}]重设设备状态");
                                            // Clearing IsTimeOut keeps the next pass from counting
                                            // these devices again. With SC null, a device has no
                                            // client until one is added again.
                                            Parallel.ForEach(item.Value, J =>
                                            {
                                                J.SC = null;
                                                J.IsTimeOut = false;
                                            });
                                            Global.WriteLog($"Port[{item.Key}]已重新初始化Core");
                                            // Skips the "not triggered" log for a port that was
                                            // just reset.
                                            continue;
                                        }
                                    }
                                    Global.WriteLog($"未达到触发条件.");
                                }
                                catch (Exception)
                                {
                                    // Rethrows to the outer catch, which logs the error and ends
                                    // this pass without checking the remaining ports.
                                    throw;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Global.WriteLog($"重新初始化Core失败： " + ex.ToString());
                        }
                    });
                    taskThread.Name = "超时检测";
                    taskThread.Start();
                    // Waits for the pass in 10-second steps, at most 4 steps (about 40 seconds). A
                    // pass that is still running after that is interrupted; this raises
                    // ThreadInterruptedException if the pass is blocked in Sleep, and the outer
                    // catch logs it.
                    int polls = 0;
                    while (taskThread.IsAlive)
                    {
                        System.Threading.Thread.Sleep(10000);
                        polls++;
                        if (polls >= 4)
                            break;
                    }
                    if (taskThread.IsAlive)
                        taskThread.Interrupt();
                    // Pause between the end of one pass and the start of the next.
                    System.Threading.Thread.Sleep(5000);
                }
            }, TaskCreationOptions.LongRunning);
        }

        private SIPTransportManager GetManager(int Port)
        {
            lock (STDIC)
            {
                if (STDIC.ContainsKey(Port))
                {
                    return STDIC[Port];
                }
                //初始化一个注册代理及传输代理
                SIPTransportManager sipTransportManager = new SIPTransportManager();
                // Calls arriving on this transport are routed to the Core that created it, even
                // though the manager is shared through the static STDIC.
                sipTransportManager.IncomingCall += SIPCallIncoming;
                // Blocks until the transport is bound; the manager may bind a different port than
                // the one asked for, so callers check its Port, and it is stored under that port.
                sipTransportManager.InitialiseSIP(Port).Wait();
                // The manager is stored under its actual port. If that differs from the requested
                // port, a later request for the requested port misses the ContainsKey check and
                // creates another manager.
                STDIC.TryAdd(sipTransportManager.Port, sipTransportManager);
                return sipTransportManager;
            }
        }

        /// <summary>
        /// 添加SIP帐号
        /// </summary>
        /// <param name="cd"></param>
        /// <param name="IsUseServerExpire"></param>
        /// <param name="ExpireSec"></param>
        /// <returns></returns>
        private SIPClient AddSIPClient(CallDevice cd, bool IsUseServerExpire, int ExpireSec = 180)
        {
            // If a client already exists for this account, nothing changes and null is returned.
            if (!_sipClients.ContainsKey(cd.Device.SipAccount))
            {
                SIPTransportManager sipTransportManager = GetManager(cd.Device.LocalPort);
                if (sipTransportManager.Port != cd.Device.LocalPort)
                {
                    // Writes the bound port back into the device configuration so it matches the
                    // PortDeviceDIC key used below.
                    cd.Device.LocalPort = sipTransportManager.Port;
                }

                // The password is passed only when IsRegster is set; otherwise null is passed.
                SIPClient sipClient = new SIPClient(
                        sipTransportManager.SIPTransport,
                        cd.Device.IMEI,
                        cd.Device.SipAccount,
                        cd.Device.IsRegster ? cd.Device.SipPass : null,
                        cd.Device.ServerHost,
                        cd.Device.SipAccount,
                        IsUseServerExpire,
                        ExpireSec,
                        RtpPortRange
                );

                sipClient.StatusMessage += (client, phone, message) =>
                {
                    Global.WriteLog("CALL STATUS:" + $"{client.IMEI} {phone} {message}");
                };
                // Clients are keyed by SipAccount. SIPCallIncoming looks them up by the From user
                // of the incoming request.
                _sipClients.TryAdd(cd.Device.SipAccount, sipClient);

                #region 添加对照表
                // Groups the device under the port it is actually bound to; Contains stops the
                // same device from being added twice.
                if (PortDeviceDIC.ContainsKey(sipTransportManager.Port))
                {
                    if (!PortDeviceDIC[sipTransportManager.Port].Contains(cd))
                    {
                        PortDeviceDIC[sipTransportManager.Port].Add(cd);
                    }
                }
                else
                {
                    PortDeviceDIC.TryAdd(sipTransportManager.Port, new List<CallDevice>() { cd });

                }
                #endregion
                return sipClient;
            }

            return null;
        }


        /// <summary>
        /// Replaces a device's client: removes any client stored under the configured account, then
        /// the device's current client, then builds a new one.
        /// </summary>
        public SIPClient UpdateAccount(CallDevice cd, bool IsUseServerExpire, int ExpireSec = 180)
        {
            if (_sipClients.ContainsKey(cd.Device.SipAccount))
            {
                //如果存在先移除
                RemoveAccount(_sipClients[cd.Device.SipAccount]);
                // Leaves 200 ms between stopping the old client and building a new one for the
                // same account.
                System.Threading.Thread.Sleep(200);
            }
            if (cd.SC?.Account != null)
            {
                // Also removes and stops the device's current client, whose user name may differ
                // from the configured account.
                RemoveAccount(cd.SC);
            }
            // The new client is returned but not stored in cd.SC. The result is null when
            // _sipClients still holds the account.
            return AddSIPClient(cd, IsUseServerExpire, ExpireSec);
        }
        /// <summary>
        /// 移除SIP帐号
        /// </summary>
        /// <param name="SC"></param>
        public void RemoveAccount(SIPClient SC)
        {
            // Errors are logged and not rethrown, so the check loop can go on resetting the
            // remaining devices.
            try
            {
                // A client with no user name is still stopped; it is just not removed from the
                // map.
                if (SC != null && !string.IsNullOrEmpty(SC.UserName))
                {
                    _sipClients.Remove(SC.UserName);
                }
                if (SC != null)
                    StopAccount(SC);
            }
            catch (Exception ex)
            {
                Global.WriteLog("Core 移除帐号", "移除失败" + SC?.IMEI + " " + SC?.UserName + ex.ToString());
            }


        }


        /// <summary>
        /// 停止SIP帐号
        /// </summary>
        /// <param name="SC"></param>
        public void StopAccount(SIPClient SC)
        {
            if (SC == null) return;

            if (SC.Account != null)
            {
                // The account is stopped first, with true, and the client is shut down afterwards.
                SC.Account.Stop(true);
            }
            SC.Shutdown();
        }

        /// <summary>
        /// Returns true when a matching client accepted the request and false otherwise; the result
        /// goes back to the transport manager that raised IncomingCall.
        /// </summary>
        private bool SIPCallIncoming(SIPSorcery.SIP.SIPRequest sipRequest)
        {
            SIPSorcery.SIP.SIPFromHeader sipFromHeader = sipRequest.Header.From;
            SIPSorcery.SIP.SIPToHeader sipToHeader = sipRequest.Header.To;

            if (_sipClients.ContainsKey(sipFromHeader.FromURI.User))
            {
                var serverUri = _sipClients[sipFromHeader.FromURI.User].ServerUri;

                // Tries the DNS cache first; only on a miss does it block on a full resolution of
                // the server URI.
                var ip = SIPSorcery.SIP.SIPDns.ResolveFromCache(serverUri, false);
                if (ip == null)
                {
                    ip = SIPSorcery.SIP.SIPDns.ResolveAsync(serverUri, false, default).Result;
                }
                var remoteAddress = sipRequest.RemoteSIPEndPoint?.Address;
                if (remoteAddress != null && remoteAddress.IsIPv4MappedToIPv6)
                {
                    remoteAddress = remoteAddress.MapToIPv4();
                }
                var serverAddress = ip?.Address;
                if (serverAddress != null && serverAddress.IsIPv4MappedToIPv6)
                {
                    serverAddress = serverAddress.MapToIPv4();
                }
                // Rejects the call when either address is unknown or when they differ.
                if (serverAddress == null || remoteAddress == null || !serverAddress.Equals(remoteAddress))
                {
                    Global.WriteLog($"新请求：From[{sipFromHeader}] To[{sipToHeader}] {sipFromHeader.FromURI?.HostAddress}-{_sipClients[sipFromHeader.FromURI.User].SipServer} -----> IP Not Passed!");
                    return false;
                }
                else
                {
                    Global.WriteLog("---------------->", $"新呼叫：From[{sipFromHeader}] To[{sipToHeader}] Ip[{sipFromHeader.FromURI?.HostAddress}] <----------------");
                    _sipClients[sipFromHeader.FromURI.User].Active(sipRequest);
                    Global.WriteLog($"新请求：From[{sipFromHeader}] To[{sipToHeader}] {sipRequest.StatusLine} ----->Trying,IsRegistered:{_sipClients[sipFromHeader.FromURI.User].Account?.IsRegistered}");
                    return true;
                }
            }
            // For an unknown From user, logs every account with its registration state to help
            // match the caller.
            var accountStates = _sipClients.Select(J => $"{J.Key}:{J.Value.Account?.IsRegistered}");
            Global.WriteLog($"新请求：From[{sipFromHeader}] To[{sipToHeader}] {sipRequest.StatusLine} ----->{accountStates.Join(",")}");
            return false;


        }


        public void Dispose()
        {
            // Removes and stops every client before the shared transports are shut down.
            if (_sipClients.Count > 0)
            {
                foreach (var sc in _sipClients)
                {
                    RemoveAccount(sc.Value);
                }
                _sipClients.Clear();
            }
            // Transports are shut down and taken out of the shared STDIC, so a later GetManager
            // binds a new one.
            IsDisposed = true;
            // Shuts down every transport in the static map, including ones that other Core
            // instances created.
            foreach (var st in STDIC)
            {
                st.Value.Shutdown();
            }
            STDIC.Clear();
            // Empties the shared device groups, so the timeout loop finds nothing to reset.
            PortDeviceDIC.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
