/*
 * Keeps one WebSocket connection open to the auth host for as long as the program runs, and
 * carries out the JSON commands that arrive on it. The loop waits until Global.IsAuthed is set,
 * signs the connect URL, and then reads messages into one buffer, joining the frames of each text
 * message. Each text message is parsed as a SocketData and routed by its Cmd value. The handlers
 * answer pings, read, replace or wipe the system config, apply device hot-plug and update lists,
 * start test calls and ICCID polls, send SMS (queueing any that fail), upload recordings, reboot,
 * and list, send or delete log files. They share Global.CWS, CallDeviceDIC, CheckICCIDPhoneDic,
 * MsgOutQueue and Global.UIM with code that runs on other threads. When the socket closes or
 * fails, the status flag is cleared, and after a one-second pause the whole connect sequence
 * starts again.
 */
using ZalneRia.Entitys;
using ZalneRia.Tools;
using ZalneRiaComm.Entitys;
using ZalneRiaComm.WorkEntity;
using CommTools;
using HandyControl.Controls;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SIPSorceryMedia.Windows;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace ZalneRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Never returns. Each pass of the outer loop is one connect-and-receive session. Awaits
        /// inside the receive loop (RESET, CALL_TEST, SMSOutboxPhone, RecordOK, Reboot) hold back
        /// the reading of later messages until they finish. Handlers started with Task.Run do not
        /// hold it back.
        /// </summary>
        private async Task WebSocketReceiver2()
        {
            Thread.CurrentThread.Name = "WebSocket Receiver";
            while (true)
            {
                // This gate is checked before every connection attempt, not only the first. Once
                // RESET clears IsAuthed, the next reconnect waits here in one-second steps until
                // IsAuthed is set again.
                while (!Global.IsAuthed)
                {
                    Thread.Sleep(1000);
                }
                try
                {
                    // A socket left over from an earlier pass is closed, if it may still be live,
                    // and disposed before a new one takes its place. Each ClientWebSocket instance
                    // can connect only once, so a reconnect needs a new instance.
                    if (Global.CWS != null)
                    {
                        if (Global.CWS.State == WebSocketState.Connecting || Global.CWS.State == WebSocketState.Open)
                            await Global.CWS.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        Global.CWS.Dispose();
                    }
                    Global.CWS = new ClientWebSocket();
                    // The query string carries only the auth key and the timestamp. The signature
                    // covers more than the query: it is taken over AuthKey, then the timestamp,
                    // then the whole query string. With AuthKey "k" and timestamp 123, the query
                    // is "AuthKey=k&Timestamp=123" and the signed text is
                    // "k123AuthKey=k&Timestamp=123".
                    var timestamp = StringHelper.GetUnixTimestamp().ToString();
                    var data = $"AuthKey={Global.AuthKey}&Timestamp={timestamp}";
                    // That concatenation and Global.AI.SC are both passed to the HMAC-SHA1 helper.
                    // The same Global.AI.SC value is also sent as the SC request header below.
                    var sign = EncryptTools.GetHMACSHA1Code(Global.AuthKey + timestamp + data, Global.AI.SC);
                    Global.CWS.Options.SetRequestHeader("SC", Global.AI.SC);
                    await Global.CWS.ConnectAsync(new Uri($"{Global.AuthHost.Replace("http", "ws")}v1/Device/Connect?{data}&Sign={sign}"), CancellationToken.None);
                    // If ConnectAsync returns without an open socket, nothing is read. The method
                    // then falls through to the pause and tries again.
                    if (Global.CWS.State == WebSocketState.Open)
                    {
                        // The status flag stays true for the whole receive loop. It is cleared
                        // only after the loop ends.
                        Global.UIM.DeviceDT.WsStatus = true;
                        Global.WriteLog("Socket", "已连接");
                        // Each receive fills this 32 KB buffer; a text message is gathered until its
                        // last frame before it is decoded.
                        byte[] rec = new byte[1024 * 32];
                        // The first read happens before the loop, so the loop condition can test
                        // whether that read, or any later one, returned a close frame.
                        var result = await Global.CWS.ReceiveAsync(new ArraySegment<byte>(rec), CancellationToken.None);
                        // The loop ends when the server sends a close frame. It also ends through
                        // the state check near its end when the socket is aborted or closed.
                        while (!result.CloseStatus.HasValue)
                        {
                            try
                            {
                                // Only text messages are handled. Binary and close messages fall
                                // through to the next read.
                                if (result.MessageType == WebSocketMessageType.Text)
                                {
                                    // Only the first result.Count bytes are copied. The rest of
                                    // the buffer may still hold bytes from an earlier, longer
                                    // read.
                                    var msgBytes = new List<byte>(rec.Take(result.Count));
                                    // Each continuation frame is copied out before the next read,
                                    // so reusing the same buffer does not overwrite bytes that are
                                    // still needed.
                                    while (!result.EndOfMessage)
                                    {
                                        result = await Global.CWS.ReceiveAsync(new ArraySegment<byte>(rec), CancellationToken.None);
                                        msgBytes.AddRange(rec.Take(result.Count));
                                    }
                                    // Decoding happens only after the last frame has arrived. A
                                    // multi-byte UTF-8 character split across two frames is
                                    // therefore decoded correctly.
                                    var msg = Encoding.UTF8.GetString(msgBytes.ToArray());
                                    try
                                    {
                                        // A message whose body is the JSON literal null gives a
                                        // null socketData, and reading its Cmd throws. That error,
                                        // like any other parse or handler error in this block,
                                        // goes to the catch below, which reports the raw message.
                                        var socketData = JsonConvert.DeserializeObject<SocketData>(msg);
                                        switch (socketData.Cmd)
                                        {
                                            case ZalneRiaComm.Enums.CmdDataType.Ping:
                                                {
                                                    // The Pong reply is started but not awaited, so
                                                    // reading the next message does not wait for the
                                                    // send to finish.
                                                    _ = SendCommand(ZalneRiaComm.Enums.CmdDataType.Pong, null);
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.Socket:
                                                {
                                                    // Each branch tests Data again with its own pattern
                                                    // variable. Data must be a JObject whose CmdType is
                                                    // exactly "SELECT", "UPDATE" or "RESET"; any other
                                                    // value falls through to break with no reply.
                                                    if (socketData.Data is JObject o && o["CmdType"].Value<string>() == "SELECT")
                                                    {
                                                        Global.WriteLog("[云管理][主机]", "查询系统信息");
                                                        // Sends the current Global.UIM.SC object back under
                                                        // the same Socket command.
                                                        _ = SendCommand(ZalneRiaComm.Enums.CmdDataType.Socket, Global.UIM.SC);
                                                    }
                                                    else if (socketData.Data is JObject o2 && o2["CmdType"].Value<string>() == "UPDATE")
                                                    {
                                                        Global.WriteLog("[云管理][主机]", "设置系统配置信息");
                                                        // The nested Data token is turned back into a JSON
                                                        // string and parsed as a SystemConfig. If it parses
                                                        // to null, the break leaves the switch and the
                                                        // current config stays as it is.
                                                        var itm = JsonConvert.DeserializeObject<SystemConfig>(o2["Data"].ToString());
                                                        if (itm == null) break;
                                                        // The in-memory config is replaced before the file
                                                        // write. If the write throws, memory already holds
                                                        // the new config, and the error is reported through
                                                        // the parse-error catch.
                                                        Global.UIM.SC = itm;
                                                        // The whole config object is written, replacing the
                                                        // file's contents rather than merging into them.
                                                        File.WriteAllText(Global.ConfigPath, JsonConvert.SerializeObject(Global.UIM.SC));
                                                    }
                                                    else if (socketData.Data is JObject o3 && o3["CmdType"].Value<string>() == "RESET")
                                                    {
                                                        try
                                                        {
                                                            Global.WriteLog("[云管理][主机]", "恢复出厂设置");
                                                            // IsAuthed is cleared first, so any reconnect before
                                                            // the restart waits at the gate. The two-second
                                                            // delay runs inside the receive loop, so no messages
                                                            // are read during it.
                                                            Global.IsAuthed = false;
                                                            await Task.Delay(2000);
                                                            // File.Delete does not throw when the file itself is
                                                            // missing, so a reset also works after an earlier
                                                            // partial reset. It does throw if the folder is
                                                            // missing.
                                                            File.Delete(Path.Combine(Global.LoadConfPath, "data.db"));
                                                            File.Delete(Global.ConfigPath);
                                                            RestartSoft();
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // A failed reset is reported both to the server and
                                                            // to the local log. IsAuthed is not set back to true
                                                            // here.
                                                            SendCommand(ZalneRiaComm.Enums.CmdDataType.Log, $"恢复出厂设置失败 {ex.Message}");
                                                            Global.WriteLog("恢复出厂设置失败", ex.Message);
                                                        }
                                                    }
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.Device:
                                                {
                                                    // The as cast gives null for any Data that is not a
                                                    // JSON object. The null check then happens inside
                                                    // the task, so the receive loop moves on at once.
                                                    var j = socketData.Data as JObject;
                                                    _ = Task.Run(() =>
                                                    {
                                                        if (j == null) return;
                                                        // DEVICE_IN, DEVICE_OUT and DEVICE_UPDATE each start
                                                        // yet another task, so the list work runs apart from
                                                        // this dispatch task. SELECT is sent directly from
                                                        // the dispatch task.
                                                        if (j["CmdType"].Value<string>() == "DEVICE_IN")
                                                        {
                                                            Global.WriteLog("[云管理][设备]", $"设备热插入处理 {j["Data"].ToString()}");
                                                            _ = Task.Run(() =>
                                                            {
                                                                // Data holds a list of devices. An IMEI that
                                                                // Device_Find already knows is skipped, so a
                                                                // repeated hot-plug message does not set up the same
                                                                // device twice.
                                                                var dsn = JsonConvert.DeserializeObject<List<ZalneRiaDevice>>(j["Data"].ToString());
                                                                foreach (var item in dsn)
                                                                {
                                                                    if (Device_Find(item.IMEI) != null) continue;

                                                                    Device_Init(item);
                                                                }
                                                            });
                                                        }
                                                        else if (j["CmdType"].Value<string>() == "DEVICE_OUT")
                                                        {
                                                            Global.WriteLog("[云管理][设备]", $"设备热拔出处理 {j["Data"].ToString()}");
                                                            _ = Task.Run(() =>
                                                            {
                                                                var dsn = JsonConvert.DeserializeObject<List<ZalneRiaDevice>>(j["Data"].ToString());
                                                                foreach (var item in dsn)
                                                                {
                                                                    // Only IMEIs present in CallDeviceDIC are cancelled;
                                                                    // unknown IMEIs in the list are ignored. The IMEI
                                                                    // passed on is read from the stored device, not from
                                                                    // the incoming item.
                                                                    if (CallDeviceDIC.ContainsKey(item.IMEI))
                                                                    {
                                                                        ZalneRiaDevice d = CallDeviceDIC[item.IMEI].Device;
                                                                        Device_Cancel(d.IMEI);
                                                                    }
                                                                }
                                                            });
                                                        }
                                                        else if (j["CmdType"].Value<string>() == "DEVICE_UPDATE")
                                                        {
                                                            Global.WriteLog("[云管理][设备]", $"设备配置信息修改 {j["Data"].ToString()}");
                                                            _ = Task.Run(() =>
                                                            {
                                                                try
                                                                {
                                                                    // For each incoming device whose IMEI is in
                                                                    // CallDeviceDIC, the matching entry in
                                                                    // Global.UIM.Devices is replaced, and then the
                                                                    // entry's Device, Settings and CallStatus are
                                                                    // rebuilt from the same item. Devices not in
                                                                    // CallDeviceDIC are skipped in both steps.
                                                                    var dsn = JsonConvert.DeserializeObject<List<ZalneRiaDevice>>(j["Data"].ToString());
                                                                    foreach (var item in dsn)
                                                                    {
                                                                        if (CallDeviceDIC.ContainsKey(item.IMEI))
                                                                        {
                                                                            // Global.obj guards Global.UIM.Devices while the
                                                                            // list is scanned and changed. Only the first entry
                                                                            // with a matching IMEI is replaced.
                                                                            lock (Global.obj)
                                                                            {
                                                                                for (int i = 0; i < Global.UIM.Devices.Count; i++)
                                                                                {
                                                                                    if (Global.UIM.Devices[i].IMEI == item.IMEI)
                                                                                    {
                                                                                        Global.UIM.Devices[i] = item;
                                                                                        break;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        if (CallDeviceDIC.ContainsKey(item.IMEI))
                                                                        {
                                                                            //更新设备相关信息
                                                                            CallDeviceDIC[item.IMEI].Device = item;
                                                                            // New Settings and CallStatus objects are built
                                                                            // rather than the old ones being changed. Code still
                                                                            // holding the old objects keeps seeing the old
                                                                            // values. Settings takes four fields from the item,
                                                                            // and CallStatus takes six call-handling fields.
                                                                            CallDeviceDIC[item.IMEI].Settings = new ZalneRiaSettings()
                                                                            {
                                                                                IMEI = item.IMEI,
                                                                                SendLimit = item.SendLimit,
                                                                                GPRSStatus = item.GPRSStatus,
                                                                                RelayStatus = item.RelayStatus,
                                                                            };

                                                                            CallDeviceDIC[item.IMEI].CallStatus = new CallStatus()
                                                                            {
                                                                                AutoAnswerRingCount = item.AutoAnswerRingCount,
                                                                                AutoAnswerStatus = item.AutoAnswerStatus,
                                                                                AutoRejectStatus = item.AutoRejectStatus,
                                                                                CallForwardingNumber = item.CallForwardingNumber,
                                                                                CallForwardingStatus = item.CallForwardingStatus,
                                                                                VoicemailStatus = item.VoicemailStatus,
                                                                            };
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    // Any parse or lookup error here is logged only;
                                                                    // nothing is sent back to the server.
                                                                    Global.WriteLog("[云管理][设备]", $"设备配置信息修改失败：{ex.Message}");
                                                                }
                                                            });
                                                        }
                                                        else if (j["CmdType"].Value<string>() == "SELECT")
                                                        {
                                                            Global.WriteLog("[云管理][设备]", "查询设备列表");
                                                            // ToList takes a snapshot of the devices at this
                                                            // moment. SendCommand is handed a fixed list even if
                                                            // CallDeviceDIC changes while it sends.
                                                            _ = SendCommand(ZalneRiaComm.Enums.CmdDataType.Device, CallDeviceDIC.Select(J => J.Value.Device).ToList());
                                                        }
                                                    });
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.CALL_TEST:
                                                {
                                                    // Data must be an object with IMEI and Phone. A
                                                    // non-object Data makes o null, and the indexer then
                                                    // throws into the parse-error catch.
                                                    var o = socketData.Data as JObject;
                                                    var IMEI = o["IMEI"].Value<string>();
                                                    var Phone = o["Phone"].Value<string>();
                                                    Global.WriteLog("[云管理][测试呼叫]", $"开始测试呼叫 {IMEI} -> {Phone}");
                                                    // The test call goes ahead only for a known device
                                                    // that has a non-null Device and is inserted;
                                                    // otherwise nothing is sent and no reply is made.
                                                    if (CallDeviceDIC.ContainsKey(IMEI) && CallDeviceDIC[IMEI].Device != null && CallDeviceDIC[IMEI].Device.IsInserted)
                                                    {
                                                        CallDeviceDIC[IMEI].Device.Status = "号码获取中";
                                                        // The Status text is set before the call request
                                                        // goes out. The await holds the receive loop until
                                                        // SendDataAndWaitResult completes.
                                                        var isok = await SendDataAndWaitResult(CallDeviceDIC[IMEI].SP, Enums.CommandType.Call, new CallData()
                                                        {
                                                            CS = Enums.CallStatus.Trying,
                                                            DT = ZalneRiaComm.Enums.DirectionType.Outbound,
                                                            Phone = Phone
                                                        }, true);
                                                    }
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.GetICCIDPhone:
                                                {
                                                    var o = socketData.Data as JObject;
                                                    var IMEI = o["IMEI"].Value<string>();
                                                    var CheckICCID = o["CheckICCID"].Value<string>();
                                                    // TryAdd leaves an existing entry for the same IMEI
                                                    // unchanged. The new polling task below starts
                                                    // either way.
                                                    CheckICCIDPhoneDic.TryAdd(IMEI, (CheckICCID, null));
                                                    Global.WriteLog("[云管理][获取ICCID的手机号码]", $"等待来电 {IMEI} <- {CheckICCID}");
                                                    // The poll first waits two seconds and then calls
                                                    // Device_GetICCID without awaiting it. The loop has
                                                    // no count or time limit of its own; it stops only
                                                    // once the IMEI key is gone from CheckICCIDPhoneDic.
                                                    _ = Task.Run(() =>
                                                    {
                                                        while (CheckICCIDPhoneDic.ContainsKey(IMEI))
                                                        {
                                                            Thread.Sleep(2000);
                                                            Global.WriteLog("[云管理][获取ICCID的手机号码]", $"再次 {IMEI} -> {CheckICCID}");
                                                            _ = Device_GetICCID(IMEI, CheckICCID);
                                                        }
                                                    });
                                                    break;
                                                }
                                            // SMSInbox, SMSOutbox, GetICCIDPhoneResult and Info
                                            // are accepted without any action, and no reply is
                                            // sent.
                                            case ZalneRiaComm.Enums.CmdDataType.SMSInbox:
                                                {
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.SMSOutbox:
                                                {
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.SMSOutboxPhone:
                                                {
                                                    // Data is turned back into JSON and parsed as a list
                                                    // of outgoing messages. Each message is sent and
                                                    // awaited in turn, so a long list holds the receive
                                                    // loop until the last send returns.
                                                    var list = JsonConvert.DeserializeObject<List<MsgOutBase>>(socketData.Data.ToString());
                                                    foreach (var item in list)
                                                    {
                                                        // A message can go out only when the IMEI is in
                                                        // CallDeviceDIC, its Device is not null and the
                                                        // device is inserted.
                                                        if (CallDeviceDIC.ContainsKey(item.IMEI) && CallDeviceDIC[item.IMEI].Device != null && CallDeviceDIC[item.IMEI].Device.IsInserted)
                                                        {
                                                            var r = await SendMsg(item.IMEI, item.Receiver, item.Msg);
                                                            if (r)
                                                            {
                                                                Global.WriteLog("[云管理][发送短信]", $"{item.IMEI} -> {item.Receiver} -> {item.Msg} 请求已提交");
                                                            }
                                                            else
                                                            {
                                                                Global.WriteLog("[云管理][发送短信]", $"{item.IMEI} -> {item.Receiver} -> {item.Msg} 发送失败");
                                                                // A send that SendMsg reports as failed is not
                                                                // retried here. It is recorded as a MsgOutBox with
                                                                // SendStatus false, stamped with the device's ICCID
                                                                // and the current local time, and put on
                                                                // MsgOutQueue.
                                                                var m = new MsgOutBox()
                                                                {
                                                                    SendId = item.SendId,
                                                                    IMEI = item.IMEI,
                                                                    ICCID = CallDeviceDIC[item.IMEI].Device.ICCID,
                                                                    Receiver = item.Receiver,
                                                                    Msg = item.Msg,
                                                                    SendStatus = false,
                                                                    SendTime = DateTime.Now
                                                                };
                                                                MsgOutQueue.Enqueue(m);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            Global.WriteLog("[云管理][发送短信]", $"设备未找到或未连接 {item.IMEI}");
                                                            // TryGetValue covers both cases of this branch. A
                                                            // known but not inserted device still gives its
                                                            // ICCID; an unknown IMEI leaves callDevice null, so
                                                            // ICCID is stored as null.
                                                            CallDeviceDIC.TryGetValue(item.IMEI, out var callDevice);
                                                            var m = new MsgOutBox()
                                                            {
                                                                SendId = item.SendId,
                                                                IMEI = item.IMEI,
                                                                ICCID = callDevice?.Device?.ICCID,
                                                                Receiver = item.Receiver,
                                                                Msg = item.Msg,
                                                                SendStatus = false,
                                                                SendTime = DateTime.Now
                                                            };
                                                            MsgOutQueue.Enqueue(m);
                                                        }
                                                    }
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.GetICCIDPhoneResult:
                                                {
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.RecordOK:
                                                {
                                                    // Recordings marked IsLocal are not uploaded. For
                                                    // the rest, the UploadUrl field holds JSON that is
                                                    // parsed into the upload token.
                                                    var o = JsonConvert.DeserializeObject<UploadRecord>(socketData.Data.ToString());
                                                    if (o.IsLocal) break;
                                                    var QUT = JsonConvert.DeserializeObject<QiniuUploadToken>(o.UploadUrl);
                                                    // The record stream is looked up by file name with
                                                    // ".mp3" removed, so "a.mp3" matches the key "a".
                                                    // TryRemove takes the stream out of the shared
                                                    // dictionary, so a second RecordOK for the same file
                                                    // finds nothing to upload.
                                                    if (SIPSorceryMedia.Windows.WindowsAudioEndPoint.RecordStreamDIC.TryRemove(o.FileName.Replace(".mp3", ""), out var recordData))
                                                    {
                                                        var r = await SendFileToQiniuAsync(QUT, recordData);
                                                        if (!r)
                                                        {
                                                            Global.WriteLog("录音", $"上传录音失败，60秒后重试");
                                                            // After a failed upload, one more attempt is
                                                            // scheduled 60 seconds later. The continuation is
                                                            // not awaited, and the result of that second attempt
                                                            // is not checked.
                                                            Task.Delay(60 * 1000).ContinueWith((m) =>
                                                            {
                                                                _ = SendFileToQiniuAsync(QUT, recordData);
                                                            });
                                                        }
                                                    }
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.Info:
                                                {
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.Reboot:
                                                {
                                                    var o = socketData.Data as JObject;
                                                    // "Server" and "System" both ask every known device
                                                    // to reboot and then wait one second. After that,
                                                    // "Server" restarts the program and "System"
                                                    // restarts Windows; any other CmdType does nothing.
                                                    if (o["CmdType"].Value<string>() == "Server")
                                                    {
                                                        Global.WriteLog("[云管理][重启]", "重启服务");
                                                        // The device list is snapshotted with ToList before
                                                        // it is handed to Device_RebootDevice.
                                                        Device_RebootDevice(CallDeviceDIC.Select(J => J.Value.Device).ToList());
                                                        await Task.Delay(1000);
                                                        RestartSoft();
                                                    }
                                                    else if (o["CmdType"].Value<string>() == "System")
                                                    {
                                                        Global.WriteLog("[云管理][重启]", "重启系统");
                                                        Device_RebootDevice(CallDeviceDIC.Select(J => J.Value.Device).ToList());
                                                        await Task.Delay(1000);
                                                        RestartWindows();
                                                    }
                                                    break;
                                                }
                                            case ZalneRiaComm.Enums.CmdDataType.LogFiles:
                                                {
                                                    var o = socketData.Data as JObject;
                                                    // Every log command works on the Logs folder under
                                                    // Global.LoadConfPath.
                                                    var _logDir = Path.Combine(Global.LoadConfPath, "Logs");
                                                    if (o["CmdType"].Value<string>() == "List")
                                                    {
                                                        Global.WriteLog("[云管理][日志]", $"获取日志文件列表");
                                                        // Directory.GetFiles returns paths that include the
                                                        // folder given, so the server gets full file paths.
                                                        // Those are the same paths it later sends back for
                                                        // Get and Delete.
                                                        var list = Directory.GetFiles(_logDir);
                                                        SendCommand(ZalneRiaComm.Enums.CmdDataType.LogFiles, new { CmdType = "List", Data = list });
                                                    }
                                                    else if (o["CmdType"].Value<string>() == "Get")
                                                    {
                                                        var _dir = o["Data"].Value<string>();
                                                        // The requested path must resolve to a location
                                                        // inside the log folder; otherwise the request is
                                                        // logged and dropped without any reply.
                                                        if (!IsInLogDir(_logDir, _dir))
                                                        {
                                                            Global.WriteLog("[云管理][日志]", $"日志文件不在日志目录内 {_dir}");
                                                            break;
                                                        }
                                                        // The file is sent from a pool task, so the receive
                                                        // loop keeps reading during the upload. The parts
                                                        // are sent on whatever socket Global.CWS refers to
                                                        // when each send runs.
                                                        _ = Task.Run(async () =>
                                                        {
                                                            while (true)
                                                            {
                                                                try
                                                                {

                                                                    Global.WriteLog("[云管理][日志]", $"发送日志文件 {_dir}");
                                                                    using (var fs = File.Open(_dir, FileMode.Open, FileAccess.Read, FileShare.Read))
                                                                    {
                                                                        // Files up to 1 MiB go as one binary message; larger
                                                                        // files are split into two. For example, a
                                                                        // 3,000,001-byte file goes as a 1,500,001-byte and a
                                                                        // 1,500,000-byte message. The one-second delay comes
                                                                        // before any data is sent.
                                                                        Task[] tasks = new Task[1] { Task.Delay(1000) };
                                                                        // The split point is 1,048,576 bytes. A file of
                                                                        // exactly that size still goes as a single part.
                                                                        if (fs.Length > 1024 * 1024)
                                                                            tasks = new Task[2] { Task.Delay(1000), Task.Delay(1000) };
                                                                        await Task.WhenAll(tasks);
                                                                        // l is the file length divided by the number of
                                                                        // parts, and each buffer is sized to its ceiling.
                                                                        // For a 1,000-byte file, l is 1000.0, so one buffer
                                                                        // of 1,000 bytes is used.
                                                                        var l = fs.Length / (tasks.Length * 1.0);
                                                                        foreach (var task in tasks)
                                                                        {
                                                                            var buf = new byte[(int)Math.Ceiling(l)];
                                                                            // With throwOnEndOfStream false, ReadAtLeast returns
                                                                            // fewer bytes at the end of the file instead of
                                                                            // throwing. rt is that count, and it limits the
                                                                            // segment sent. This is why the smaller second part
                                                                            // of an odd-length file carries no padding byte.
                                                                            var rt = fs.ReadAtLeast(buf, buf.Length, false);

                                                                            // Each part is sent after the one before it has gone,
                                                                            // as the socket takes one send at a time.
                                                                            await Global.CWS.SendAsync(new ArraySegment<byte>(buf, 0, rt), WebSocketMessageType.Binary, true, CancellationToken.None);
                                                                        }
                                                                    }

                                                                    // After the parts, an empty binary message with
                                                                    // end-of-message set is sent. The segment count is
                                                                    // zero, so nothing from the 2 MiB array goes over
                                                                    // the wire.
                                                                    await Global.CWS.SendAsync(new ArraySegment<byte>(new byte[1024 * 1024 * 2], 0, 0), WebSocketMessageType.Binary, true, CancellationToken.None);
                                                                    Thread.Sleep(100);
                                                                    // The loop body runs once. Both success and failure
                                                                    // leave through break.
                                                                    break;
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    Debug.WriteLine("ws " + ex.Message);
                                                                    // Any error, such as the file being missing or locked,
                                                                    // ends the send; a restart would send parts twice.
                                                                    Global.WriteLog("[云管理][日志]", $"发送日志文件失败 {_dir} {ex.Message}");
                                                                    break;
                                                                }
                                                            }
                                                        });
                                                    }
                                                    else if (o["CmdType"].Value<string>() == "Delete")
                                                    {
                                                        // Data is a list of paths, each of which must lie
                                                        // inside the log folder.
                                                        var arr = JsonConvert.DeserializeObject<List<string>>(o["Data"].ToString());

                                                        try
                                                        {
                                                            foreach (var file in arr)
                                                            {
                                                                // The first path outside the folder throws, which
                                                                // stops the loop. Files earlier in the list are
                                                                // already deleted, and the success reply is not
                                                                // sent.
                                                                if (!IsInLogDir(_logDir, file))
                                                                    throw new UnauthorizedAccessException($"日志文件不在日志目录内 {file}");
                                                                Global.WriteLog("[云管理][日志]", $"删除日志文件 {Path.GetFileName(file)}");
                                                                File.Delete(file);
                                                            }
                                                            // The Delete reply with true is sent only after
                                                            // every listed file has been deleted.
                                                            SendCommand(ZalneRiaComm.Enums.CmdDataType.LogFiles, new { CmdType = "Delete", Data = true });
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Delete failures are logged locally only; the
                                                            // server gets no reply for them.
                                                            Global.WriteLog("[云管理][日志]", $"删除日志文件失败 ，{ex.Message}");
                                                        }
                                                    }
                                                    break;
                                                }
                                            default:
                                                break;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Parse and handler errors are sent to the server with the
                                        // raw message text and written to the local log. The
                                        // receive loop then goes on to the next message.
                                        SendCommand(ZalneRiaComm.Enums.CmdDataType.Log, $"解析数据出错：{ex.Message} {msg}");
                                        Global.WriteLog("Socket", $"解析数据出错：{ex.Message} {msg}");
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches errors raised while reading continuation frames, so one
                                // bad message does not end the session.
                                Global.WriteLog("Socket", $"错误：{ex.Message}");
                            }
                            // Once the socket is aborted or closed, no further read is tried, and
                            // the loop ends.
                            if (Global.CWS.State == WebSocketState.Aborted || Global.CWS.State == WebSocketState.Closed)
                            {
                                break;
                            }
                            // Each read reuses the same buffer. Its result is tested again by the
                            // loop condition.
                            result = await Global.CWS.ReceiveAsync(new ArraySegment<byte>(rec), CancellationToken.None);
                        }
                        // The status flag is cleared before the close. An error thrown by
                        // CloseAsync is caught by the catch below and logged as a connection
                        // failure.
                        Global.UIM.DeviceDT.WsStatus = false;
                        Global.WriteLog("Socket", $"已断开");
                        await Global.CWS.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    // Connect errors, and errors from the close step, end the session here. The
                    // outer loop then tries again.
                    Global.WriteLog("Socket", $"连接失败：{ex.Message}");
                }
                // The one-second pause between attempts keeps failed connects from retrying in a
                // tight loop.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Checks a path against the log folder after both have been made absolute, so relative
        /// paths and ".." segments cannot reach outside the folder. A null or empty path gives
        /// false.
        /// </summary>
        private static bool IsInLogDir(string logDir, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A separator is added to the end of the base path, so a folder named "Logs2" does not
            // count as inside "Logs". The log folder itself, with no file name after it, also
            // gives false.
            var baseFull = Path.GetFullPath(logDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // The comparison ignores case. For example, with the log folder "C:\app\Logs", the
            // path "C:\app\Logs\..\data.db" resolves to "C:\app\data.db", which does not start
            // with "C:\app\Logs\", so the result is false.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
