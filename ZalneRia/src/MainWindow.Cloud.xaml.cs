/*
 * Runs the client's link to the cloud server as endless background loops on the MainWindow partial
 * class. StartLogWriter drains Global.LogQueue into one file per day, and DeviceReport snapshots
 * every CallDeviceDIC entry every five seconds. StartWebSocket keeps reconnecting, dispatches
 * incoming commands, batches the message and CDR queues, and drains NeedSendSocketQueue. Every
 * outgoing payload goes through SendCommand, which only serializes and queues it, so the sender
 * loop is where bytes reach Global.SocketHelper. Global.IsAuthed, set true here only on a
 * SetIdentity OK reply, gates the log writer, the sync loop, the sender and Register, which builds
 * each device's SIP client.
 */
using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.SIP;
using ZalneRia.Tools;
using ZalneRiaComm.Enums;
using CommTools;
using HandyControl.Controls;
using HandyControl.Data;
using Newtonsoft.Json;
using NewLife.Log;
using SIPSorcery.SIP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using SysProcess = System.Diagnostics.Process;
using MessageBox = HandyControl.Controls.MessageBox;

namespace ZalneRia;

/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : HandyControl.Controls.Window
{
    #region 启动日志写入线程
    /// <summary>
    /// 启动日志写入线程
    /// </summary>
    private void StartLogWriter()
    {
        // StartNew with LongRunning asks the scheduler for a dedicated thread for this endless
        // loop. The current writer and its day exist only inside this closure.
        Task.Factory.StartNew(() =>
        {
            // Local date comes from shifting UTC by Global.DateTimeZoneOffset seconds. For
            // example, an offset of 3600 turns 23:30 UTC into 00:30 of the next day, so the file
            // rolls over an hour before UTC midnight.
            DateTime LastLogTime = DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).Date;
            // Opens today's file in append mode under LoadConfPath/Logs with AutoFlush on, so each
            // Write reaches the file without an explicit Flush.
            StreamWriter DayLogger = new StreamWriter(Path.Combine(Global.LoadConfPath, "Logs", $"SystemLog-{DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyyMMdd")}.log"), true)
            {
                AutoFlush = true
            };
            DayLogger.WriteLine("------------------------------------------------------");
            // The start marker has no line ending, and queued entries are written exactly as they
            // arrive, with no separator added between them.
            DayLogger.Write($"{DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss")} Log Start");
            while (true)
            {
                // Entries stay in Global.LogQueue until the server has accepted the client, so
                // nothing is written to the file before authentication.
                if (!Global.IsAuthed)
                {
                    Thread.Sleep(1000); continue;
                }
                try
                {
                    // The stored date is compared with the current shifted date on every pass.
                    // When the day changes, the old writer is closed and a file named for the new
                    // date is opened in append mode, so reopening the same day's file keeps its
                    // earlier lines.
                    if (LastLogTime != DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).Date)
                    {
                        string FilePath = Path.Combine(Global.LoadConfPath, "Logs", $"SystemLog-{DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyyMMdd")}.log");
                        DayLogger?.Close();
                        DayLogger = new StreamWriter(FilePath, true)
                        {
                            AutoFlush = true
                        };
                        LastLogTime = DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).Date;
                    }
                    // Count++ is tested before each dequeue, so a pass takes at most 100 entries.
                    // With 250 queued, passes take 100, 100 and 50, and the next pass is empty.
                    int Count = 0;
                    StringBuilder SB = new StringBuilder();
                    while (true)
                    {
                        if (Count++ >= 100 || !Global.LogQueue.TryDequeue(out System.Collections.Generic.KeyValuePair<SolidColorBrush, string> log))
                        {
                            break;
                        }
                        // Only the string of each pair is written; the brush is dropped here.
                        SB.Append(log.Value);
                    }
                    // After a non-empty batch the loop waits only 100 ms, so a backlog drains
                    // quickly. An empty queue waits a full second.
                    if (SB.Length > 0)
                    {
                        DayLogger.Write(SB.ToString());
                        Thread.Sleep(100);
                        continue;
                    }
                    Thread.Sleep(1000);
                }
                catch (Exception e)
                {
                    // The error is logged through Logger and the loop goes on. Entries already
                    // appended to SB in that pass are not put back in the queue.
                    Logger.Error("日志写入失败：" + e.ToString());
                    Thread.Sleep(1000);
                }
            }
        }, TaskCreationOptions.LongRunning);
    }
    #endregion


    #region 启动设备状态上报线程
    /// <summary>
    /// 启动设备状态上报线程
    /// </summary>
    private void DeviceReport()
    {
        // StartNew with an async lambda returns a task wrapping the lambda's own task, and neither
        // is awaited. After the first await, the loop continues on pool threads.
        Task.Factory.StartNew(async () =>
        {
            // The 5 s startup delay plus the 5 s delay at the top of the loop puts the first
            // snapshot about ten seconds after the call.
            await Task.Delay(5000);
            while (true)
            {
                try
                {
                    await Task.Delay(1000 * 5);

                    // The flag is read on every cycle. The server can therefore turn reporting on
                    // or off through UpdateDbSet, which replaces Global.UIM.SC, without this loop
                    // restarting.
                    if (!Global.UIM.SC.IsDeviceReport)
                    {
                        continue;
                    }
                    List<ReportItem> ReportItems = new List<ReportItem>();
                    // A fresh list is built on each cycle, so every report carries the whole
                    // current device set, not just the changes since the last one.
                    foreach (System.Collections.Generic.KeyValuePair<string, CallDevice> kv in CallDeviceDIC)
                    {
                        // Each device is copied inside its own try. A device that throws while its
                        // fields are read is logged under its key and skipped, while the other
                        // devices are still reported. SimId is taken from Global.UIM.Sim, so it is
                        // the same for every item.
                        try
                        {
                            var item = new ReportItem()
                            {
                                IMEI = kv.Value.Device.IMEI,
                                CCID = kv.Value.Device.ICCID,
                                ICCID = kv.Value.Device.ICCID,
                                SimId = Global.UIM.Sim.SimId,
                                UsedMin = kv.Value.Device.UsedMin,
                                MaxMin = kv.Value.Device.MaxMin,
                                TimeLen = kv.Value.Device.TimeLen,
                                SumTimeLen = kv.Value.Device.SumTimeLen,
                                Sim = kv.Value.Device.Sim,
                                Rssi = kv.Value.Device.Rssi,
                                SipAccount = kv.Value.Device.SipAccount,
                                IsRegstered = kv.Value.Device.IsRegstered,
                                Status = kv.Value.Device.Status,
                                Sip403Count = kv.Value.Device.Sip403Count,
                                SipTimeoutCount = kv.Value.Device.SipTimeoutCount,
                                IsInstallDriver = kv.Value.Device.IsInstallDriver,
                                UsedClientAudioLen = kv.Value.Device.UsedClientAudioLen,
                                IsGetLocalIp = kv.Value.Device.IsGetLocalIp,
                                Lat = kv.Value.Device.Lat,
                                Lng = kv.Value.Device.Lng,
                                TodayMin = kv.Value.Device.TodayMin,
                                YesterdayMin = kv.Value.Device.YesterdayMin
                            };
                            ReportItems.Add(item);
                        }
                        catch (Exception ex)
                        {
                            Global.WriteLog($"设备上报[{kv.Key}]", "获取上报数据失败：" + ex.Message, null);
                        }
                    }
                    // Nothing is queued when the dictionary is empty or when every device failed.
                    if (ReportItems.Count > 0)
                    {
                        // The list is serialized to JSON, compressed by
                        // CompressClass.CompressAsync and queued. SendCommand returns false only
                        // if building or queuing the message throws. In that case the loop adds
                        // another 5 s wait before the next cycle.
                        if (!SendCommand(CmdDataType.DeviceInfo, await CompressClass.CompressAsync(JsonConvert.SerializeObject(ReportItems))))
                        {
                            Global.WriteLog("设备上报", "上报数据失败", null);
                            await Task.Delay(1000 * 5);
                        }
                    }
                }
                catch (Exception er)
                {
                    // Any other failure is logged, and the loop continues after its next 5 s
                    // delay.
                    Global.WriteLog("设备上报", "上报数据失败：" + er.Message, null);
                }
            }
        }, TaskCreationOptions.LongRunning);
    }


    #endregion

    #region 启动WebSocket处理线程

    /// <summary>
    /// 启动Socket处理线程
    /// </summary>
    private void StartWebSocket()
    {
        // Connection loop. Each pass rewrites a status file, runs ConnectServer, and registers the
        // command callback. Whether these steps succeed or throw, each pass ends with a 5 s wait
        // and then repeats.
        Task.Factory.StartNew(async () =>
        {
            // The callback captures LogBrush and reassigns it on each SetIdentity reply. It is
            // declared outside the loop, so its value survives reconnects.
            SolidColorBrush LogBrush = Brushes.Black;
            while (true)
            {
                try
                {
                    // The Debug folder is created on demand before the status file is opened,
                    // because StreamWriter does not create missing directories.
                    if (!Directory.Exists(Path.Combine(Global.LoadConfPath, "Debug")))
                    {
                        Directory.CreateDirectory(Path.Combine(Global.LoadConfPath, "Debug"));
                    }
                    // Opening with append false truncates WebSocketInfo.log, so the file holds
                    // only the latest state as key=value lines with CRLF endings. StartTime and
                    // RunTime both receive the current shifted time.
                    using (StreamWriter Writer = new StreamWriter(Path.Combine(Global.LoadConfPath, "Debug", "WebSocketInfo.log"), false))
                    {
                        Writer.Write($"StartTime={DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss")}" + "\r\n");
                        Writer.Write($"RunTime={DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss")}" + "\r\n");
                        Writer.Write($"Action=Connecting" + "\r\n");
                        Writer.Write($"Host={Global.LoadedConf.DefaultWebSocketHost}" + "\r\n");
                        Writer.Write($"Port={Global.LoadedConf.DefaultWebSocketPort}" + "\r\n");
                        Writer.Write($"UseTls={Global.LoadedConf.DefaultWebSocketUseTls}" + "\r\n");
                        Writer.Write($"WorkState=Idle" + "\r\n");
                        Writer.Write($"Count=1" + "\r\n");
                    }

                    // Host, port and TLS flag are read from Global.LoadedConf on every pass, so
                    // changes to the loaded config apply at the next connection attempt.
                    await Global.SocketHelper.ConnectServer(
                        Global.LoadedConf.DefaultWebSocketHost,
                        Global.LoadedConf.DefaultWebSocketPort,
                        Global.LoadedConf.DefaultWebSocketUseTls);
                    // The callback is set after ConnectServer returns, and again on every pass. It
                    // receives the command type and a payload, and each case reads Data
                    // differently: as plain text, as JSON text, or as a string split on a
                    // separator.
                    Global.SocketHelper.SetCallback(async (CmdType, Data) =>
                    {
                        string LogText;
                        switch (CmdType)
                        {
                            case CmdDataType.SetIdentity:
                                try
                                {
                                    // Only the exact text OK authenticates. Anything else,
                                    // including null Data, is logged, and after a 3 s wait
                                    // NeedEnterExitLock and NeedSave are cleared before
                                    // Common.Reboot is called.
                                    if (Data?.ToString() == "OK")
                                    {
                                        LogBrush = Brushes.Blue;
                                        LogText = "客户端已通过服务器验证";
                                        Global.WriteLog("Socket", LogText, Brushes.Blue);
                                        // This is the only line in this code that sets IsAuthed
                                        // true. Setting it lets the log writer, the sync loop, the
                                        // sender loop and Register proceed.
                                        Global.IsAuthed = true;
                                    }
                                    else
                                    {
                                        LogBrush = Brushes.Red;
                                        LogText = $"客户端未通过服务器验证,即将重启客户端:{Data}";
                                        Global.WriteLog("Socket", LogText, Brushes.Red);
                                        await Task.Delay(3000);

                                        Global.NeedEnterExitLock = false;
                                        Global.NeedSave = false;
                                        Common.Reboot(AppDomain.CurrentDomain.BaseDirectory, true);
                                    }
                                    // The status file is rewritten with Action=SetIdentity after
                                    // either branch. A failed write is swallowed by the empty
                                    // catch.
                                    await File.WriteAllTextAsync(Path.Combine(Global.LoadConfPath, "Debug", "WebSocketInfo.log"),
                                        $"StartTime={DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss")}" + "\r\n" +
                                        $"RunTime={DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset).ToString("yyyy-MM-dd HH:mm:ss")}" + "\r\n" +
                                        $"Action=SetIdentity" + "\r\n" +
                                        $"Host={Global.LoadedConf.DefaultWebSocketHost}" + "\r\n" +
                                        $"Port={Global.LoadedConf.DefaultWebSocketPort}" + "\r\n" +
                                        $"UseTls={Global.LoadedConf.DefaultWebSocketUseTls}" + "\r\n" +
                                        $"WorkState=OK" + "\r\n" +
                                        $"Count=1" + "\r\n");
                                }
                                catch { }
                                break;
                            case CmdDataType.DeviceManageCommand:
                                try
                                {
                                    // The payload is a JSON object. Its Cmd field converts to
                                    // DeviceManageCmdType, and its Data field, if present, is
                                    // passed on as raw JSON text; a missing Data field gives null.
                                    var json = Newtonsoft.Json.Linq.JObject.Parse(Data.ToString());
                                    DeviceManageCmdType dmct = json["Cmd"].ToObject<DeviceManageCmdType>();
                                    string CmdData = json["Data"]?.ToString();
                                    ProcessCloudCmd(dmct, CmdData);
                                }
                                catch (Exception er)
                                {
                                    Global.WriteLog("[云管理][设备]", "处理命令失败:" + er.Message, null);
                                }
                                break;
                            case CmdDataType.UpdateDbSet:
                                // Global.UIM.SC is replaced wholesale by the received object,
                                // which is then stored through DbHelper and written to
                                // Global.ConfigPath before CheckDevice(true, null) runs. Unlike
                                // its neighbouring cases, this case has no try block of its own.
                                ZalneRiaServerSet NewSet = JsonConvert.DeserializeObject<ZalneRiaServerSet>(Data.ToString());
                                Global.UIM.SC = NewSet;
                                DbHelper.UpdateData(NewSet);
                                File.WriteAllText(Global.ConfigPath, JsonConvert.SerializeObject(Global.UIM.SC));
                                Global.WriteLog("Access", "服务器配置有变动，正保存...", Brushes.Blue);
                                // IsCheckingDevice stays true during CheckDevice and is cleared by
                                // a continuation 2 s after CheckDevice returns, not at the moment
                                // it finishes.
                                Global.UIM.IsCheckingDevice = true;
                                CheckDevice(true, null);
                                Task.Delay(2000).ContinueWith(t => { Global.UIM.IsCheckingDevice = false; });
                                break;
                            case CmdDataType.UpdateDevice:
                                List<ItemUpdater> UpdateItems = null;
                                try
                                {
                                    // The payload is a list of ItemUpdater entries, each naming a
                                    // device key (ItemID), a column (Col) and a new Value. Keys
                                    // missing from CallDeviceDIC and column names not listed below
                                    // are skipped silently.
                                    UpdateItems = JsonConvert.DeserializeObject<List<ItemUpdater>>(Data.ToString());
                                    List<ZalneRiaDevice> UpdateDevices = new List<ZalneRiaDevice>();
                                    foreach (ItemUpdater IU in UpdateItems)
                                    {
                                        if (CallDeviceDIC.ContainsKey(IU.ItemID))
                                        {
                                            CallDevice CD = CallDeviceDIC[IU.ItemID];
                                            // Most columns also set NeedUpdateAccount, so Register
                                            // rebuilds the SIP client on its next pass. MaxMin and
                                            // RegInterval do not set it; RegInterval clears
                                            // IsRegstered instead.
                                            switch (IU.Col)
                                            {
                                                case "IsEnable":
                                                    // bool.Parse accepts only the text True or False, in
                                                    // any letter case. Any other value throws, which
                                                    // abandons the rest of the list, including the
                                                    // DbHelper save after the loop.
                                                    CD.Device.IsEnable = bool.Parse(IU.Value.ToString());
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "IsRegster":
                                                    CD.Device.IsRegster = bool.Parse(IU.Value.ToString());
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "AudioDevice":
                                                    CD.Device.AudioDevice = IU.Value.ToString();
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "MicDevice":
                                                    CD.Device.MicDevice = IU.Value.ToString();
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "BindSip":
                                                    // The previous account and host are kept only for
                                                    // the log line, which shows old => new.
                                                    string LastSipAccount = CD.Device.SipAccount;
                                                    string LastServerHost = CD.Device.ServerHost;
                                                    // The trimmed Value is compared with two literal
                                                    // texts. The first clears host, account and
                                                    // password. The second binds to the host from
                                                    // Global.UIM.SC and uses the device ICCID as both
                                                    // account and password.
                                                    if (IU.Value?.ToString().Trim() == "清空绑定")
                                                    {
                                                        CD.Device.ServerHost = null;
                                                        CD.Device.SipAccount = null;
                                                        CD.Device.SipPass = null;
                                                    }
                                                    else
                                                    {
                                                        if (IU.Value?.ToString().Trim() == "默认绑定")
                                                        {
                                                            CD.Device.ServerHost = Global.UIM.SC.ServerHost;
                                                            CD.Device.SipAccount = CD.Device.ICCID;
                                                            CD.Device.SipPass = CD.Device.ICCID;
                                                        }
                                                        else
                                                        {
                                                            string[] SipSplit = IU.Value?.ToString()?.Split("@");
                                                            if (SipSplit?.Length == 2)
                                                            {
                                                                CD.Device.ServerHost = SipSplit[1];
                                                                CD.Device.SipAccount = SipSplit[0];
                                                            }
                                                        }
                                                    }
                                                    // Whichever branch ran, the device is saved, marked
                                                    // for an account rebuild and set unregistered, and
                                                    // its current client is passed to
                                                    // MainCore.RemoveAccount. Even an unparsed value
                                                    // therefore forces re-registration.
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    CD.Device.IsRegstered = false;
                                                    MainCore.RemoveAccount(CD.SC);
                                                    Global.WriteLog($"Bind[{CD.Device.IMEI}]", $"绑定SIP账户 {LastSipAccount}@{LastServerHost} => {CD.Device.SipAccount}@{CD.Device.ServerHost}", null);
                                                    break;
                                                case "IsEnableDial":
                                                    CD.Device.IsEnableDial = bool.Parse(IU.Value.ToString());
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "IsEnableAudio":
                                                    CD.Device.IsEnableAudio = bool.Parse(IU.Value.ToString());
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "MaxMin":
                                                    // int.Parse throws on non-numeric text, which
                                                    // abandons the whole batch, just as a bad boolean
                                                    // does.
                                                    CD.Device.MaxMin = int.Parse(IU.Value.ToString());
                                                    UpdateDevices.Add(CD.Device);
                                                    break;
                                                case "RegInterval":
                                                    CD.Device.RegInterval = int.Parse(IU.Value.ToString());
                                                    CD.Device.IsRegstered = false;
                                                    UpdateDevices.Add(CD.Device);
                                                    break;
                                                case "CallInRewrite":
                                                    CD.Device.CallInRewrite = IU.Value?.ToString();
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                                case "CallOutRewrite":
                                                    CD.Device.CallOutRewrite = IU.Value?.ToString();
                                                    UpdateDevices.Add(CD.Device);
                                                    CD.NeedUpdateAccount = true;
                                                    break;
                                            }
                                        }
                                    }
                                    // All changed devices are saved in one call after the loop. A
                                    // device touched by several entries appears in the list once
                                    // per entry.
                                    DbHelper.UpdateDatas(UpdateDevices);
                                    Global.WriteLog("Access", $"设备有变动[云管理][设备 UpdateDevice]，正保存...", Brushes.Blue);
                                }
                                catch (Exception er)
                                {
                                    Global.WriteLog("Access", $"保存设备变动失败：{er.Message}", Brushes.Red);
                                    // On failure, both the raw payload and whatever list was
                                    // parsed are logged. UpdateItems is still null if
                                    // deserialization itself failed.
                                    Global.WriteLog("Access", $"保存设备变动失败，数据：{Newtonsoft.Json.JsonConvert.SerializeObject(Data)}", Brushes.Red);
                                    Global.WriteLog("Access", $"保存设备变动失败，数据(序列化)：{Newtonsoft.Json.JsonConvert.SerializeObject(UpdateItems)}", Brushes.Red);
                                    
                                }

                                break;
                            case CmdDataType.UpdatePassword:
                                // Any non-empty payload pauses new calls unless it is exactly
                                // RESUME. An empty payload leaves PauseAllCall as it was and only
                                // logs it.
                                if (Data.ToString().Length > 0)
                                {
                                    Global.UIM.PauseAllCall = Data?.ToString() != "RESUME";
                                }
                                Global.WriteLog("[云管理][密码]", "修改服务器密码:" + (Global.UIM.PauseAllCall ? "启用" : "关闭"), null);
                                break;
                            case CmdDataType.UpdateFileManager:
                                // The payload is split on &. SINGLE_FILE&name downloads that one
                                // file, passing the name as both source and target name. Any other
                                // first field is logged, blocks the callback thread for 1 s with
                                // Thread.Sleep, and then calls Common.Reboot.
                                string[] tmpSplit = Data.ToString().Split("&");
                                if (tmpSplit[0] == "SINGLE_FILE")
                                {
                                    Global.WriteLog("[云管理][文件]", "下载单文件[" + tmpSplit[1] + "]", null);
                                    DownloadFileWithReName(tmpSplit[1], tmpSplit[1]);
                                }
                                else
                                {
                                    Global.WriteLog("[云管理][文件]", "下载压缩包", null);
                                    Thread.Sleep(1000);
                                    Global.NeedEnterExitLock = false;
                                    Global.NeedSave = false;
                                    Common.Reboot(AppDomain.CurrentDomain.BaseDirectory, true);
                                }
                                break;
                            case CmdDataType.GetWebSocketAccount:
                                // The reply carries the current Global.WebSocketToken and the
                                // re-auth URL, and echoes the incoming command type and payload
                                // back to the server.
                                SendCommand(CmdDataType.ReplyWebSocketAccount,
                                    new { Token = Global.WebSocketToken, WebSocketReAuthUrl = Global.LoadedConf.WebSocketReAuthUrl, CmdType = CmdType, Data = Data });
                                Global.WriteLog("Access", Common.GetTipMsg(TipType.WEBSOCKET_APPLY_TOKEN_SUCCESS), Brushes.Blue);
                                break;
                            case CmdDataType.RestartClient:
                                // NeedCheckPaused is cleared and Paused is set before the SP of
                                // every PortDIC entry is closed and disposed. Only then are the
                                // reboot flags cleared and Common.Reboot called.
                                Global.NeedCheckPaused = false;
                                Global.Paused = true;
                                foreach (System.Collections.Generic.KeyValuePair<string, CallDevice> kv in PortDIC)
                                {
                                    kv.Value.SP.Close();
                                    kv.Value.SP.Dispose();
                                }
                                Global.WriteLog("Access", "服务器发来重启指令(设备管理) 即将重启", Brushes.Red);
                                Global.NeedEnterExitLock = false;
                                Global.NeedSave = false;
                                Common.Reboot(AppDomain.CurrentDomain.BaseDirectory, true);
                                break;
                            case CmdDataType.HardReboot:
                                try
                                {
                                    // The token is cleared and the socket client closed before
                                    // AuthNoTask runs with the stored ID, KEY and version.
                                    // IsAuthed is set false after the try whether or not this
                                    // succeeded, which holds the gated loops until a new
                                    // SetIdentity OK arrives.
                                    Global.WebSocketToken = "";
                                    Global.SocketHelper?.CloseClient();
                                    AuthNoTask(Global.UIM.ID, Global.UIM.KEY, Global.Version);
                                    Global.WriteLog("Socket", Common.GetTipMsg(TipType.WEBSOCKET_APPLY_RECONNECT), Brushes.Blue);
                                }
                                catch (Exception er)
                                {
                                    Global.WriteLog("重新验证", "重新验证失败：" + er.Message, Brushes.Red);
                                }
                                Global.IsAuthed = false;
                                break;
                            case CmdDataType.CheckDevice:
                                // The payload is the text True or False for IsAutoBind. It is
                                // written to Global.UIM.SC before CheckDevice(true) runs, with the
                                // same 2 s IsCheckingDevice window as UpdateDbSet.
                                Global.UIM.SC.IsAutoBind = bool.Parse(Data.ToString());
                                Global.WriteLog("[云管理][系统]", "扫描设备" + (Global.UIM.SC.IsAutoBind ? "[允许绑定]" : ""), null);
                                Global.UIM.IsCheckingDevice = true;
                                CheckDevice(true);
                                Task.Delay(2000).ContinueWith(t => { Global.UIM.IsCheckingDevice = false; });
                                break;
                        }
                    });
                }
                catch (Exception e)
                {
                    // Connection errors are logged as the outer message joined with the first
                    // inner message, so a wrapped socket error stays visible in one line.
                    string Msg = e.Message;
                    if (e.InnerException != null)
                    {
                        Msg += "," + e.InnerException.Message;
                    }
                    Global.WriteLog("WebSocket", $"[socket connect error]: {Msg}", Brushes.Red);
                }
                // Every pass, successful or not, ends here, so connection attempts are at least 5
                // s apart.
                await Task.Delay(5000);
            }
        }, TaskCreationOptions.LongRunning);

        // Sync loop. Once per second it moves up to 100 items each from MsgInQueue, MsgOutQueue
        // and CdrQueue into compressed batches, and sends each batch as its own command.
        Task.Factory.StartNew(() =>
        {
            Thread.CurrentThread.Name = $"数据同步";
            while (true)
            {
                if (!Global.IsAuthed)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                try
                {
                    List<ZalneRiaComm.Entitys.MsgInBox> InQueue = new List<ZalneRiaComm.Entitys.MsgInBox>();
                    List<ZalneRiaComm.Entitys.MsgOutBox> OutQueue = new List<ZalneRiaComm.Entitys.MsgOutBox>();
                    List<CDR> CdrList = new List<CDR>();
                    int Count = 0;
                    while (true)
                    {
                        // The cap works as in the log writer: the counter is tested before each
                        // TryDequeue, so at most 100 messages go into one batch.
                        if (Count++ >= 100 || !MainWindow.MsgInQueue.TryDequeue(out ZalneRiaComm.Entitys.MsgInBox msg))
                        {
                            break;
                        }
                        InQueue.Add(msg);
                    }
                    if (InQueue.Count > 0)
                    {
                        // This path uses the synchronous CompressClass.Compress. Because
                        // SendCommand only queues, false means the batch was never queued. In that
                        // case the items go back to the tail of the queue, behind anything
                        // enqueued meanwhile, so their order can change.
                        if (!SendCommand(CmdDataType.MsgIn, CommTools.CompressClass.Compress(JsonConvert.SerializeObject(InQueue))))
                        {
                            foreach (ZalneRiaComm.Entitys.MsgInBox DataItem in InQueue)
                            {
                                MainWindow.MsgInQueue.Enqueue(DataItem);
                            }
                        }
                    }

                    Count = 0;
                    while (true)
                    {
                        if (Count++ >= 100 || !MainWindow.MsgOutQueue.TryDequeue(out ZalneRiaComm.Entitys.MsgOutBox msg))
                        {
                            break;
                        }
                        OutQueue.Add(msg);
                    }
                    if (OutQueue.Count > 0)
                    {
                        if (!SendCommand(CmdDataType.MsgOut, CommTools.CompressClass.Compress(JsonConvert.SerializeObject(OutQueue))))
                        {
                            foreach (ZalneRiaComm.Entitys.MsgOutBox DataItem in OutQueue)
                            {
                                MainWindow.MsgOutQueue.Enqueue(DataItem);
                            }
                        }
                    }

                    // CDRs follow the same pattern as the messages: at most 100 per batch, sent
                    // after both message batches, and requeued at the tail if SendCommand returns
                    // false.
                    Count = 0;
                    while (true)
                    {
                        if (Count++ >= 100 || !CdrQueue.TryDequeue(out CDR msg))
                        {
                            break;
                        }
                        CdrList.Add(msg);
                    }
                    if (CdrList.Count > 0)
                    {
                        if (!SendCommand(CmdDataType.Cdr, CommTools.CompressClass.Compress(JsonConvert.SerializeObject(CdrList))))
                        {
                            foreach (CDR DataItem in CdrList)
                            {
                                CdrQueue.Enqueue(DataItem);
                            }
                        }
                    }
                }
                catch (Exception er)
                {
                    // Errors are logged, and the loop continues after its usual 1 s sleep.
                    Global.WriteLog("Socket同步", "数据同步失败：" + er.Message, null);
                }
                Thread.Sleep(1000);
            }
        }, TaskCreationOptions.LongRunning);

        // Sender loop. It is the consumer of NeedSendSocketQueue and runs until the collection
        // reports IsCompleted. Each queued JSON string is turned back into SocketData, packed by
        // CCVDCommander.PackCmd and sent as binary.
        Task.Factory.StartNew(async () =>
        {
            Thread.CurrentThread.Name = $"Socket消息发送";
            while (!NeedSendSocketQueue.IsCompleted)
            {
                string res = null;
                try
                {
                    // Until authentication, nothing is taken from the queue, so commands queued
                    // early wait there.
                    if (!Global.IsAuthed)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    // Take removes the next queued string. res keeps it so the catch can requeue
                    // exactly this message.
                    res = NeedSendSocketQueue.Take();
                    if (!string.IsNullOrWhiteSpace(res))
                    {
                        ZalneRiaComm.WorkEntity.SocketData socketData = JsonConvert.DeserializeObject<ZalneRiaComm.WorkEntity.SocketData>(res);
                        await Global.SocketHelper.SendBinary(CCVDCommander.PackCmd(socketData.Cmd, socketData.Data));
                    }
                }
                catch (Exception e)
                {
                    Global.WriteLog("Socket发送", "消息发送失败：" + e.ToString(), null);
                    // 发送失败的消息放回队列，稍后重发
                    if (!string.IsNullOrWhiteSpace(res))
                    {
                        // The message goes back at the tail, so later messages may be sent before
                        // it. The 1 s pause keeps a repeated send failure from spinning; a blank
                        // entry is simply dropped.
                        NeedSendSocketQueue.Add(res);
                        Thread.Sleep(1000);
                    }
                }
            }
        }, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// 发送命令
    /// </summary>
    /// <param name="Cmd"></param>
    /// <param name="Data"></param>
    public bool SendCommand(CmdDataType Cmd, object Data = null)
    {
        try
        {
            // The command and its payload are wrapped in SocketData and serialized. If the payload
            // is a byte array, Newtonsoft writes it as a Base64 string inside this JSON.
            string JSON = JsonConvert.SerializeObject(new ZalneRiaComm.WorkEntity.SocketData
            {
                Cmd = Cmd,
                Data = Data
            });
            NeedSendSocketQueue.Add(JSON);
            // true means only that the message was queued. Delivery happens later in the sender
            // loop, and send failures there are not reported back to this caller.
            return true;
        }
        catch (Exception e)
        {
            // Returns false when serialization or queuing throws, and logs the payload together
            // with the error.
            Global.WriteLog("Socket", "发送指令失败：" + e.Message + "," + JsonConvert.SerializeObject(Data), null);
            return false;
        }
    }

    #endregion




    /// <summary>
    /// 处理云端下发的命令
    /// </summary>
    /// <param name="dmct"></param>
    /// <param name="Data"></param>
    private void ProcessCloudCmd(DeviceManageCmdType dmct, string Data)
    {
        try
        {
            List<string> Imeis = null;
            List<ZalneRiaDevice> Devices = null;
            // For every command except Scan, List, ImportSip and RunScript, Data is a JSON array
            // of IMEIs used to select devices. When Data is null, Devices stays null and is passed
            // to the helper as it is.
            if (dmct != DeviceManageCmdType.Scan && dmct != DeviceManageCmdType.List && dmct != DeviceManageCmdType.ImportSip && dmct != DeviceManageCmdType.RunScript)
            {
                Global.WriteLog("[云管理][设备]", $"{dmct} -> {Data}", null);
                if (Data != null)
                {
                    Imeis = JsonConvert.DeserializeObject<List<string>>(Data);
                    // Devices follows the dictionary's enumeration order, not the order of the
                    // IMEIs sent. IMEIs with no matching device are ignored.
                    Devices = CallDeviceDIC.Values.Where(J => Imeis.Contains(J.Device?.IMEI)).Select(J => J.Device).ToList();
                }
            }
            switch (dmct)
            {
                case DeviceManageCmdType.Scan:
                    Global.WriteLog("[云管理][设备]", "扫描设备", null);
                    Global.UIM.IsCheckingDevice = true;
                    CheckDevice(true);
                    // IsCheckingDevice is cleared 2 s after CheckDevice returns, as in the socket
                    // callback.
                    Task.Delay(2000).ContinueWith(t => { Global.UIM.IsCheckingDevice = false; });
                    break;
                case DeviceManageCmdType.List:
                    Global.WriteLog("[云管理][设备]", $"获取设备列表", null);
                    // Every device object is sent back under the same DeviceManageCommand type,
                    // with Cmd set to List, so the server can match the reply to its request.
                    SendCommand(CmdDataType.DeviceManageCommand, new { Cmd = DeviceManageCmdType.List, Data = CallDeviceDIC.Select(J => J.Value.Device) });
                    break;
                case DeviceManageCmdType.ImportSip:
                    Global.WriteLog("[云管理][设备]", $"下发设备配置", null);
                    List<ZalneRiaDevice> UpdateDevices = new List<ZalneRiaDevice>();
                    // Here Data is a full device list. An entry is applied only if its IMEI is not
                    // blank and is present in CallDeviceDIC. Host, account, password, IsRegster,
                    // RegInterval, CallInRewrite and MaxMin are copied, and the device is marked
                    // for an account rebuild and set unregistered.
                    List<ZalneRiaDevice> InDevices = JsonConvert.DeserializeObject<List<ZalneRiaDevice>>(Data);
                    foreach (ZalneRiaDevice Device in InDevices)
                    {
                        if (!string.IsNullOrWhiteSpace(Device.IMEI))
                        {
                            if (CallDeviceDIC.ContainsKey(Device.IMEI))
                            {
                                CallDeviceDIC[Device.IMEI].Device.ServerHost = Device.ServerHost;
                                CallDeviceDIC[Device.IMEI].Device.SipAccount = Device.SipAccount;
                                CallDeviceDIC[Device.IMEI].Device.SipPass = Device.SipPass;
                                CallDeviceDIC[Device.IMEI].Device.IsRegster = Device.IsRegster;
                                CallDeviceDIC[Device.IMEI].NeedUpdateAccount = true;
                                CallDeviceDIC[Device.IMEI].Device.IsRegstered = false;
                                CallDeviceDIC[Device.IMEI].Device.RegInterval = Device.RegInterval;
                                CallDeviceDIC[Device.IMEI].Device.CallInRewrite = Device.CallInRewrite;
                                CallDeviceDIC[Device.IMEI].Device.MaxMin = Device.MaxMin;
                                UpdateDevices.Add(CallDeviceDIC[Device.IMEI].Device);
                                Global.WriteLog("Import", $"已导入云端配置的{Device.IMEI}配置", null);
                            }
                            else
                            {
                                Global.WriteLog("Import", $"跳过云端配置的{Device.IMEI}设置", null);
                            }
                        }
                    }
                    // The database write is skipped when no entry matched.
                    if (UpdateDevices.Count > 0)
                    {
                        DbHelper.UpdateDatas(UpdateDevices);
                    }
                    break;
                case DeviceManageCmdType.CleanMinutes:
                    Device_ResetDeviceMin(Devices);
                    break;
                case DeviceManageCmdType.RereadAudioCard:
                    Device_ReloadAudioCard(Devices);
                    break;
                case DeviceManageCmdType.Reboot:
                    Device_RebootDevice(Devices);
                    break;
                case DeviceManageCmdType.SmsBackDelDays:
                    break;
                case DeviceManageCmdType.Delete:
                    Device_DeleteItem(Devices);
                    break;
                case DeviceManageCmdType.GetApiSip:
                    Device_GetDeviceSipFromApi(Devices);
                    break;
                case DeviceManageCmdType.LedBlue:
                    // The LED commands differ only in the code string passed to SetLEDColor, from
                    // "0" for LedBlue to "4" for LedPurple.
                    SetLEDColor(Devices, "0");
                    break;
                case DeviceManageCmdType.LedRed:
                    SetLEDColor(Devices, "1");
                    break;
                case DeviceManageCmdType.LedWhite:
                    SetLEDColor(Devices, "2");
                    break;
                case DeviceManageCmdType.LedCyan:
                    SetLEDColor(Devices, "3");
                    break;
                case DeviceManageCmdType.LedPurple:
                    SetLEDColor(Devices, "4");
                    break;
                case DeviceManageCmdType.RunScript:
                    Global.WriteLog("[云管理][设备]", $"执行指令", null);
                    // RunScript carries an object, not a list. Imeis holds the target IMEIs, CT
                    // converts to CommandType, and Cmd is the command text; all three are passed
                    // to SendCmdToDevice.
                    var o = Newtonsoft.Json.Linq.JObject.Parse(Data);
                    Imeis = JsonConvert.DeserializeObject<List<string>>(o["Imeis"].ToString());
                    Devices = CallDeviceDIC.Values.Where(J => Imeis.Contains(J.Device?.IMEI)).Select(J => J.Device).ToList();
                    CommandType cmdType = o["CT"].ToObject<CommandType>();
                    string cmd = o["Cmd"].ToString();
                    SendCmdToDevice(Devices, cmdType, cmd);
                    break;

            }
        }
        catch (Exception e)
        {
            // A parsing or helper failure is logged with its message and goes no further, so the
            // socket callback's own catch is not reached.
            Global.WriteLog("[云管理][设备]", $"执行指令失败 " + e.Message, null);
        }
    }

    /// <summary>
    /// 发送文件到七牛
    /// </summary>
    /// <param name="QUT"></param>
    /// <param name="Data"></param>
    /// <returns></returns>
    public static Task<bool> SendFileToQiniuAsync(ZalneRiaComm.Entitys.QiniuUploadToken QUT, byte[] Data)
    {
        // Task.Run moves the blocking Qiniu upload onto a pool thread so callers can await it. The
        // result is true only for a RefCode of 200. Any other code or any exception yields false;
        // the task never faults.
        return Task.Run(() =>
        {
            try
            {
                // A new uploader is built on every call, configured for ZONE_CN_South over plain
                // HTTP with CDN domains and 512 KB chunks.
                Qiniu.Storage.FormUploader FU = new Qiniu.Storage.FormUploader(new Qiniu.Storage.Config
                {
                    Zone = Qiniu.Storage.Zone.ZONE_CN_South,
                    UseHttps = false,
                    UseCdnDomains = true,
                    ChunkSize = Qiniu.Storage.ChunkUnit.U512K
                });
                // The bytes are uploaded under the key QUT.RK with the token QUT.Token; the final
                // argument is passed as null.
                Qiniu.Http.HttpResult HR = FU.UploadData(Data, QUT.RK, QUT.Token, null);
                if (HR.RefCode != 200)
                {
                    Global.WriteLog("录音", "上传文件失败：" + HR.Text, null);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Global.WriteLog("录音", "上传文件失败：" + e.Message, null);
                return false;
            }
        });
    }

    /// <summary>
    /// 注册SIP账户
    /// </summary>
    private void Register(CallDevice CCVD)
    {
        // Each guard below writes a Status text and returns. Only a device that passes every guard
        // reaches account creation, and the first guard that fails decides the text shown for the
        // device.
        try
        {
            // Before authentication, the call sleeps 1 s and returns, which slows the calling
            // thread's retries.
            if (!Global.IsAuthed)
            {
                Thread.Sleep(1000);
                return;
            }
            // Readiness requires an inserted card, VoLTE and SIM both OK, audio enabled, and Rssi
            // above 10: an Rssi of 10 is skipped, while 11 passes. Readiness is checked before
            // IsEnable, so a disabled device that is also not ready shows the not-ready text.
            if (!CCVD.Device.IsInserted || (!CCVD.Device.IsVolteOK) || !CCVD.Device.IsSimOK || CCVD.Device.Rssi <= 10 || !CCVD.Device.IsEnableAudio)
            {
                CCVD.Device.Status = "设备未就绪，跳过登录";
                return;
            }
            if (!CCVD.Device.IsEnable)
            {
                CCVD.Device.Status = "设备已禁用";
                return;
            }
            // A missing account or host is fetched from the API only when IsUseApi is on and
            // GetSipUrl is set. .Result blocks this thread until GetDeviceAccountFromApi
            // completes. A false result returns without setting Status here.
            if (string.IsNullOrEmpty(CCVD.Device.SipAccount) || string.IsNullOrEmpty(CCVD.Device.ServerHost))
            {
                if (Global.UIM.SC.IsUseApi)
                {
                    if (string.IsNullOrEmpty(Global.UIM.SC.GetSipUrl))
                    {
                        CCVD.Device.Status = "API未设置";
                        return;
                    }
                    if (!GetDeviceAccountFromApi(CCVD.Device).Result)
                    {
                        return;
                    }
                    // An account fetched from the API always forces the client to be rebuilt
                    // below.
                    CCVD.NeedUpdateAccount = true;
                }
                else
                {
                    CCVD.Device.Status = "未设置SIP帐号";
                    return;
                }
            }
            // A MaxMin of 0 or less means no limit. With MaxMin 300 and UsedMin 300 the device
            // stops, and any client that has an account is removed and set to null, so a later
            // pass under a raised limit creates a new client.
            if (CCVD.Device.MaxMin > 0 && (CCVD.Device.UsedMin >= CCVD.Device.MaxMin))
            {
                if (CCVD.SC != null && CCVD.SC.Account != null)
                {
                    MainCore.RemoveAccount(CCVD.SC);
                    CCVD.SC = null;
                }
                CCVD.Device.Status = "已达最大分钟数";
                return;
            }
            // While PauseAllCall is on, only devices already marked IsStoped are held back.
            // Passing this guard clears IsStoped.
            if (Global.UIM.PauseAllCall && CCVD.IsStoped)
            {
                CCVD.Device.Status = "已暂停新呼叫";
                return;
            }
            CCVD.IsStoped = false;
            // The device-level IsMediaInterrupted flag, or two or more interrupted-media call ids
            // on the current client, blocks registration.
            if (CCVD.IsMediaInterrupted || ((CCVD.SC != null) && (CCVD.SC.MediaInterruptedCallId.Count >= 2)))
            {
                CCVD.Device.Status = "声卡数据异常，请重启后再试";
                return;
            }
            // With IsRegster false, the account is only configured, and IsRegstered is set true at
            // once, so the device counts as registered without any registration exchange.
            if (!CCVD.Device.IsRegster)
            {
                CCVD.Device.Status = "开始配置SIP账户";
                CCVD.Device.IsRegstered = true;
            }
            else
            {
                CCVD.Device.Status = "开始注册SIP账户";
            }
            bool IsNeedSaveSC = false;
            // A missing client is created here, with SipExpireTimeType 0 passed as true and
            // RegInterval as the interval. If NeedUpdateAccount is also set, the client is rebuilt
            // again just below, so such a first pass calls UpdateAccount twice.
            if (CCVD.SC == null)
            {
                CCVD.SC = MainCore.UpdateAccount(CCVD, Global.UIM.SC.SipExpireTimeType == 0, CCVD.Device.RegInterval);
                if (CCVD.SC == null)
                {
                    CCVD.Device.Status = "账户添加失败！";
                    return;
                }
                IsNeedSaveSC = true;
            }
            if (CCVD.NeedUpdateAccount)
            {
                CCVD.SC = MainCore.UpdateAccount(CCVD, Global.UIM.SC.SipExpireTimeType == 0, CCVD.Device.RegInterval);
                IsNeedSaveSC = true;
                CCVD.NeedUpdateAccount = false;
            }
            // Audio devices and event handlers are applied only after the client was created or
            // rebuilt. Each -= before += keeps the handler attached once, even when the same
            // client object comes back.
            if (IsNeedSaveSC)
            {
                if (CCVD.SC != null)
                {
                    CCVD.SC.AudioInDevice = CCVD.InDevice;
                    CCVD.SC.AudioOutDevice = CCVD.OutDevice;
                    CCVD.SC.InDeviceName = CCVD.Device.MicDevice;
                    CCVD.SC.OutDeviceName = CCVD.Device.AudioDevice;

                    CCVD.SC.OnCallStatusChanged -= SipCallStatusChanged;
                    CCVD.SC.OnCallStatusChanged += SipCallStatusChanged;
                    CCVD.SC.OnDeviceOffline -= OnDeviceOffline;
                    CCVD.SC.OnDeviceOffline += OnDeviceOffline;
                }
                if (CCVD.SC?.Account != null)
                {
                    // On registration failure, temporary failure and removal alike, IsRegstered
                    // and IsUseable are cleared, the client is removed, and NeedUpdateAccount is
                    // set, so the next Register pass builds a fresh client.
                    CCVD.SC.Account.RegistrationSuccessful += (SipUrl, SipResponse) =>
                    {
                        // The status becomes the logged-in text only while IsRegstered is still
                        // false. During PauseAllCall the device registers but is not marked
                        // registered or made usable.
                        if (!CCVD.Device.IsRegstered)
                        {
                            CCVD.Device.Status = "已登录";
                        }
                        if (!Global.UIM.PauseAllCall)
                        {
                            CCVD.Device.IsRegstered = true;
                            CCVD.IsUseable = true;
                        }
                        Global.WriteLog($"AccountStateChange[{CCVD.Device.IMEI}]", $"[{SipUrl.User}]已登录", Brushes.Green);
                    };
                    CCVD.SC.Account.RegistrationFailed += (SipUrl, SipResponse, msg) =>
                    {
                        CCVD.Device.Status = "登录失败[帐号密码错误]";
                        CCVD.Device.IsRegstered = false;
                        CCVD.IsUseable = false;
                        // With IsUseApi on, account and host are cleared, so the next Register
                        // pass asks the API for an account instead of retrying the rejected one.
                        if (Global.UIM.SC.IsUseApi)
                        {
                            CCVD.Device.SipAccount = null;
                            CCVD.Device.ServerHost = null;
                        }
                        MainCore.RemoveAccount(CCVD.SC);
                        CCVD.NeedUpdateAccount = true;
                        Global.WriteLog($"AccountStateChange[{CCVD.Device.IMEI}]", $"[{SipUrl.User}]登录失败[帐号密码错误] [{msg}]", Brushes.Red);
                    };
                    CCVD.SC.Account.RegistrationTemporaryFailure += (SipUrl, SipResponse, msg) =>
                    {
                        CCVD.Device.Status = "登录失败[超时]";
                        CCVD.Device.IsRegstered = false;
                        CCVD.IsUseable = false;
                        // Only a temporary failure sets IsTimeOut; the other two handlers leave it
                        // unchanged.
                        CCVD.IsTimeOut = true;
                        if (Global.UIM.SC.IsUseApi)
                        {
                            CCVD.Device.SipAccount = null;
                            CCVD.Device.ServerHost = null;
                        }
                        MainCore.RemoveAccount(CCVD.SC);
                        CCVD.NeedUpdateAccount = true;
                        Global.WriteLog($"AccountStateChange[{CCVD.Device.IMEI}]", $"[{SipUrl.User}]登录失败[超时] [{msg}]", Brushes.Red);
                    };
                    CCVD.SC.Account.RegistrationRemoved += (SipUrl, SipResponse) =>
                    {
                        CCVD.Device.Status = "登录失败";
                        CCVD.Device.IsRegstered = false;
                        CCVD.IsUseable = false;
                        if (Global.UIM.SC.IsUseApi)
                        {
                            CCVD.Device.SipAccount = null;
                            CCVD.Device.ServerHost = null;
                        }
                        MainCore.RemoveAccount(CCVD.SC);
                        CCVD.NeedUpdateAccount = true;
                        Global.WriteLog($"AccountStateChange[{CCVD.Device.IMEI}]", $"[{SipUrl.User}]账户已移除", Brushes.Red);
                    };
                }
            }
        }
        catch (Exception e)
        {
            CCVD.Device.Status = e.Message;
            Global.WriteLog($"Register[{CCVD.Device.IMEI}]", e.ToString(), Brushes.Red);
        }
    }

    /// <summary>
    /// 设备离线时处理
    /// </summary>
    /// <param name="SC"></param>
    private void OnDeviceOffline(SIPClient SC)
    {
        // Subscribed to each client's OnDeviceOffline in Register. The IMEI must be a key in
        // CallDeviceDIC, or the indexer throws here on the thread that raised the event.
        Global.WriteLog("媒体监测", $"[{SC.IMEI}] 声卡离线，即将重启设备", null);
        CallDeviceDIC[SC.IMEI].Device.Status = "声卡掉线,即将重启";
        // The reboot and cleanup run on the pool so the event source is not held up. The reboot
        // command is sent without waiting for a reply. The device is then removed from PortDIC by
        // its Port, and only the call that wins TryRemove reaches DeleteDevice.
        Task.Run(() =>
        {
            SendDataAndNoResult(CallDeviceDIC[SC.IMEI].SP, SC.IMEI, CommandType.Reboot, null);
            if (PortDIC.TryRemove(CallDeviceDIC[SC.IMEI].Port, out CallDevice CCVD))
            {
                DeleteDevice(CCVD);
            }
        });
    }
}
