/*
 * Two endless background loops of the main window: one binds each serial-connected call module to
 * its own Windows capture and render endpoints, the other reports the modules to the cloud service
 * every 20 seconds. CheckSoundDeviceLoop walks CallDeviceDIC every two seconds. For a module whose
 * audio is not yet enabled, it either matches saved endpoint IDs or closes and reopens the
 * module's audio and takes the endpoints that appeared. Per-port attempt counters in
 * CheckingAudioCommPortNameDIC set the wait times and the point where it gives up, reboots the
 * module and calls DeleteDevice. SyncDeviceData posts a signed list of inserted devices, applies
 * the per-IMEI enable flags it gets back, and keeps a CloudStatus counter of consecutive failures
 * that disables every device once it falls to -45.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using ZalneRia.Datas;
using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.SIP;
using ZalneRia.Tools;
using ZalneRiaComm;
using ZalneRiaComm.Entitys;
using CommTools;
using HandyControl.Controls;
using HandyControl.Data;
using LiteDB;
using Newtonsoft.Json;
using NewLife.Threading;
using SIPSorcery.SIP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.ConstrainedExecution;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using MessageBox = HandyControl.Controls.MessageBox;
using Timer = System.Timers.Timer;

namespace ZalneRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// 检查设备声音驱动线程
        /// </summary>
        void CheckSoundDeviceLoop()
        {
            // Runs for the life of the thread: one pass over all devices, then a two-second pause,
            // with no exit condition.
            while (true)
            {
                // Nothing is scanned until the software is authorised; it polls the flag once per
                // second.
                if (!Global.IsAuthed) { Thread.Sleep(1000); continue; }
                try
                {
                    // An exception thrown for one device inside the per-device try is caught
                    // there, but one raised elsewhere in the pass ends the pass and is caught by
                    // the outer handler.
                    foreach (CallDevice item in CallDeviceDIC.Values)
                    {
                        #region 【设备串口在线】
                        // Online branch: the module has a port name and its serial port is open. A
                        // port that exists but is closed falls to the offline branch below.
                        if (string.IsNullOrWhiteSpace(item.Port) == false && item.SP != null && item.SP.IsOpen)
                        {
                            #region 【设备读取声音设备】
                            // Only modules with a known IMEI whose audio is still off are scanned,
                            // so once IsEnableAudio becomes true the module is skipped on later
                            // passes.
                            if (string.IsNullOrWhiteSpace(item.Device.IMEI) == false && item.Device.IsEnableAudio == false)
                            {
                                try
                                {
                                    // The next test picks the fast path only when saving USB port
                                    // info is switched on and both saved endpoint IDs are present;
                                    // otherwise the module goes through normal recognition by
                                    // closing and reopening its audio.
                                    item.IsMediaInterrupted = false;
                                    //设备手动声音检索
                                    if (Global.UIM.SC.IsSaveUsbPortInfo && string.IsNullOrWhiteSpace(item.Device.AudioDeviceID) == false && string.IsNullOrWhiteSpace(item.Device.MicDeviceID) == false)
                                    {
                                        // The attempt count is shown only when above zero: with no
                                        // counter or a count of 0 the suffix is empty, with a
                                        // count of 3 it is " 3".
                                        item.Device.Status = $"读取语音通道中 {(CheckingAudioCommPortNameDIC.ContainsKey(item.Port) && CheckingAudioCommPortNameDIC[item.Port] > 0 ? (object)CheckingAudioCommPortNameDIC[item.Port] : "")}";
                                        Global.WriteLog("CheckSoundDevice", $"Read " + item.Device.IMEI + " Sounds Device", Brushes.Gray);
                                        // Asks the module for its stored connection info without
                                        // waiting for a reply; nothing in this method reads an
                                        // answer.
                                        SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.Setup, new SetupData() { ST = SetupType.Select, Key = nameof(DeviceSetupKeys.DeviceConnectInfo) });
                                        //快速检索失败记录
                                        if (CheckingAudioCommPortNameDIC.ContainsKey(item.Port))
                                        {
                                            // Fast-path give-up. The first pass only creates the
                                            // counter at 0, and each failed match adds one, so
                                            // after five failed matches the count is 5 and the
                                            // next pass lands here. Clearing both IDs means the
                                            // fast-path test no longer holds for this device.
                                            if (CheckingAudioCommPortNameDIC[item.Port] >= 5)
                                            {
                                                //清空声卡编号
                                                item.Device.AudioDeviceID = null;
                                                item.Device.MicDeviceID = null;
                                                item.Device.Status = $"快速扫描转普通识别";
                                                CheckingAudioCommPortNameDIC.Remove(item.Port);
                                                //发送重启
                                                SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.Reboot, null);
                                                DeleteDevice(item);
                                            }
                                            else
                                            {
                                                // Gives the system a second after the query before
                                                // the endpoints are listed.
                                                Thread.Sleep(1000);
                                                //遍历目前声卡
                                                foreach (var endpoint in Global.AudioCardEnumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active))
                                                {
                                                    // An endpoint is taken only when both its ID and its
                                                    // direction match the saved values, so a saved
                                                    // speaker ID can never be bound as a microphone.
                                                    string DeviceName = endpoint.FriendlyName;
                                                    if (item.Device.MicDeviceID == endpoint.ID && endpoint.DataFlow == NAudio.CoreAudioApi.DataFlow.Capture)
                                                    {
                                                        // Fast-path microphone level: the configured Windows
                                                        // 7 value on Windows 7, otherwise 0.15 (normal
                                                        // recognition uses 0.35).
                                                        endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = Global.IsWindows7 ? Global.UIM.SC.Windows7MicVolume : 0.15F;
                                                        item.Device.MicDevice = DeviceName;
                                                        item.InDevice = endpoint;
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"Sounds Device {endpoint.ID} {DeviceName} Is Matched", Brushes.Gray);
                                                    }
                                                    else if (item.Device.AudioDeviceID == endpoint.ID && endpoint.DataFlow == NAudio.CoreAudioApi.DataFlow.Render)
                                                    {
                                                        // Speaker level is 0.25 on Windows 7 and 0.65
                                                        // elsewhere, the same as in normal recognition.
                                                        endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = Global.IsWindows7 ? 0.25F : 0.65F;
                                                        item.Device.AudioDevice = DeviceName;
                                                        item.OutDevice = endpoint;
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"Sounds Device {endpoint.ID} {DeviceName} Is Matched", Brushes.Gray);
                                                    }
                                                    else
                                                    {
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"Sounds Device {endpoint.ID} {DeviceName} Is Skiped", Brushes.Gray);
                                                    }
                                                }
                                                Global.WriteLog("CheckSoundDevice Read " + item.Device.IMEI, "Speaker " + item.Device.AudioDevice, Brushes.Gray);
                                                Global.WriteLog("CheckSoundDevice Read " + item.Device.IMEI, "Mic " + item.Device.MicDevice, Brushes.Gray);
                                                // Both names must be found in this pass. On failure
                                                // they are cleared below, so a half match is never
                                                // carried into the next pass.
                                                if (!string.IsNullOrEmpty(item.Device.MicDevice) && !string.IsNullOrEmpty(item.Device.AudioDevice))
                                                {
                                                    item.Device.Status = "语音通道读取完成";
                                                    item.Device.IsEnableAudio = true;
                                                    // Dropping the counter lets any later scan of this
                                                    // port start again from zero.
                                                    CheckingAudioCommPortNameDIC.Remove(item.Port);
                                                }
                                                else
                                                {
                                                    // The key is known to exist here because this branch
                                                    // is inside the ContainsKey test.
                                                    CheckingAudioCommPortNameDIC[item.Port]++;
                                                    item.Device.Status = $"第{(CheckingAudioCommPortNameDIC.ContainsKey(item.Port) && CheckingAudioCommPortNameDIC[item.Port] > 0 ? (object)CheckingAudioCommPortNameDIC[item.Port] : "")}次扫描语音通道";
                                                    item.Device.AudioDevice = null;
                                                    item.Device.MicDevice = null;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // First fast-path pass for this port only registers a
                                            // counter of 0 after half a second; matching starts on
                                            // the next pass, about two seconds later.
                                            Thread.Sleep(500);
                                            CheckingAudioCommPortNameDIC.Add(item.Port, 0);
                                        }
                                    }
                                    else
                                    {
                                        // This flag is raised while one module's audio is closed
                                        // and reopened, so other code can tell that endpoint
                                        // changes are expected. It is cleared on every way out of the
                                        // block, including an exception.
                                        IsCheckingAudioControlPort = true;
                                        // Normal recognition starts here. The status shows the
                                        // attempt count in the same way as the fast path.
                                        item.Device.Status = $"初始化语音通道 {(CheckingAudioCommPortNameDIC.ContainsKey(item.Port) && CheckingAudioCommPortNameDIC[item.Port] > 0 ? (object)CheckingAudioCommPortNameDIC[item.Port] : "")}";
                                        Global.WriteLog("CheckSoundDevice", $"Check " + item.Device.IMEI + " Sounds Device", Brushes.Gray);
                                        // The module's audio is closed first, so the endpoint
                                        // snapshot taken afterwards does not contain the module's
                                        // own endpoints and they can later be told apart as new.
                                        SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.DeviceControl, new ControlData() { DT = DeviceType.Audio, CT = ControlType.Close });
                                        //延迟等待模块和系统响应
                                        if (CheckingAudioCommPortNameDIC.ContainsKey(item.Port))
                                        {
                                            // The wait grows with failed attempts: 2500 ms at
                                            // count 0, 5000 ms at count 1, 7500 ms at count 2. A
                                            // port seen for the first time waits 2000 ms and gets
                                            // a counter of 0.
                                            Thread.Sleep(2500 + (CheckingAudioCommPortNameDIC[item.Port] * 2500));
                                        }
                                        else
                                        {
                                            Thread.Sleep(2000);
                                            CheckingAudioCommPortNameDIC.Add(item.Port, 0);
                                        }
                                        // Current default playback and capture devices are kept so
                                        // they can be set again once the module's endpoints have
                                        // been added.
                                        var CurDefPlayback = CAC?.DefaultPlaybackDevice;
                                        var CurDefCapture = CAC?.DefaultCaptureDevice;
                                        // IDs of all active endpoints before the module's audio is
                                        // reopened; anything not in this list is treated as
                                        // belonging to this module.
                                        var OldMMDeviceIDList = Global.AudioCardEnumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active).Select(J => J.ID).ToList();
                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, Environment.NewLine + "Old Audio Device:" + string.Join(Environment.NewLine + "Old Audio Device:", OldMMDeviceIDList), Brushes.Gray);
                                        // The port may have closed during the wait. In that case
                                        // the flag is cleared and the device is left for a later
                                        // pass, with its counter unchanged.
                                        if (string.IsNullOrWhiteSpace(item.Port) == false && item.SP != null && item.SP.IsOpen)
                                        {
                                            SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.DeviceControl, new ControlData() { DT = DeviceType.Audio, CT = ControlType.Open });
                                        }
                                        else
                                        {
                                            IsCheckingAudioControlPort = false;
                                            continue;
                                        }
                                        //延迟3秒模块和系统响应
                                        Thread.Sleep(SendBaseTimeout + CheckingAudioCommPortNameDIC[item.Port] * 2000);
                                        // The line above waited SendBaseTimeout plus 2000 ms per
                                        // earlier failed attempt before the first listing.
                                        item.Device.Status = $"语音通道识别中[1]";
                                        var activeEndpoints = Global.AudioCardEnumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active);
                                        // The log text always shows check 1, because the
                                        // interpolated value is the constant 1.
                                        Global.WriteLog("CheckSoundDevice Check " + item.Device.IMEI, $" check {1}", Brushes.Gray);
                                        // Expects exactly two new endpoints, one capture and one
                                        // render. With i = 0 and i = 1 it waits SendBaseTimeout
                                        // plus 0 or 1500 ms, lists again and loops. At i = 2 it
                                        // waits plus 3000 ms, lists once more and stops without
                                        // comparing the count. It also stops early when the module
                                        // is no longer inserted or its port is closed.
                                        for (int i = 0; i <= 2; i++)
                                        {
                                            if (OldMMDeviceIDList.Count + 2 == activeEndpoints.Count)
                                            {
                                                break;
                                            }
                                            else
                                            {
                                                Thread.Sleep(SendBaseTimeout + i * 1500);
                                                activeEndpoints = Global.AudioCardEnumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.All, NAudio.CoreAudioApi.DeviceState.Active);
                                                item.Device.Status = $"语音通道识别中[{i + 2}]";
                                                Global.WriteLog("CheckSoundDevice Check " + item.Device.IMEI, $" check {(i + 2)}", Brushes.Gray);
                                                if (i >= 2)
                                                {
                                                    break;
                                                }
                                                if (item.Device.IsInserted == false)
                                                {
                                                    break;
                                                }
                                                if (item.SP == null || item.SP.IsOpen == false)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        // The flag is cleared once the listing is done, before the
                                        // new endpoints are assigned.
                                        IsCheckingAudioControlPort = false;
                                        if (activeEndpoints != null && activeEndpoints.Count() > 0)
                                        {
                                            foreach (var endpoint in activeEndpoints)
                                            {
                                                string DeviceName = endpoint.FriendlyName;
                                                // Only endpoints missing from the earlier snapshot
                                                // are considered; with two or more new endpoints of
                                                // one direction, the last one listed wins.
                                                if (!OldMMDeviceIDList.Contains(endpoint.ID))
                                                {
                                                    //检查声卡编号是否有重复
                                                    var SameDevice = CallDeviceDIC.Values.Where(J => J.Device.MicDevice == DeviceName || J.Device.AudioDevice == DeviceName).ToList();
                                                    // The friendly name is compared with the names held
                                                    // by every device in CallDeviceDIC, this one
                                                    // included. A clash resets, reboots and deletes this
                                                    // module and every module that shares the name.
                                                    if (SameDevice != null && SameDevice.Count() > 0)
                                                    {
                                                        item.Device.IsEnableAudio = false;
                                                        item.Device.MicDevice = null;
                                                        item.Device.AudioDevice = null;
                                                        item.Device.MicDeviceID = null;
                                                        item.Device.AudioDeviceID = null;
                                                        item.InDevice = null;
                                                        item.OutDevice = null;
                                                        item.Device.Status = $"声卡编号重复！";
                                                        CheckingAudioCommPortNameDIC.Remove(item.Port);
                                                        SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.Reboot, null);
                                                        DeleteDevice(item);
                                                        foreach (CallDevice? sameItem in SameDevice)
                                                        {
                                                            sameItem.Device.IsEnableAudio = false;
                                                            sameItem.Device.MicDevice = null;
                                                            sameItem.Device.AudioDevice = null;
                                                            sameItem.Device.MicDeviceID = null;
                                                            sameItem.Device.AudioDeviceID = null;
                                                            sameItem.InDevice = null;
                                                            sameItem.OutDevice = null;
                                                            sameItem.Device.Status = $"声卡编号重复！";
                                                            CheckingAudioCommPortNameDIC.Remove(sameItem.Port);
                                                            SendDataAndNoResult(sameItem.SP, sameItem.Device.IMEI, CommandType.Reboot, null);
                                                            DeleteDevice(sameItem);
                                                        }
                                                        // This leaves the endpoint loop. The counter of this
                                                        // port is gone, so the run is not counted as a
                                                        // failed attempt; the defaults are still restored.
                                                        break;
                                                    }
                                                    else if (endpoint.DataFlow == NAudio.CoreAudioApi.DataFlow.Capture)
                                                    {
                                                        // Normal-recognition microphone level: the
                                                        // configured value on Windows 7, otherwise 0.35.
                                                        endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = Global.IsWindows7 ? Global.UIM.SC.Windows7MicVolume : 0.35F;
                                                        item.Device.MicDevice = DeviceName;
                                                        item.InDevice = endpoint;
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"New Sounds Device {endpoint.ID} {DeviceName} Is Matched", Brushes.Gray);
                                                    }
                                                    else if (endpoint.DataFlow == NAudio.CoreAudioApi.DataFlow.Render)
                                                    {
                                                        // New render endpoint becomes the module's speaker,
                                                        // at 0.25 on Windows 7 and 0.65 elsewhere.
                                                        endpoint.AudioEndpointVolume.MasterVolumeLevelScalar = Global.IsWindows7 ? 0.25F : 0.65F;
                                                        item.Device.AudioDevice = DeviceName;
                                                        item.OutDevice = endpoint;
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"New Sounds Device {endpoint.ID} {DeviceName} Is Matched", Brushes.Gray);
                                                    }
                                                    else
                                                    {
                                                        Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"New Sounds Device {endpoint.ID} {DeviceName} Is Not Match", Brushes.Gray);
                                                    }
                                                }
                                                else
                                                {
                                                    // Endpoints that existed before the audio was
                                                    // reopened are only logged.
                                                    Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, $"Old Sounds Device " + endpoint.ID + " " + DeviceName, Brushes.Gray);
                                                }
                                            }

                                            Global.WriteLog("CheckSoundDevice Check " + item.Device.IMEI, "Speaker " + item.Device.AudioDevice, Brushes.Gray);
                                            Global.WriteLog("CheckSoundDevice Check " + item.Device.IMEI, "Mic " + item.Device.MicDevice, Brushes.Gray);
                                            // Success needs both a microphone and a speaker. The
                                            // endpoint IDs are then stored on the device, which is
                                            // what the fast-path test looks for.
                                            if (!string.IsNullOrEmpty(item.Device.MicDevice) && !string.IsNullOrEmpty(item.Device.AudioDevice))
                                            {
                                                item.Device.Status = "语音通道识别完成";
                                                item.Device.IsEnableAudio = true;
                                                CheckingAudioCommPortNameDIC.Remove(item.Port);
                                                item.Device.MicDeviceID = item.InDevice.ID;
                                                item.Device.AudioDeviceID = item.OutDevice.ID;
                                                // The stored time is UTC shifted by
                                                // Global.DateTimeZoneOffset seconds.
                                                item.Device.UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                                                // Writes the port and both endpoint IDs back to the
                                                // module and waits for the result, unlike the
                                                // fire-and-forget commands used elsewhere in this
                                                // loop.
                                                SendDataAndWaitResult(item.SP, CommandType.Setup, new SetupData { ST = SetupType.Update, Key = nameof(DeviceSetupKeys.DeviceConnectInfo), Value = new Setup_DeviceConnectInfo { LastComPort = item.Port, LastMicDevice = item.InDevice.ID, LastAudioDevice = item.OutDevice.ID } }, true);
                                            }
                                            else if (CheckingAudioCommPortNameDIC.ContainsKey(item.Port))
                                            {
                                                CheckingAudioCommPortNameDIC[item.Port]++;
                                                item.Device.Status = $"第{(CheckingAudioCommPortNameDIC.ContainsKey(item.Port) && CheckingAudioCommPortNameDIC[item.Port] > 0 ? (object)CheckingAudioCommPortNameDIC[item.Port] : "")}次普通识别：NO";
                                                item.Device.AudioDevice = null;
                                                item.Device.MicDevice = null;
                                                // The first run starts at 0 and each failure adds
                                                // one, so the module is rebooted and deleted after
                                                // its eleventh failed run, when the count reaches
                                                // 11.
                                                if (CheckingAudioCommPortNameDIC[item.Port] > 10)
                                                {
                                                    CheckingAudioCommPortNameDIC.Remove(item.Port);
                                                    SendDataAndNoResult(item.SP, item.Device.IMEI, CommandType.Reboot, null);
                                                    DeleteDevice(item);
                                                }
                                            }
                                        }
                                        // The saved defaults are set again for both the normal and
                                        // the communications role, including after a
                                        // duplicate-name reset, because that reset only leaves the
                                        // endpoint loop.
                                        if (CurDefPlayback != null)
                                        {
                                            CurDefPlayback.SetAsDefault();
                                            CurDefPlayback.SetAsDefaultCommunications();
                                        }
                                        if (CurDefCapture != null)
                                        {
                                            CurDefCapture.SetAsDefault();
                                            CurDefCapture.SetAsDefaultCommunications();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure for one module is logged and the loop goes on with
                                    // the next module. The scan flag is cleared, as the inline
                                    // comment above says.
                                    Global.WriteLog("CheckSoundDevice " + item.Device.IMEI, ex.ToString(), Brushes.Red);
                                    IsCheckingAudioControlPort = false;
                                }
                            }
                            #endregion
                        }
                        #endregion
                        #region 【设备串口掉线】
                        else if (string.IsNullOrWhiteSpace(item.Port) == false && item.SP != null && item.SP.IsOpen == false)
                        {
                            // 从字典中移除
                            Global.WriteLog("CheckSoundDevice ERROR", $"【{item.Device.IMEI}】设备已掉线，移除设备中", Brushes.Red);
                            // Offline branch: the port is known but closed. The module is deleted,
                            // its SIP account is removed and its SC reference is cleared.
                            DeleteDevice(item);
                            // 尝试自动重新连接
                            item.Device.Status = $"设备已掉线，重新读取中";
                            Global.WriteLog("CheckSoundDevice ERROR", $"【{item.Device.IMEI}】设备已掉线，重新读取中", Brushes.Red);
                            // MainCore.RemoveAccount is passed the current SC before it is set to
                            // null, so it must run first.
                            MainCore.RemoveAccount(item.SC);
                            item.SC = null;
                            //重新检查设备注册状态
                            if (!DeviceIsReCheck.ContainsKey(item.Device.IMEI))
                            {
                                // The IMEI is recorded before CheckDevice is called, so a re-check
                                // is started only once per IMEI while the key stays in
                                // DeviceIsReCheck.
                                DeviceIsReCheck.TryAdd(item.Device.IMEI, false);
                                CheckDevice(true, item.Device.IMEI);
                            }
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    // Any failure outside the per-device handler ends the current pass. The
                    // two-second pause and the next pass still follow.
                    Global.WriteLog("CheckSoundDevice ERROR", ex.ToString(), Brushes.Red);
                }
                Thread.Sleep(2000);
            }
        }
        /// <summary>
        /// 设备数据上报
        /// </summary>
        async Task SyncDeviceData()
        {
            // One report cycle every 20 seconds. The pauses use Thread.Sleep, which blocks the
            // thread the method runs on.
            while (true)
            {
                // The same authorisation gate as the sound loop, polled once a second.
                if (!Global.IsAuthed) { Thread.Sleep(1000); continue; }
                #region 远程通知设备运行状态
                try
                {
                    // A deferred LINQ query: it is evaluated again when the account loop below
                    // enumerates it, so that loop sees the dictionary as it is at that moment.
                    var deviceList = (from J in CallDeviceDIC.Values where J.Device != null && J.Device.IMEI != null && J.Device.IsInserted select J);
                    List<DeviceInfo> deviceInfos = new List<DeviceInfo>();
                    foreach (var item in deviceList)
                    {
                        // Each entry carries the shared AuthKey and the local IP addresses joined
                        // with ';'.
                        deviceInfos.Add(new DeviceInfo
                        {
                            IMEI = item.Device.IMEI,
                            SN = item.Device.SN,
                            IsPowerOn = item.Device.IsInserted,
                            Model = item.Device.Model,
                            FirmwareVersion = item.Device.FirmwareVersion,
                            CoreModel = item.Device.CoreModel,
                            CoreVersion = item.Device.CoreVersion,
                            ICCID = item.Device.ICCID,
                            IMSI = item.Device.IMSI,
                            SoftAuthKey = Global.AuthKey,
                            IP = string.Join(';', LocalIps)
                        });
                    }
                    // Only posts when at least one inserted device exists. With none, the cloud
                    // link is marked healthy (CloudStatus 1) without a request.
                    if (deviceInfos.Count > 0)
                    {
                        // The Sign header is computed from AuthKey, the timestamp text and the
                        // JSON body concatenated in that order, keyed with Global.AI.SC. The
                        // server has to rebuild the same string from the headers and body to check
                        // it.
                        var timestamp = StringHelper.GetUnixTimestamp();
                        string timestampText = timestamp.ToString();
                        string body = JsonConvert.SerializeObject(deviceInfos);
                        var httpcontent = new StringContent(body);
                        httpcontent.Headers.Add("AuthKey", Global.AuthKey);
                        httpcontent.Headers.Add("Timestamp", timestampText);
                        string sign = EncryptTools.GetHMACSHA1Code(Global.AuthKey + timestampText + body, Global.AI.SC);
                        httpcontent.Headers.Add("Sign", sign);
                        httpcontent.Headers.Add("SC", Global.AI.SC);
                        // Any status other than 200 counts as a failure.
                        // ReadAsStringAsync().Result below blocks until the body has been read.
                        var response = await Global.HC.PostAsync(Global.AuthHost + "v1/Device/ActiveDevice", httpcontent);
                        if (response.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            var result = JsonConvert.DeserializeObject<ApiResult>(response.Content.ReadAsStringAsync().Result);
                            // Code 0 means success. Data is read as a map from IMEI to enabled
                            // flag, and keys not present in CallDeviceDIC are ignored.
                            if (result.Code == 0)
                            {
                                var deviceReList = JsonConvert.DeserializeObject<Dictionary<string, bool>>(result.Data.ToString());
                                foreach (var item in deviceReList)
                                {
                                    if (CallDeviceDIC.ContainsKey(item.Key))
                                    {
                                        CallDeviceDIC[item.Key].Device.IsEnable = item.Value;
                                    }
                                }
                                // CloudStatus 1 means the last report worked. Each failure after
                                // success sets it to 0, and further failures subtract one, so
                                // after n consecutive failures it is 1 - n.
                                Global.UIM.DeviceDT.CloudStatus = 1;
                            }
                            else
                            {
                                Global.WriteLog("Device Report", result.Message);
                                // The same failure counting as for a bad HTTP status: a first
                                // failure drops from 1 to 0, and later ones go to -1, -2 and so
                                // on.
                                if (Global.UIM.DeviceDT.CloudStatus > 0)
                                {
                                    Global.UIM.DeviceDT.CloudStatus = 0;
                                }
                                else
                                {
                                    Global.UIM.DeviceDT.CloudStatus--;
                                }
                            }
                        }
                        else
                        {
                            Global.WriteLog("Device Report Error", response.ReasonPhrase);
                            if (Global.UIM.DeviceDT.CloudStatus > 0)
                            {
                                Global.UIM.DeviceDT.CloudStatus = 0;
                            }
                            else
                            {
                                Global.UIM.DeviceDT.CloudStatus--;
                            }
                        }
                        //云端拉取账户绑定
                        if (Global.UIM.SC.IsUseApi && !string.IsNullOrEmpty(Global.UIM.SC.GetSipUrl))
                        {
                            // Account pull runs only when the report request raised no exception
                            // and at least one device was listed. It asks only for modules that
                            // are inserted, have VoLTE and SIM ready, RSSI above 10 and audio
                            // enabled, with half a second between modules.
                            foreach (var item in deviceList)
                            {
                                if (item.Device.IsInserted && item.Device.IsVolteOK && item.Device.IsSimOK && item.Device.Rssi > 10 && item.Device.IsEnableAudio)
                                {
                                    GetDeviceAccountFromApi(item.Device);
                                    Thread.Sleep(500);
                                }
                            }
                        }
                    }
                    else
                    {
                        Global.UIM.DeviceDT.CloudStatus = 1;
                    }
                }
                catch (Exception ex)
                {
                    Global.WriteLog("Device Report Error", ex.Message);
                    // Exceptions, such as network errors, are counted exactly like rejected
                    // reports.
                    if (Global.UIM.DeviceDT.CloudStatus > 0)
                    {
                        Global.UIM.DeviceDT.CloudStatus = 0;
                    }
                    else
                    {
                        Global.UIM.DeviceDT.CloudStatus--;
                    }
                }
                #endregion
                #region 【处理设备通话断开】
                try
                {
                    // -45 is reached after 46 consecutive failures, about 15 minutes at one cycle
                    // per 20 seconds. From then on every cycle disables all devices again.
                    if (Global.UIM.DeviceDT.CloudStatus <= -45)//长时间没连上云端停用所有设备
                    {
                        Parallel.ForEach(CallDeviceDIC, item =>
                        {
                            if (item.Value.Device != null)
                            {
                                item.Value.Device.IsEnable = false;
                                // The status text is set two seconds later by an unawaited
                                // continuation, so the loop does not wait for it.
                                Task.Delay(2000).ContinueWith(t => item.Value.Device.Status = "同步失败,无法连接网络");
                            }
                        });
                    }
                    if (Global.UIM.DeviceDT.CloudStatus <= 0)
                    {
                        // Shows (|CloudStatus| + 1) × 20: 20 after the first failure (status 0),
                        // 60 when the status is -2.
                        Global.UIM.DeviceDT.Tips = $"云中心连接已断开[{((Math.Abs(Global.UIM.DeviceDT.CloudStatus) + 1) * 20)}]";
                    }
                }
                catch (Exception ex)
                {
                    Global.WriteLog("Device Report Remove Account Error", ex.Message);
                }
                #endregion
                Thread.Sleep(20000);
            }
        }
    }
}
