/*
 * Supervises the call devices held in CallDeviceDIC from background loops that stay idle until
 * Global.IsAuthed is true. The main check loop runs a pass about every two seconds: it decides per
 * device whether it is usable, starts registration through Register or drops it through
 * MainCore.RemoveAccount, resets usage counters, publishes totals to Global.UIM.DeviceDT, and
 * calls CheckDevice when NeedCheckDeviceCount is positive. AutoDataSave starts two long-running
 * tasks, one saving recently changed device records and one forcing a USB rescan every thirty
 * seconds. StartHttpServer exposes one message-sending endpoint guarded by an API key, and
 * Window_Closing saves data and closes the serial ports in PortDIC once the user confirms.
 */
using HandyControl.Data;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NewLife;
using NewLife.Data;
using NewLife.Http;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using static System.Windows.Forms.LinkLabel;
using System.Xml.Linq;
using ZalneRiaComm.Entitys;
using ZalneRia.SIP;
using ZalneRia.Entitys;
using ZalneRia.Tools;
using ZalneRia.Enums;
using HandyControl.Controls;
using Newtonsoft.Json;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;

namespace ZalneRia
{
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Never returns while the loop runs normally, because the inner catch absorbs every
        /// exception from a pass. The outer catch is reached only by an exception thrown outside
        /// the inner try, such as an interrupt during the unauthenticated sleep. That exception
        /// ends the method after one log line.
        /// </summary>
        void DataCheckFunction()
        {
            try
            {

                while (true)
                {

                    // This sleep sits outside the inner try, so a ThreadInterruptedException
                    // raised here reaches the outer catch and stops the loop for good instead of
                    // skipping one pass.
                    if (!Global.IsAuthed)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    try
                    {
                        // Sets the pace of the loop: each pass waits two seconds, then adds 100 ms
                        // per device below. Ten devices give a cycle of at least three seconds.
                        Thread.Sleep(2000);

                        // Counts devices that fail the readiness test or are still registering. It
                        // feeds DeviceDT.NotOK and the Idle figure after the loop.
                        int NotOKNum = 0;

                        if (Global.UIM.IsDebug)
                        {
                            Global.WriteLog("DataCheck", "START");
                        }

                        // Timestamps in this file use UTC shifted by Global.DateTimeZoneOffset
                        // seconds. The same value is passed to CheckDeviceUsedMin, so the day and
                        // month boundaries follow that shifted clock.
                        LastMainLoopTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);

                        foreach (var J in CallDeviceDIC)
                        {
                            if (Global.UIM.IsDebug)
                            {
                                Global.WriteLog("DataCheck", $"Check[{J.Key}]");
                            }
                            // A device counts as ready only if every listed test passes: enabled,
                            // inserted, VoLTE ok, SIM ok, Rssi above 10, audio enabled, and both
                            // audio endpoints present and Active. An Rssi of 10 fails and 11
                            // passes.
                            if (!J.Value.Device.IsEnable || !J.Value.Device.IsInserted || !J.Value.Device.IsVolteOK || !J.Value.Device.IsSimOK || J.Value.Device.Rssi <= 10 || !J.Value.Device.IsEnableAudio ||
                                J.Value.InDevice == null || J.Value.InDevice.State != DeviceState.Active || J.Value.OutDevice == null || J.Value.OutDevice.State != DeviceState.Active)
                            {
                                //第一步大条件检查没通过
                                if (Global.UIM.IsDebug)
                                {
                                    Global.WriteLog("DataCheck", $"Check[{J.Key}] 设备未就绪");
                                }
                                NotOKNum++;
                                J.Value.IsUseable = false;
                                // Dropping the registration and nulling SC go together, because
                                // the registration block below treats a null SC as a request to
                                // register again. That block checks only the audio endpoints, so a
                                // device rejected here for a reason such as low Rssi still reaches
                                // Register in the same pass if both endpoints are Active.
                                if (J.Value.SC != null && J.Value.SC.Account != null)//设备未就绪，清除之前的注册
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 设备未就绪 -> 移除注册");
                                    }
                                    MainCore.RemoveAccount(J.Value.SC);
                                    J.Value.SC = null;
                                }
                            }
                            else
                            {
                                //设备已就绪
                                if (J.Value.Device.IsRegster && !J.Value.Device.IsRegstered)//注册中
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 设备已就绪，注册中");
                                    }
                                    NotOKNum++;
                                    J.Value.IsUseable = false;
                                }
                                else
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 设备已注册");
                                    }
                                    // A device that reports status late is treated as offline. For
                                    // example, a last report at 10:00:00 checked at 10:00:36 gives
                                    // 10:00:35 < 10:00:36, so the device is dropped. A null
                                    // LastreportTime skips this test and leaves the device usable.
                                    if (J.Value.LastreportTime != null && J.Value.LastreportTime.Value.AddSeconds(35) < DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset))//掉线
                                    {
                                        //如果距离上次设备信息(上报在线状态时会顺便更新在线时间->lastreportTime变量)已经超过35秒
                                        J.Value.IsUseable = false;
                                        J.Value.Device.Status = "设备超过35s无响应,重连中";
                                        Global.WriteLog("设备掉线 [" + J.Value.Device.IMEI + "]", "设备超过35s无响应，重试中。");
                                        // Removing the device and raising NeedCheckDeviceCount
                                        // makes the rescan step at the end of this pass call
                                        // CheckDevice, so the device can be found again.
                                        DeleteDevice(J.Value);//从设备清单移除该设备
                                        NeedCheckDeviceCount++;//重新搜索USB设备
                                        if (J.Value.SC != null && J.Value.SC.Account != null)//设备未就绪，清除之前的注册
                                        {
                                            if (Global.UIM.IsDebug)
                                            {
                                                Global.WriteLog("DataCheck", $"Check[{J.Key}] 设备已注册 -> 设备掉线 -> 移除注册");
                                            }
                                            MainCore.RemoveAccount(J.Value.SC);
                                            J.Value.SC = null;
                                        }
                                    }
                                    else
                                    {
                                        // IsUseable becomes true only in this branch: all
                                        // readiness tests passed, no registration is pending and
                                        // the last report is recent.
                                        J.Value.IsUseable = true;
                                    }
                                }
                            }

                            // This block runs whenever both audio endpoints are Active, whatever
                            // the readiness result above. It first rejects shared sound-card names
                            // and then decides whether to call Register.
                            if (J.Value.InDevice != null && J.Value.InDevice.State == DeviceState.Active
                                && J.Value.OutDevice != null && J.Value.OutDevice.State == DeviceState.Active)//声道已就绪：自检 && 注册
                            {
                                //检查MIC/SPK编号是否重复
                                var sameCardDevices = (from K in CallDeviceDIC.Values
                                          where J.Value != K && (K.Device?.MicDevice == J.Value.Device?.MicDevice || K.Device?.AudioDevice == J.Value.Device?.AudioDevice)
                                          select K).ToList();
                                // On a clash, this device and every device it clashes with lose
                                // their audio assignment. Each is sent a Reboot command and
                                // removed through DeleteDevice. The continue then skips this
                                // device's remaining checks and its 100 ms pause for the rest of
                                // this pass.
                                if (sameCardDevices?.Count() > 0)//重复
                                {
                                    J.Value.Device.Status = $"声卡编号重复！";
                                    J.Value.Device.IsEnableAudio = false;

                                    J.Value.Device.MicDevice = null;
                                    J.Value.Device.AudioDevice = null;

                                    J.Value.Device.MicDeviceID = null;
                                    J.Value.Device.AudioDeviceID = null;

                                    J.Value.InDevice = null;
                                    J.Value.OutDevice = null;

                                    SendDataAndNoResult(J.Value.SP, J.Value.Device?.IMEI, CommandType.Reboot, null);//掉线重启设备

                                    DeleteDevice(J.Value);
                                    Global.WriteLog("DataCheck", $"Check[{J.Value.Device.IMEI}] 声卡编号重复,已重启并重新识别");

                                    foreach (var vi in sameCardDevices)
                                    {//将相同的设备也重启

                                        vi.Device.Status = $"声卡编号重复！";
                                        vi.Device.IsEnableAudio = false;

                                        vi.Device.MicDevice = null;
                                        vi.Device.AudioDevice = null;

                                        vi.Device.MicDeviceID = null;
                                        vi.Device.AudioDeviceID = null;

                                        vi.InDevice = null;
                                        vi.OutDevice = null;

                                        SendDataAndNoResult(vi.SP, vi.Device?.IMEI, CommandType.Reboot, null);//掉线重启设备

                                        DeleteDevice(vi);
                                        Global.WriteLog("DataCheck", $"Check[{vi.Device.IMEI}] 声卡编号重复,已重启并重新识别");
                                    }

                                    continue;
                                }

                                //正常
                                if (Global.UIM.IsDebug)
                                {
                                    Global.WriteLog("DataCheck", $"Check[{J.Key}] 声卡就绪");
                                }
                                // Register is called when no SC is loaded, when NeedUpdateAccount
                                // is set, or when registration is still pending. Because of the
                                // last case, Register can be called again on every pass until
                                // IsRegstered turns true.
                                if (J.Value.SC == null //没有账号加载则开始注册
                                    || (J.Value.NeedUpdateAccount)//账号被中断并且開啟重新注冊則更新賬號
                                    || (J.Value.Device.IsRegster && !J.Value.Device.IsRegstered))//账号还没有启动注册任务或者没有注册成功则开始注册
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 启动注册");
                                    }
                                    Register(J.Value);
                                }
                            }

                            // Fires only when an endpoint still exists but is no longer Active. A
                            // null endpoint does not trigger it. It clears the stored mic and
                            // speaker names and IDs, so the device has to be matched to a sound
                            // card again.
                            if ((J.Value.InDevice != null && J.Value.InDevice.State != DeviceState.Active) ||
                                (J.Value.OutDevice != null && J.Value.OutDevice.State != DeviceState.Active)) //设备断开
                            {
                                if (Global.UIM.IsDebug)
                                {
                                    Global.WriteLog("DataCheck", $"Check[{J.Key}] 声卡掉线");
                                }
                                J.Value.Device.IsEnableAudio = false;

                                J.Value.Device.MicDevice = null;
                                J.Value.Device.AudioDevice = null;

                                J.Value.Device.MicDeviceID = null;
                                J.Value.Device.AudioDeviceID = null;

                                J.Value.InDevice = null;
                                J.Value.OutDevice = null;

                                if (J.Value.SC != null && J.Value.SC.Account != null)//设备掉线，清除之前的注册
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 声卡掉线 -> 移除注册");
                                    }
                                    MainCore.RemoveAccount(J.Value.SC);
                                    J.Value.SC = null;
                                }
                            }
                            // Runs before the limit test below, so that in a new month UsedMin is
                            // reset to zero before it is compared with MaxMin.
                            CheckDeviceUsedMin(J.Value, LastMainLoopTime);

                            // A MaxMin of zero or less means no limit. With MaxMin 1000, a UsedMin
                            // of 1000 or more removes the registration and sets the status, but
                            // IsUseable is not changed here.
                            if (J.Value.Device.MaxMin > 0 && J.Value.Device.UsedMin >= J.Value.Device.MaxMin)//到达最大时长
                            {
                                if (Global.UIM.IsDebug)
                                {
                                    Global.WriteLog("DataCheck", $"Check[{J.Key}] 已达最大分钟数");
                                }
                                if (J.Value.SC != null && J.Value.SC.Account != null)//达到阈值则清除之前的注册
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 已达最大分钟数 -> 移除注册");
                                    }
                                    MainCore.RemoveAccount(J.Value.SC);
                                    J.Value.SC = null;
                                }
                                J.Value.Device.Status = "已达最大分钟数";
                            }

                            // IsStoped makes this run once per device while pausing is on, and
                            // nothing in this method clears it. It is set even when no account is
                            // registered at that moment.
                            if (Global.UIM.PauseAllCall && !J.Value.IsStoped)
                            {
                                if (Global.UIM.IsDebug)
                                {
                                    Global.WriteLog("DataCheck", $"Check[{J.Key}] 已开启暂停呼叫");
                                }
                                if (J.Value.SC != null && J.Value.SC.Account != null)
                                {
                                    if (Global.UIM.IsDebug)
                                    {
                                        Global.WriteLog("DataCheck", $"Check[{J.Key}] 已开启暂停呼叫 -> 已注册");
                                    }
                                    // The wait runs on a separate task so the check loop is not
                                    // blocked. The account is removed only after IsCallActive goes
                                    // false, polled every 100 ms, so a call in progress ends
                                    // normally.
                                    _ = Task.Run(() =>
                                    {
                                        if (Global.UIM.IsDebug)
                                        {
                                            Global.WriteLog("DataCheck", $"Check[{J.Key}] 已开启暂停呼叫 -> 已注册 -> 是否正在通话{J.Value.SC?.IsCallActive}");
                                        }
                                        while (J.Value.SC?.IsCallActive == true)
                                        {
                                            Thread.Sleep(100);
                                        }
                                        if (Global.UIM.IsDebug)
                                        {
                                            Global.WriteLog("DataCheck", $"Check[{J.Key}] 已开启暂停呼叫 -> 已注册 -> 是否正在通话{J.Value.SC?.IsCallActive}"
                                                + $" -> 移除注册");
                                        }
                                        MainCore.RemoveAccount(J.Value.SC);
                                        J.Value.SC = null;

                                        J.Value.Device.Status = "已暂停新呼叫";
                                    });
                                }
                                J.Value.IsStoped = true;
                            }

                            // Two or more interrupted media call IDs on the current SC drop the
                            // registration and mark the device with IsMediaInterrupted and an
                            // error status.
                            if (J.Value.SC != null && J.Value.SC.MediaInterruptedCallId.Count >= 2)// 通话异常
                            {
                                MainCore.RemoveAccount(J.Value.SC);
                                J.Value.SC = null;

                                J.Value.IsMediaInterrupted = true;
                                J.Value.Device.Status = "声卡数据异常，请重启后再试";
                            }

                            if (Global.UIM.IsDebug)
                            {
                                Global.WriteLog("DataCheck", $"Check[{J.Key}] 其他检测");
                            }
                            //次日重置通联统计
                            if (!J.Value.Device.LastCallTime.HasValue
                                || J.Value.Device.LastCallTime.Value.Date < DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset).Date)
                            {
                                J.Value.Device.AnsCount = 0;
                                J.Value.Device.CallCount = 0;
                                J.Value.Device.AnsRate = 0;
                            }

                            // Copies the device's SIM state and IMEI onto the SimCardDIC entry
                            // keyed by its ICCID, but only when that entry already exists.
                            if (!string.IsNullOrEmpty(J.Value.Device.ICCID) && SimCardDIC.ContainsKey(J.Value.Device.ICCID))
                            {
                                SimCardDIC[J.Value.Device.ICCID].IsInserted = J.Value.Device.IsSimOK;
                                SimCardDIC[J.Value.Device.ICCID].IMEI = J.Value.Device.IMEI;
                            }

                            if (Global.UIM.IsDebug)
                            {
                                Global.WriteLog("DataCheck", $"Check[{J.Key}] 其他检测 -> 结束");
                            }

                            // Spaces out the per-device checks by 100 ms.
                            Thread.Sleep(100);
                        }

                        // These totals are computed after the loop, so they reflect changes made
                        // during this pass, including devices removed by DeleteDevice.
                        Global.UIM.DeviceDT.Count = CallDeviceDIC.Count;
                        Global.UIM.DeviceDT.Inserted = CallDeviceDIC.Where(J => J.Value.Device.IsInserted)?.Count() ?? 0;
                        Global.UIM.DeviceDT.Enabled = CallDeviceDIC.Where(J => J.Value.Device.IsEnable)?.Count() ?? 0;
                        Global.UIM.DeviceDT.Calling = CallDeviceDIC.Where(J => !string.IsNullOrWhiteSpace(J.Value.Device.Callee))?.Count() ?? 0;
                        Global.UIM.DeviceDT.NotOK = NotOKNum;
                        // Idle is what remains after calling and not-OK devices. For example, 10
                        // devices with 3 calling and 2 not OK give 5 idle.
                        Global.UIM.DeviceDT.Idle = Global.UIM.DeviceDT.Count - Global.UIM.DeviceDT.Calling - Global.UIM.DeviceDT.NotOK;
                        Global.UIM.DeviceDT.ThreadCount = ThreadPool.ThreadCount;

                        //检查连接中的设备，连接超12秒则删除
                        if (Global.UIM.IsDebug)
                        {
                            Global.WriteLog("DataCheck", $"设备检测结束，检查连接中的设备列表:{CheckingDeviceDIC.Count}");
                        }
                        // Each CheckingDeviceDIC entry pairs a start time with a port. Entries
                        // started more than 12 seconds ago have their port closed if open,
                        // disposed and removed, so a stalled connection attempt does not stay in
                        // the list.
                        if (CheckingDeviceDIC.Count > 0)
                        {
                            foreach (string K in CheckingDeviceDIC.Keys)
                            {
                                if (CheckingDeviceDIC[K].Key.AddSeconds(12) < DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset))
                                {
                                    if (CheckingDeviceDIC[K].Value.IsOpen) { CheckingDeviceDIC[K].Value.Close(); }
                                    CheckingDeviceDIC[K].Value.TryDispose();
                                    CheckingDeviceDIC.Remove(K);
                                    Global.WriteLog("Device Check Removed For TimeOut 12s", K);
                                }
                            }
                        }

                        if (Global.UIM.IsDebug)
                        {
                            // Debug output only: logs how many entries WcDIC and WoDIC hold, and
                            // the count behind each key.
                            var micStates = SIPSorceryMedia.Windows.WindowsAudioEndPoint.WcDIC.Select(J => $"{J.Key},{J.Value.Count}").ToList();
                            Global.WriteLog("DataCheck", $"MIC状态：{SIPSorceryMedia.Windows.WindowsAudioEndPoint.WcDIC.Count}{Environment.NewLine}{String.Join(Environment.NewLine, micStates)}");

                            var speakerStates = SIPSorceryMedia.Windows.WindowsAudioEndPoint.WoDIC.Select(J => $"{J.Key},{J.Value.Count}").ToList();
                            Global.WriteLog("DataCheck", $"SPK状态：{SIPSorceryMedia.Windows.WindowsAudioEndPoint.WoDIC.Count}{Environment.NewLine}{String.Join(Environment.NewLine, speakerStates)}");
                        }

                        //重扫描设备
                        if (NeedCheckDeviceCount > 0 && !IsCheckingAudioControlPort)
                        {
                            Global.WriteLog("MainT", "设备扫描");
                            CheckDevice();
                        }
                        else if (Global.UIM.IsDebug)
                        {
                            Global.WriteLog("MainT", $"设备刷新次数：{NeedCheckDeviceCount}, 是否可扫描：{!IsCheckingAudioControlPort}");
                        }

                        if (Global.UIM.IsDebug)
                        {
                            Global.WriteLog("DataCheck", "END");
                        }
                    }
                    catch (ThreadInterruptedException)
                    {
                        Global.WriteLog("状态刷新异常", "已被守护进程中断");
                    }
                    catch (Exception E)
                    {
                        Global.UIM.DeviceDT.Tips = "状态刷新异常：" + E.Message;
                        Global.WriteLog("状态刷新异常", E.Message);
                    }
                }
            }
            catch (Exception E)
            {
                Global.WriteLog("MainT", "Stoped." + E.Message);
            }
        }

        /// <summary>
        /// The month check must run first. When the month changes, it saves TodayMin into
        /// YesterdayMin, zeroes UsedMin and TodayMin, and sets UsedMinTime to CurTime. The day
        /// check then sees the same date and does nothing, so YesterdayMin keeps the saved value
        /// instead of being overwritten with zero. A null UsedMinTime is handled by the first
        /// block.
        /// </summary>
        private static void CheckDeviceUsedMin(CallDevice Device, DateTimeOffset CurTime)
        {

            // Year and month are compared on the DateTimeOffset values as stored, so the boundary
            // follows the shifted clock used for CurTime.
            if (!Device.Device.UsedMinTime.HasValue || (Device.Device.UsedMinTime.Value.Year != CurTime.Year || Device.Device.UsedMinTime.Value.Month != CurTime.Month))
            {
                Global.WriteLog("DataCheck ", $"Check[{Device.Device.IMEI}] 重置当月分钟数统计");
                Device.Device.UsedMin = 0;
                Device.Device.YesterdayMin = Device.Device.TodayMin;
                Device.Device.TodayMin = 0;
                Device.Device.UsedMinTime = CurTime;
            }
            //判断设备日分钟数判断
            if (!Device.Device.UsedMinTime.HasValue || Device.Device.UsedMinTime.Value.Date != CurTime.Date)
            {
                Global.WriteLog("DataCheck ", $"Check[{Device.Device.IMEI}] 重置当日分钟数统计");
                Device.Device.YesterdayMin = Device.Device.TodayMin;
                Device.Device.TodayMin = 0;
                Device.Device.UsedMinTime = CurTime;
            }
        }



        /// <summary>
        /// 自动保存
        /// </summary>
        void AutoDataSave()
        {
            // Every two seconds, devices whose UpdateTime falls within the last ten seconds are
            // written with UpdateDatas. The ten-second window is wider than the loop delay, so a
            // change is usually saved on several passes. Nothing is saved while IsLoading is true.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (!Global.IsAuthed)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    try
                    {
                        if (!IsLoading)
                        {
                            // This cutoff uses the same offset clock as UpdateTime is compared
                            // against. A pass at T saves records updated after T minus 10 s.
                            DateTimeOffset CurTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset).AddSeconds(-10);

                            DbHelper.UpdateDatas(CallDeviceDIC.Where(J => J.Value.Device.UpdateTime > CurTime).Select(J => J.Value.Device).ToList());
                        }
                    }
                    catch (OutOfMemoryException)//数据被损坏
                    {
                        DbHelper.DropTable("SMS");
                        DbHelper.DropTable("ZalneRiaDevice");
                        try
                        {
                            System.IO.File.Delete(System.IO.Path.Combine(Global.LoadConfPath, "data.db"));
                        }
                        catch (Exception E)
                        {
                            Global.WriteLog("数据保存异常", "重置数据库失败" + E.Message);
                        }
                        //还原数据
                        DbHelper.SaveDatas(CallDeviceDIC.Values.ToList());
                    }
                    catch (Exception E)
                    {
                        Global.WriteLog("数据保存异常", E.Message);
                    }
                    Thread.Sleep(2000);
                }
            }, TaskCreationOptions.LongRunning);

            // Second long-running loop: it calls CheckDevice(true) once LastCheckUSBTime is more
            // than thirty seconds old and checks again every two seconds. Errors are logged and
            // the loop continues.
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    if (!Global.IsAuthed)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    try
                    {
                        if (LastCheckUSBTime.AddSeconds(30) < DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset))
                        {
                            CheckDevice(true);
                        }
                    }
                    catch (Exception E)
                    {
                        Global.WriteLog("定时扫描USB设备任务异常", E.Message);
                    }
                    Thread.Sleep(2000);
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Listens on Global.UIM.SC.HttpPort with the NewLife HttpServer. The only route is
        /// /api/msg/send, whose handler takes key, imei, phone and msg.
        /// </summary>
        private void StartHttpServer()
        {
            HttpServer httpServer = new HttpServer
            {
                Port = Global.UIM.SC.HttpPort,
                ServerName = "ZALNERIA-API-SERVER"
            };

            httpServer.Map("/api/msg/send", (string key, string imei, string phone, string msg) =>
            {
                // An empty configured HttpApiKey rejects every request, so the endpoint stays
                // closed until a key is set. The checks run in order, and the first failure is
                // returned with Code -1.
                if (string.IsNullOrEmpty(Global.UIM.SC.HttpApiKey) || key != Global.UIM.SC.HttpApiKey)
                {
                    return new ApiResult { Code = -1, Message = "接口密钥错误" };
                }
                if (string.IsNullOrWhiteSpace(imei))
                {
                    return new ApiResult { Code = -1, Message = "IMEI不能为空" };
                }
                if (string.IsNullOrWhiteSpace(phone))
                {
                    return new ApiResult { Code = -1, Message = "手机号不能为空" };
                }
                if (string.IsNullOrWhiteSpace(msg))
                {
                    return new ApiResult { Code = -1, Message = "消息内容不能为空" };
                }
                // The imei must be an existing CallDeviceDIC key. Unknown devices are rejected
                // before SendMsg is called.
                if (CallDeviceDIC.ContainsKey(imei))
                {
                    // Reading Result blocks the request until SendMsg completes, so the reply
                    // reflects that method's true or false outcome.
                    if (SendMsg(imei, phone, msg).Result)
                        return new ApiResult(data: "请求已提交");
                    else
                        return new ApiResult { Code = -1, Message = "发送失败" };
                }
                else
                {
                    return new ApiResult { Code = -1, Message = "设备不存在" };
                }
            });

            httpServer.Start();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Device data is saved before the confirmation prompt, so it is written even if the
            // user then cancels closing.
            DbHelper.UpdateDatas(Global.UIM.CDL.ToList());
            if (HandyControl.Controls.MessageBox.Show(new MessageBoxInfo()
            {
                Button = MessageBoxButton.YesNo,
                IconBrushKey = "AccentBrush",
                IconKey = "AskGeometry",
                DefaultResult = MessageBoxResult.Yes,
                Caption = "确定关闭？",
                Message = "确定关闭"
            }) == MessageBoxResult.Yes)
            {
                // Each port is closed and disposed inside its own try, so one failing port does
                // not stop the rest from being released.
                foreach (var SPC in PortDIC)
                {
                    try
                    {
                        if (SPC.Value.SP.IsOpen)
                        {
                            SPC.Value.SP.Close();
                        }
                        SPC.Value.SP.TryDispose();
                    }
                    catch (Exception) { }
                }
            }
            else
            {
                // Setting Cancel keeps the window open when the user answers No.
                e.Cancel = true;
            }
        }
    }
}
