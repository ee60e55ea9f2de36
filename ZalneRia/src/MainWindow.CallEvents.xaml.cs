/*
 * Turns SIP call status events into device commands and call records. SipCallStatusChanged finds
 * the CallDevice for the client's IMEI in CallDeviceDIC. For each status it updates that device's
 * CDR and display fields. When the device's port is registered in PortDIC, it also sends the
 * matching Call command (Trying, Answer, Hangup or DTMF) through the device's SP. INCOMING and
 * CALLING create the CDR, CONFIRMED stamps the answer time and starts recording and a talk-time
 * ticker, and DISCONNECTED computes durations, updates counters, queues and saves the CDR, then
 * clears per-call state. When the device fails to respond, the SIP call is rejected or hung up and
 * the device's SIP account is removed.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using ZalneRia.Converters;
using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.SIP;
using ZalneRia.Tools;
using ZalneRiaComm;
using ZalneRiaComm.Enums;
using HandyControl.Controls;
using Newtonsoft.Json;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Windows;

namespace ZalneRia
{
    /// <summary>
    ///     MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        #region 【声明】

        /// <summary>
        /// Registered ports, keyed by port name. A device counts as reachable only while its
        /// CCVD.Port is a key here, and every command send below is guarded by that lookup.
        /// </summary>
        private ConcurrentDictionary<string, CallDevice> PortDIC = new();
        /// <summary>
        /// Call devices keyed by IMEI. SipCallStatusChanged finds the device for a SIP client
        /// through Client.IMEI, and a client whose IMEI is missing from this map is rejected for
        /// any status.
        /// </summary>
        public ConcurrentDictionary<string, CallDevice> CallDeviceDIC = new();
        /// <summary>
        /// Finished CDRs are added here on DISCONNECTED, before the database save is attempted. A
        /// CDR therefore stays queued even when that save throws.
        /// </summary>
        private ConcurrentQueue<CDR> CdrQueue = new();


        /// <summary>
        /// Milliseconds an incoming call waits, blocking the event thread, before checking device
        /// availability a second time. The log text written just before the wait also says 3000ms.
        /// </summary>
        private const int SendBaseTimeout = 3000;

        #endregion

        #region 【呼叫事件】

        /// <summary>
        ///     处理SIP通道呼叫状态变化
        /// </summary>
        /// <param name="Client"></param>
        /// <param name="Status"></param>
        /// <param name="Dtmf"></param>
        private void SipCallStatusChanged(SIPClient Client, SipCallStatus Status, string Dtmf)
        {
            // The outer try catches anything thrown before or outside the per-status handling,
            // such as the device lookup or an exception raised inside the inner catch's cleanup,
            // and only logs it.
            try
            {
                // Maps the configured DeviceNotOKRejectCode to the SIP response used for every
                // rejection in this method: 0 gives Decline, 1 BusyHere, 2 TemporarilyUnavailable,
                // 3 NotFound. Any other value keeps the TemporarilyUnavailable default.
                var rejectCode = SIPResponseStatusCodesEnum.TemporarilyUnavailable;
                if (Global.UIM.SC.DeviceNotOKRejectCode == 0)
                    rejectCode = SIPResponseStatusCodesEnum.Decline;
                else if (Global.UIM.SC.DeviceNotOKRejectCode == 1)
                    rejectCode = SIPResponseStatusCodesEnum.BusyHere;
                else if (Global.UIM.SC.DeviceNotOKRejectCode == 2)
                    rejectCode = SIPResponseStatusCodesEnum.TemporarilyUnavailable;
                else if (Global.UIM.SC.DeviceNotOKRejectCode == 3)
                    rejectCode = SIPResponseStatusCodesEnum.NotFound;

                // This check runs before the status switch, so an unknown or IMEI-less client is
                // rejected whatever status it reports, DISCONNECTED and DTMF included.
                if (Client.IMEI == null || !CallDeviceDIC.ContainsKey(Client.IMEI))
                {
                    Client.Reject(rejectCode);
                    return;
                }

                // CCVD is shared per device across every event for that IMEI. Only the
                // DISCONNECTED branch locks it.
                var CCVD = CallDeviceDIC[Client.IMEI];
                try
                {
                    //把呼叫状态写到对应设备，让设备端能够直观显示是否接通
                    switch (Status)
                    {
                        case SipCallStatus.INCOMING: //呼入
                        {
                            try
                            {
                                // While Global.IsAuthed is false, incoming calls are rejected
                                // before any CDR or device state is touched.
                                if (!Global.IsAuthed)
                                {
                                    Client.Reject(rejectCode);
                                    return;
                                }

                                // Caller is the user part of the From URI and Callee the user part
                                // of the destination. Either can come out null through the
                                // null-conditional chain, which the check further down rejects.
                                var cdr = Client.Cdr;
                                var Caller = cdr?.From?.FromURI?.User;
                                var Callee = cdr?.Destination?.User;
                                Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]", $"新呼叫：主叫[{Caller}] 被叫[{Callee}]");
                                // The CDR is created before the availability and number checks so
                                // that each failure branch below can record its reason in Status.
                                // All timestamps in this method are UtcNow shifted by
                                // Global.DateTimeZoneOffset seconds.
                                CCVD.Cdr = new CDR
                                {
                                    CallID = cdr?.CallId,
                                    IMEI = CCVD.Device.IMEI,
                                    ICCID = CCVD.Device.ICCID,
                                    CdrType = Client.DT,
                                    Caller = Caller,
                                    Callee = Callee,
                                    StartTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset)
                                };
                                // A Hangup command is sent to the device first, through
                                // SendDataAndNoResult without waiting for a reply. Only after that
                                // is the Trying command sent further down.
                                if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                                    SendDataAndNoResult(CCVD.SP, CCVD.Device.IMEI, CommandType.Call,
                                        new CallData
                                        {
                                            CS = CallStatus.Hangup,
                                            DT = Client.DT
                                        });

                                // The device counts as available only if SP is set, Port is
                                // non-empty and registered, and IsUseable is true. If not, the
                                // same four conditions are retried once after SendBaseTimeout; a
                                // second failure rejects the call and drops the device's SIP
                                // account.
                                if (CCVD.SP == null || string.IsNullOrEmpty(CCVD.Port) || !PortDIC.ContainsKey(CCVD.Port) || !CCVD.IsUseable)
                                {
                                    Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                        $"设备暂不可用，延时3000ms再试：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                    Thread.Sleep(SendBaseTimeout); //延时一会
                                    if (CCVD.SP == null || string.IsNullOrEmpty(CCVD.Port) ||
                                        !PortDIC.ContainsKey(CCVD.Port) || !CCVD.IsUseable)
                                    {
                                        Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                            $"设备暂不可用，已挂断来电：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                        // Status is written only when empty, so the first failure
                                        // reason recorded on a CDR is the one that stays. The
                                        // default status at hang-up follows the same rule.
                                        if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                            CCVD.Cdr.Status = "设备不可用";
                                        Client.Reject(rejectCode);

                                        if (CCVD.SC != null)
                                        {
                                            // Removing the account and nulling CCVD.SC is the
                                            // shared cleanup for a device that cannot take calls.
                                            // It appears in every device-failure branch of this
                                            // method.
                                            MainCore.RemoveAccount(CCVD.SC);
                                            CCVD.SC = null;
                                        }

                                        return;
                                    }
                                }

                                // This check runs after the possible 3000 ms wait, so a call with
                                // a missing number can still hold the event thread for that long
                                // before being rejected.
                                if (string.IsNullOrEmpty(Caller) || string.IsNullOrEmpty(Callee))
                                {
                                    Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                        $"主被叫错误，已挂断来电：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                    if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                        CCVD.Cdr.Status = "主被叫错误";
                                    Client.Reject(rejectCode);
                                    return;
                                }

                                // The device's display fields are filled only after every check
                                // has passed. A rejected call therefore leaves Caller, Callee and
                                // Status as they were.
                                CCVD.Device.Caller = Caller;
                                CCVD.Device.Callee = Callee;
                                CCVD.Device.MediaCodec = Client.MediaCodec;
                                CCVD.Device.Status = "呼叫中";
                                CCVD.Device.LastCallTime =
                                    DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                                Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]", $"主叫[{Caller}] 被叫[{Callee}]");

                                if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                                {
                                    // Trying is always sent with direction 呼入 and the callee as
                                    // Phone. Reading .Result blocks this thread until the send
                                    // task completes.
                                    var tryingResult = SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                                        new CallData { CS = CallStatus.Trying, DT = DirectionType.呼入, Phone = Callee });
                                    // A successful Trying reply does nothing more here; the call
                                    // proceeds through later status events. A failure rejects the
                                    // SIP call and removes the account.
                                    if (!tryingResult.Result.Success)
                                    {
                                        Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                            $"设备未响应[Trying]请求：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                        if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                            CCVD.Cdr.Status = "设备不可用";
                                        Client.Reject(rejectCode);

                                        if (CCVD.SC != null)
                                        {
                                            MainCore.RemoveAccount(CCVD.SC);
                                            CCVD.SC = null;
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the port has left PortDIC between the
                                    // availability check above and this send. It is handled the
                                    // same way as a Trying failure.
                                    Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                        $"设备暂不可用，已挂断来电：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                    if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                        CCVD.Cdr.Status = "设备不可用";
                                    Client.Reject(rejectCode);

                                    if (CCVD.SC != null)
                                    {
                                        MainCore.RemoveAccount(CCVD.SC);
                                        CCVD.SC = null;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception while setting up an incoming call is logged and
                                // the call is rejected. No CDR status is set on this path.
                                Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]", $"处理新呼叫失败，已拒绝新呼叫 {ex}");
                                Client.Reject(rejectCode);
                            }

                            break;
                        }
                        // CALLING carries no authorization or availability checks. It only starts
                        // a fresh CDR and fills the device display fields for the call.
                        case SipCallStatus.CALLING:
                        {
                            // Caller and Callee are derived the same way as in the INCOMING
                            // branch.
                            var cdr = Client.Cdr;
                            var Caller = cdr?.From?.FromURI?.User;
                            var Callee = cdr?.Destination?.User;
                            Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                $"正在呼叫：主叫[{Caller}] 被叫[{Callee}]");
                            // The new CDR replaces any previous one on the device.
                            CCVD.Cdr = new CDR
                            {
                                CallID = cdr?.CallId,
                                IMEI = CCVD.Device.IMEI,
                                ICCID = CCVD.Device.ICCID,
                                CdrType = Client.DT,
                                Caller = Caller,
                                Callee = Callee,
                                StartTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset)
                            };
                            CCVD.Device.Caller = Caller;
                            CCVD.Device.Callee = Callee;
                            CCVD.Device.MediaCodec = Client.MediaCodec;
                            CCVD.Device.Status = "呼叫中";
                            CCVD.Device.LastCallTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);

                            break;
                        }
                        // EARLY and CONNECTING only refresh the codec on the CDR and the device.
                        // Codec is also written again at CONFIRMED.
                        case SipCallStatus.EARLY: //响铃
                        {
                            if (CCVD.Cdr != null) CCVD.Cdr.Codec = Client.MediaCodec;
                            CCVD.Device.MediaCodec = Client.MediaCodec;

                            break;
                        }
                        case SipCallStatus.CONNECTING:
                        {
                            if (CCVD.Cdr != null) CCVD.Cdr.Codec = Client.MediaCodec;
                            CCVD.Device.MediaCodec = Client.MediaCodec;
                            break;
                        }
                        // On answer, the CDR gets its call ID (only if still empty), the codec,
                        // the caller and callee, and the answer time. Recording then starts and
                        // the Answer command is sent.
                        case SipCallStatus.CONFIRMED: //接通
                        {
                            var cdr = Client.Cdr;
                            try
                            {
                                var Caller = cdr?.From?.FromURI?.User;
                                var Callee = cdr?.Destination?.User;

                                CCVD.Device.MediaCodec = Client.MediaCodec;
                                if (CCVD.Cdr != null)
                                {
                                    // A CDR started by INCOMING or CALLING already has a call ID.
                                    // This line fills one only when that was empty.
                                    if (string.IsNullOrEmpty(CCVD.Cdr.CallID)) CCVD.Cdr.CallID = cdr?.CallId;
                                    CCVD.Cdr.Codec = Client.MediaCodec;
                                    CCVD.Cdr.Caller = Caller;
                                    CCVD.Cdr.Callee = Callee;
                                    // AnswerTime is set half a second early and EndTime half a
                                    // second late at hang-up. Example: real answer at 12:00:00 and
                                    // hang-up at 12:00:30 store 11:59:59.5 and 12:00:30.5, so the
                                    // computed talk time is 31 s.
                                    CCVD.Cdr.AnswerTime =
                                        DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset).AddSeconds(-0.5);
                                }

                                // The recording name is the CDR start time as yyyyMMddHHmmss, the
                                // client IMEI, the callee and the call ID, joined with hyphens.
                                // Nothing is recorded when Client.WAEP is null.
                                Client.WAEP?.StartRecord(
                                    $"{CCVD.Cdr.StartTime:yyyyMMddHHmmss}-{Client.IMEI}-{CCVD.Cdr.Callee}-{CCVD.Cdr.CallID}");
                                Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                    $"正在通话：主叫[{Caller}] 被叫[{Callee}] 类型[{Client.DT}]", Brushes.Green);
                                CCVD.Device.Status = "通话中";
                                // Background ticker that refreshes the talk-time display every 200
                                // ms until this call's CDR or its AnswerTime is cleared on
                                // disconnect; a later call's status is left alone.
                                var talkCdr = CCVD.Cdr;
                                Task.Run(() =>
                                {
                                    while (CCVD.Cdr == talkCdr && talkCdr?.AnswerTime is DateTimeOffset answerTime)
                                    {
                                        // The elapsed time since the shifted AnswerTime is
                                        // formatted as h:mm:ss. For example, 1 h 2 min 5 s shows
                                        // as "通话中 [ 1:02:05 ]".
                                        CCVD.Device.Status = "通话中 [ " +
                                                             (DateTimeOffset.UtcNow
                                                                  .AddSeconds(Global.DateTimeZoneOffset) -
                                                              answerTime).ToString("h\\:mm\\:ss") + " ]";
                                        Thread.Sleep(200);
                                    }

                                    // The ticker writes "已挂断" only when the device has no CDR or
                                    // still has this call's CDR. A newer call that has already
                                    // replaced the CDR keeps its own status.
                                    if (CCVD.Cdr == null || CCVD.Cdr == talkCdr)
                                        CCVD.Device.Status = "已挂断";
                                });
                                // The Answer command carries the client's own direction. If the
                                // device gives no successful reply, the SIP call is rejected and
                                // the account removed, just as when Trying fails.
                                if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                                {
                                    var answerResult = SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                                        new CallData { CS = CallStatus.Answer, DT = Client.DT });
                                    if (!answerResult.Result.Success)
                                    {
                                        Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                            $"设备未响应[Answer]请求：主叫[{Caller}] 被叫[{Callee}]", Brushes.Orange);
                                        if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                            CCVD.Cdr.Status = "设备不可用";
                                        Client.Reject(rejectCode);

                                        if (CCVD.SC != null)
                                        {
                                            MainCore.RemoveAccount(CCVD.SC);
                                            CCVD.SC = null;
                                        }
                                    }
                                }
                                else
                                {
                                    // Here the port is no longer registered, so the
                                    // already-answered call is ended through HangupCall with the
                                    // device IMEI and callee, not through Reject.
                                    Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                        $"设备不可用，已挂断通话：主叫[{Caller}] 被叫[{Callee}] 类型[{Client.DT}]", Brushes.Orange);
                                    if (CCVD.Cdr != null && string.IsNullOrEmpty(CCVD.Cdr.Status))
                                        CCVD.Cdr.Status = "设备不可用";
                                    HangupCall(CCVD.Device.IMEI, Callee);

                                    if (CCVD.SC != null)
                                    {
                                        MainCore.RemoveAccount(CCVD.SC);
                                        CCVD.SC = null;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // If answer handling throws, the call is hung up and, when the
                                // port is still registered, a Hangup command is sent and waited
                                // on. Errors during this cleanup are swallowed so that the break
                                // is still reached.
                                Global.WriteLog($"Confirmed[{CCVD.Device.IMEI}]", $"处理接通失败，已挂断呼叫 {ex}");
                                try
                                {
                                    HangupCall(CCVD.Device.IMEI, CCVD.Cdr?.Callee);
                                    if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                                        SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                                            new CallData { CS = CallStatus.Hangup, DT = Client.DT }).Wait();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            break;
                        }
                        // DISCONNECTED finalizes the call: it computes durations, updates device
                        // counters for incoming calls, stores the CDR, clears per-call state and
                        // tells the device to hang up.
                        case SipCallStatus.DISCONNECTED:
                        {
                            try
                            {
                                // The event is ignored when the client's previous status is
                                // DISCONNECTED or the zero value.
                                if (Client.LastCallStatus == SipCallStatus.DISCONNECTED || Client.LastCallStatus == 0)
                                {
                                    return;
                                }

                                // The lock serializes disconnect handling on this device object.
                                // The status check is repeated inside it because the status can
                                // change between the first read and acquiring the lock.
                                lock (CCVD)
                                {
                                    // 双重检查
                                    if (Client.LastCallStatus == SipCallStatus.DISCONNECTED || Client.LastCallStatus == 0)
                                    {
                                        return;
                                    }

                                    var cdr = Client.Cdr;
                                    // With no SIP CDR on the client, nothing is finalized and the
                                    // device state stays as it is.
                                    if (cdr == null) return;

                                    var Caller = cdr?.From?.FromURI?.User;
                                    var Callee = cdr?.Destination?.User;
                                    var lastCallStatus = Client.LastCallStatus;

                                    cdr.HangupTime = DateTime.UtcNow;
                                    if (CCVD.Cdr != null)
                                    {
                                        if (string.IsNullOrEmpty(CCVD.Cdr.CallID)) CCVD.Cdr.CallID = cdr?.CallId;
                                        CCVD.Cdr.EndTime =
                                            DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset)
                                                .AddSeconds(0.5);
                                        var talkSeconds = 0;
                                        var ringSeconds = 0;
                                        // Ring time runs from start to answer and talk time from
                                        // answer to end; an unanswered call counts its whole
                                        // length as ringing. Each difference is truncated to whole
                                        // seconds by the int cast. Example: start 10:00:00 and
                                        // answer 10:00:09.5 give 9 ring seconds.
                                        if (CCVD.Cdr.AnswerTime != null)
                                        {
                                            ringSeconds = (int)(CCVD.Cdr.AnswerTime -
                                                                CCVD.Cdr.StartTime).Value.TotalSeconds;
                                            talkSeconds =
                                                (int)(CCVD.Cdr.EndTime - CCVD.Cdr.AnswerTime).Value.TotalSeconds;
                                        }
                                        else
                                        {
                                            ringSeconds =
                                                (int)(CCVD.Cdr.EndTime - CCVD.Cdr.StartTime).TotalSeconds;
                                        }

                                        // Only incoming calls update the device's call and answer
                                        // counters and its minute usage. Outgoing calls are just
                                        // logged.
                                        if (Client.DT == DirectionType.呼入)
                                        {
                                            var callMinute = 0;
                                            CCVD.Device.CallCount++;
                                            if (talkSeconds > 0)
                                            {
                                                // Talk seconds are padded before rounding up to
                                                // whole minutes. Any nonzero minute remainder adds a
                                                // minute; a remainder above 57 also adds 3 s to
                                                // talkSeconds. Example: 125 s becomes 126, which is
                                                // 3 minutes. Example: 58 s becomes 61, which is 2
                                                // minutes.
                                                if (talkSeconds % 60 > 57)
                                                    talkSeconds += 3;
                                                else
                                                    talkSeconds++;
                                                callMinute = talkSeconds % 60 == 0
                                                    ? talkSeconds / 60
                                                    : talkSeconds / 60 + 1;
                                                // A call counts as answered only when its talk
                                                // seconds are above zero. A zero-second call adds to
                                                // CallCount but not to AnsCount, and adds no
                                                // minutes.
                                                CCVD.Device.AnsCount++;
                                            }

                                            // CheckDeviceUsedMin is called before this call's
                                            // minutes are added to TodayMin and UsedMin.
                                            CheckDeviceUsedMin(CCVD,
                                                DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset));
                                            CCVD.Device.TodayMin += callMinute;
                                            CCVD.Device.TimeLen = talkSeconds;
                                            CCVD.Device.SumTimeLen += talkSeconds;
                                            CCVD.Device.UsedMin += callMinute;
                                            // CallCount was incremented just above, so this ratio
                                            // is taken over a count that includes the current
                                            // call.
                                            CCVD.Device.AnsRate =
                                                (double)CCVD.Device.AnsCount / CCVD.Device.CallCount;
                                            CCVD.Device.UsedMinTime =
                                                DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                                            CCVD.Device.UpdateTime = CCVD.Device.UsedMinTime.Value;
                                            Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                                $"已挂断：主叫[{Caller}] 被叫[{Callee}] 类型[{Client.DT}] 状态[{(lastCallStatus == SipCallStatus.CONFIRMED ? "已接通" : "未接通")}] 振铃时长[{ringSeconds}] 通话时长[{talkSeconds}]",
                                                Brushes.Green);
                                        }
                                        else
                                        {
                                            Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                                $"已挂断：主叫[{Caller}] 被叫[{Callee}] 类型[{Client.DT}] 状态[{(lastCallStatus == SipCallStatus.CONFIRMED ? "已接通" : "未接通")}] 振铃时长[{ringSeconds}] 通话时长[{talkSeconds}]",
                                                Brushes.Green);
                                        }


                                        // The stored ring time is one second less when it is above
                                        // 2. For example, 9 s is stored as 8, while 2 s stays 2.
                                        // AnswerSec receives talkSeconds, which for incoming calls
                                        // is the padded value from above.
                                        CCVD.Cdr.RingSec = ringSeconds > 2 ? ringSeconds - 1 : ringSeconds;
                                        CCVD.Cdr.AnswerSec = talkSeconds;
                                        CCVD.Cdr.Caller = Caller;
                                        CCVD.Cdr.Callee = Callee;
                                        // When no failure reason was recorded earlier, the status
                                        // defaults to "主叫挂断" for incoming calls and to "被叫挂断"
                                        // otherwise.
                                        if (string.IsNullOrEmpty(CCVD.Cdr.Status))
                                            CCVD.Cdr.Status = Client.DT == DirectionType.呼入
                                                ? "主叫挂断"
                                                : "被叫挂断";
                                        CdrQueue.Enqueue(CCVD.Cdr);
                                        try
                                        {
                                            // A database save failure is only logged; the CDR is
                                            // already in CdrQueue.
                                            DbHelper.SaveData(CCVD.Cdr);
                                        }
                                        catch (Exception e)
                                        {
                                            Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]", "保存通话记录失败。" + e.Message, Brushes.Red);
                                        }

                                        // For an answered call whose talkSeconds is under 5, the
                                        // endpoint's uuid entry is removed from
                                        // WindowsAudioEndPoint.RecordStreamDIC after a 2 s delay.
                                        // The delayed task runs without the lock held.
                                        if (cdr.IsAnswered && talkSeconds < 5 && Client.WAEP != null)
                                        {
                                            var uuid = Client.WAEP.uuid;
                                            Task.Delay(2000).ContinueWith(t =>
                                            {
                                                WindowsAudioEndPoint.RecordStreamDIC.TryRemove(uuid, out _);
                                            });
                                        }
                                    }

                                    CCVD.Device.LastCallTime
                                        = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                                    // Clearing the CDR here ends the talk-time ticker started at
                                    // CONFIRMED, because its loop runs only while CCVD.Cdr is the
                                    // same object.
                                    CCVD.Cdr = null;

                                    CCVD.Device.Caller = null;
                                    CCVD.Device.Callee = null;
                                    CCVD.Device.MediaCodec = null;

                                    // 发送挂断命令
                                    try
                                    {
                                        // The Hangup command is waited on while the lock is held.
                                        // The short sleep after it comes before LastCallTime is
                                        // stamped a second time.
                                        if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                                        {
                                            SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                                                new CallData { CS = CallStatus.Hangup, DT = Client.DT }).Wait();
                                            Thread.Sleep(100);
                                            CCVD.Device.LastCallTime
                                                = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]",
                                            $"发送挂断信号异常:{ex.Message}", Brushes.Red);
                                    }
                                    finally
                                    {
                                        // 确保状态一定会被清理
                                        CCVD.Device.Caller = null;
                                        // The finally block runs even if the hang-up send throws,
                                        // so the device always ends with cleared call fields and
                                        // the "已挂断" status.
                                        CCVD.Device.Callee = null;
                                        CCVD.Device.MediaCodec = null;
                                        CCVD.Device.Status = "已挂断";
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                // Exceptions from disconnect handling are only logged. Any state
                                // not reset before the failure is left as it was.
                                var cdr = Client.Cdr;
                                if (cdr == null) return;
                                var Caller = cdr?.From?.FromURI?.User;
                                var Callee = cdr?.Destination?.User;
                                Global.WriteLog($"Disconnect[{CCVD.Device.IMEI}]",
                                    $"处理挂断失败，主叫[{Caller}] 被叫[{Callee}] 类型[{Client.DT}] {ex1}");
                            }

                            break;
                        }
                        case SipCallStatus.DTMF:
                        {
                            // DTMF digits are forwarded only while a call is active: null digits,
                            // or a previous status of DISCONNECTED or zero, are dropped. A missing
                            // device reply is logged and the call continues.
                            if (Dtmf == null) return;
                            if (Client.LastCallStatus == SipCallStatus.DISCONNECTED || Client.LastCallStatus == 0)
                            {
                                return;
                            }

                            if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                            {
                                var dtmfResult = SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                                    new CallData { CS = CallStatus.DTMF, Phone = Dtmf }, true);
                                if (!dtmfResult.Result.Success)
                                    Global.WriteLog($"IncomingCall[{CCVD.Device.IMEI}]",
                                        $"设备未响应[Call]请求：DTMF -> {Dtmf}", Brushes.Orange);
                            }

                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The fallback for any exception in the status switch hangs up the call. If
                    // the port is still registered it also sends Hangup and waits; otherwise it
                    // removes the SIP account. The device status then records that the call was
                    // cleaned up.
                    HangupCall(CCVD.Device.IMEI, CCVD.Cdr?.Callee);
                    if (!string.IsNullOrEmpty(CCVD.Port) && PortDIC.ContainsKey(CCVD.Port))
                        SendDataAndWaitResult(CCVD.SP, CommandType.Call,
                            new CallData { CS = CallStatus.Hangup, DT = Client.DT }).Wait();
                    else if (CCVD.SC != null)
                    {
                        MainCore.RemoveAccount(CCVD.SC);
                        CCVD.SC = null;
                    }

                    CCVD.Device.Status = "通话状态异常，通话已清理";
                    Global.WriteLog($"CallStateChange[{CCVD.Device.IMEI}]", $"通话状态异常，通话已清理：Caller[{CCVD.Cdr?.Caller}] Callee[{CCVD.Cdr?.Callee}] {ex.Message}",
                        Brushes.Red);
                }
            }
            catch (Exception ex)
            {
                // Only logs, reading the caller and callee from the client's SIP CDR; no call or
                // device state is changed here.
                var cdr = Client.Cdr;
                var Caller = cdr?.From?.FromURI?.User;
                var Callee = cdr?.Destination?.User;
                Global.WriteLog($"CallStateChange", $"非法呼叫 Caller[{Caller}] Callee[{Callee}] {ex.Message}",
                    Brushes.Red);
            }
        }

        #endregion

        #region 【线路管理-声卡检测】

        /// <summary>
        /// Returns at once. The check loop runs on a task created with LongRunning, which asks the
        /// scheduler for a dedicated thread instead of a pool thread.
        /// </summary>
        public void CheckSoundDevice()
        {
            Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);

            // This local function wraps CheckSoundDeviceLoop so that it can be passed as the
            // Action given to StartNew.
            void Run()
            {
                CheckSoundDeviceLoop();
            }
        }

        #endregion
    }
}
