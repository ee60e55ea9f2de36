/*
 * Handles one command frame from a serial-port device. The JSON envelope is parsed and the port is
 * tied to a device record. The command type then picks a handler, which usually decrypts the
 * payload with the device IMEI, acknowledges it with SendRepData, and updates device state, the
 * SIP call, the SMS queues or the database. Two maps carry state between frames: PortDIC, keyed by
 * port name, and CallDeviceDIC, keyed by IMEI. After a DeviceInfo frame both hold the same
 * CallDevice object, and the Call and Sms handlers require that IMEI entry. Exceptions are caught
 * at the end and logged with the IMEI found for the port.
 */
using AudioSwitcher.AudioApi.CoreAudio;
using ZalneRia;
using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.Tools;
using ZalneRiaComm.Entitys;
using CommTools;
using HandyControl.Controls;
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using ZalneRia.SIP;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using DirectionType = ZalneRiaComm.Enums.DirectionType;

namespace ZalneRia
{
/// <summary>
/// MainWindow.xaml 的交互逻辑
/// </summary>
public partial class MainWindow : HandyControl.Controls.Window
{
/// <summary>
/// Runs once per received frame. CmdID is echoed back in each acknowledgement, and CmdData is the
/// JSON envelope whose Data field carries an encrypted payload for most commands.
/// </summary>
private async Task ReadCmdDataAsync(SerialPort sp, string CmdID, string CmdData)
{
// The port name is read before the try block so the catch handlers can use it to look up the
// device IMEI.
string portName = sp.PortName;
#region READ DATA
try
{
// A frame that fails to parse, or has no command type, is dropped silently and gets no
// acknowledgement.
DeviceData? dd = JsonConvert.DeserializeObject<DeviceData>(CmdData);
if (dd == null || !dd.Cmd.HasValue)
{
return;
}
// Returning here means no other command is handled for this port until the device sends frames
// that carry an IMEI.
if (string.IsNullOrEmpty(dd.IMEI))
{
//如果IMEI为空，则发送通电指令初始化获取IMEI
SendPoweron(sp, dd.IMEI!);
return;
}
if (Global.UIM.IsDebug)
{
//Log Msg
this.OnReceiveMsg(dd);
}
// Overwritten on every frame, so it always holds the port this IMEI last reported on.
LastPortDIC[dd.IMEI] = sp;
// Any frame with an IMEI clears the retry counter kept for this port.
if (DeviceRetryCount.ContainsKey(portName))
{
DeviceRetryCount.Remove(portName);
}
// The first frame on a port creates a placeholder record that holds only the IMEI. A later
// DeviceInfo frame fills in this record or replaces it.
if (!PortDIC.ContainsKey(portName))
{
CallDevice device = new CallDevice()
{
Port = portName,
SP = sp,
Device = new ZalneRiaDevice()
{
IMEI = dd.IMEI
}
};
// The update delegate keeps the new object if another thread added the port in the meantime.
PortDIC.AddOrUpdate(portName, device, (key, value) =>
{
return device;
});
}
if (!string.IsNullOrEmpty(dd.IMEI) && CallDeviceDIC.ContainsKey(dd.IMEI))
{
// Stored as UTC shifted by Global.DateTimeZoneOffset seconds; for example, an offset of 3600 gives
// a value one hour ahead of UTC.
CallDeviceDIC[dd.IMEI].LastreportTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
}

switch (dd.Cmd)
{
case CommandType.DeviceStatus:
// If decryption or parsing throws here, no acknowledgement is sent and the general catch logs the
// frame.
var status = JsonConvert.DeserializeObject<DeviceStatus>(EncryptTools.AESDecrypt(dd.Data.ToString()!, Global.USBKey, dd.IMEI!));
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.DeviceStatus);
if (!string.IsNullOrEmpty(dd.IMEI) && PortDIC.ContainsKey(portName) && PortDIC[portName].Device != null)
{
PortDIC[portName].Device!.IsSimOK = status!.IsSimOK;
PortDIC[portName].Device!.IsVolteOK = status.IsVolteOK;
PortDIC[portName].Device!.Rssi = status.Rssi;
// When the SIM and VoLTE are fine but ICCID is empty, each report schedules another status request
// and increments ICCIDReloadCount. The report that finds the count above 15 (the 17th in a row)
// sends a reboot instead and resets the count.
if (PortDIC[portName].Device!.IsSimOK && PortDIC[portName].Device!.IsVolteOK)
{
if (string.IsNullOrWhiteSpace(PortDIC[portName].Device!.ICCID))
{
if (PortDIC[portName].ICCIDReloadCount > 15)
{
Global.WriteLog(dd.IMEI ?? "", " -> ICCID Is Empty , Reboot Device. " + portName);
if (!ICCID_RebootCount.ContainsKey(dd.IMEI))
{
ICCID_RebootCount.Add(dd.IMEI, 0);
}

ICCID_RebootCount[dd.IMEI]++;//重启设备累加

// ICCID_RebootCount goes 1, 2 … 6 across reboot cycles, so at most five reboots are sent. On the
// sixth the device is marked as given up and its counter entry is removed.
if (ICCID_RebootCount[dd.IMEI] > 5)
{
PortDIC[portName].Device!.Status = "读ICCID失败,重启>5次,已放弃获取";
PortDIC[portName].Device!.ICCID = "失败>5次，已放弃获取";
ICCID_RebootCount.Remove(dd.IMEI);
// ICCIDReloadCount is left above 15 here, so a further empty report starts a new reboot cycle with
// the counter back at 1.
break;
}
PortDIC[portName].Device!.Status = $"读取ICCID失败，重试中[{PortDIC[portName].ICCIDReloadCount + 1}]";
// The reboot is sent on a background task, so this handler does not wait for the device.
Task.Run(() =>
{
SendDataAndNoResult(sp, dd.IMEI, CommandType.Reboot, null);
});
PortDIC[portName].ICCIDReloadCount = 0;//重载次数置零
break;
}
PortDIC[portName].Device!.Status = $"读取ICCID失败，重试中[{PortDIC[portName].ICCIDReloadCount + 1}]";
Global.WriteLog(dd.IMEI ?? "", $" -> ICCID Is Empty , Reload. {PortDIC[portName].ICCIDReloadCount}" + portName);
// Fire-and-forget: the status request goes out after one second, while this handler returns at
// once.
_ = Task.Delay(1000).ContinueWith(_ => SendDataAndWaitResult(sp, CommandType.DeviceStatus, null, NeedRetry: true));//延时1秒发送数据获取状态并核验发送
PortDIC[portName].ICCIDReloadCount++;
break;
}
// Reached only when ICCID is present. Both retry counters are reset, so a later loss starts
// counting from zero.
PortDIC[portName].ICCIDReloadCount = 0;//重载次数置零
ICCID_RebootCount.Remove(dd.IMEI);//ICCID正常，ICCID读取失败的重启计数归零
}
}
break;
case CommandType.Call:
// Without a registered IMEI or port there is no SIP session to use, so the device is told the call
// failed.
if (string.IsNullOrEmpty(dd.IMEI) || !CallDeviceDIC.ContainsKey(dd.IMEI) || !PortDIC.ContainsKey(portName))
{
await SendDataAndWaitResult(sp, CommandType.Call, new CallData() { CS = CallStatus.Error }, NeedRetry: true);
return;
}
CallData? callData = JsonConvert.DeserializeObject<CallData>(EncryptTools.AESDecrypt(dd.Data.ToString()!, Global.USBKey, dd.IMEI!));
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.Call);
switch (callData!.CS)
{
case CallStatus.Trying:
if (callData.DT == DirectionType.呼出)
{
//收到号码，开始执行呼叫
if (CheckICCIDPhoneDic.ContainsKey(dd.IMEI))
{
// The first element of the tuple is kept and the dialled number is stored in the second. The
// device call is then hung up instead of placed.
CheckICCIDPhoneDic[dd.IMEI] = (CheckICCIDPhoneDic[dd.IMEI].Item1, callData.Phone!);
await SendDataAndWaitResult(PortDIC[portName].SP!, CommandType.Call, new CallData() { CS = CallStatus.Hangup }, NeedRetry: true);
return;
}
// An outgoing SIP call starts only when a session exists and its last status is NULL or
// DISCONNECTED. Any other state makes the device report an error.
if (CallDeviceDIC.ContainsKey(dd.IMEI) && CallDeviceDIC[dd.IMEI].SC != null && (CallDeviceDIC[dd.IMEI].SC!.LastCallStatus == SipCallStatus.NULL
||
CallDeviceDIC[dd.IMEI].SC!.LastCallStatus == SipCallStatus.DISCONNECTED))
{
// CallNumber returning false means the SIP call was not started, so the device is told to fail its
// side.
if (!await CallNumber(callData.Phone!, dd.IMEI))
{
await SendDataAndWaitResult(PortDIC[portName].SP!, CommandType.Call, new CallData() { CS = CallStatus.Error }, NeedRetry: true);
}
}
else
{
await SendDataAndWaitResult(PortDIC[portName].SP!, CommandType.Call, new CallData() { CS = CallStatus.Error }, NeedRetry: true);
}
}
break;
case CallStatus.Rinning://设备收到运营商呼叫，认为是主叫
if (callData.DT == DirectionType.呼入)
{
if (CallDeviceDIC.ContainsKey(dd.IMEI!) && CallDeviceDIC[dd.IMEI].SC != null)
{
// Accept is skipped while the SIP session is already CONNECTING, so a repeated Ringing frame does
// not accept twice. Its first argument is true when RinningType is 0, and the same setting chooses
// the logged progress text.
if ((CallDeviceDIC[dd.IMEI].SC?.LastCallStatus != SipCallStatus.CONNECTING))
{
await CallDeviceDIC[dd.IMEI].SC?.Accept(Global.UIM.SC.RinningType == 0, Global.UIM.SC.CodecNegotiateMode)!;
// The negotiated codec is copied to the device and, when a CDR exists, to the CDR as well.
CallDeviceDIC[dd.IMEI].Device!.MediaCodec = CallDeviceDIC[dd.IMEI].SC?.MediaCodec;

if (CallDeviceDIC[dd.IMEI].Cdr != null)
{
CallDeviceDIC[dd.IMEI].Cdr!.Codec = CallDeviceDIC[dd.IMEI].Device!.MediaCodec;
}
var progressText = Global.UIM.SC.RinningType == 0 ? "Ringing" : "SessionProgress(SDP)";
Task.Run(() =>
{
Global.WriteLog($"Device {dd.IMEI} ", $"[{CallDeviceDIC[dd.IMEI].Device!.Caller}] → [{CallDeviceDIC[dd.IMEI].Device!.Callee}] {progressText}！");
});
Global.WriteLog($"Device {dd.IMEI} ", $"[{CallDeviceDIC[dd.IMEI].Device!.Caller}] [{CallDeviceDIC[dd.IMEI].Device!.Callee}] Rinning！");
}
}
else
{
// With no SIP session for this IMEI, the device call is hung up and a power-on is sent so the
// device reports its identity again.
await SendDataAndWaitResult(PortDIC[portName].SP!, CommandType.Call, new CallData() { CS = CallStatus.Hangup }, NeedRetry: true);
SendPoweron(sp, dd.IMEI!);
}
}
break;
case CallStatus.Answer:
if (callData.DT == DirectionType.呼出)
{
//设备已摘机,设置状态
if (CallDeviceDIC.ContainsKey(dd.IMEI!))
{
CallDeviceDIC[dd.IMEI!].Device!.Status = $"通话中";
}
break;
}
else if (callData.DT == DirectionType.呼入)
{
//设备已摘机，接受SIP电话
Global.WriteLog($"Device {dd.IMEI} Device Answered", $"Phone[{callData.Phone}] DT[{CallDeviceDIC[dd.IMEI!].SC?.DT}] Callee[{CallDeviceDIC[dd.IMEI!].Cdr?.Callee}]!");
// Answer is skipped once the SIP call is CONFIRMED, so a repeated Answer frame is not answered
// twice.
if (CallDeviceDIC.ContainsKey(dd.IMEI!) && CallDeviceDIC[dd.IMEI!].SC != null && CallDeviceDIC[dd.IMEI!].SC!.LastCallStatus != SipCallStatus.CONFIRMED)
{
if (!await CallDeviceDIC[dd.IMEI!].SC?.Answer(Global.UIM.SC.CodecNegotiateMode)!)
{
Global.WriteLog($"Device {dd.IMEI}", $"SIP 应答出现异常，已挂断通话！Phone[{callData.Phone}] Callee[{CallDeviceDIC[dd.IMEI!].Cdr?.Callee}]", System.Windows.Media.Brushes.Red);
// The number to hang up falls back to the CDR callee when the frame carries no phone.
await HangupCall(dd.IMEI!, string.IsNullOrWhiteSpace(callData.Phone) ? CallDeviceDIC[dd.IMEI!].Cdr?.Callee! : callData.Phone);
break;
}
Global.WriteLog($"Device {dd.IMEI} SIP Answer OK", $"Phone[{callData.Phone}] Callee[{CallDeviceDIC[dd.IMEI!].Cdr?.Callee}]!");
}
break;
}
break;
case CallStatus.Hangup:
// The hangup number uses the frame's phone, or the CDR callee when that is blank.
if (CallDeviceDIC.ContainsKey(dd.IMEI) && CallDeviceDIC[dd.IMEI].SC != null)
{
Global.WriteLog($"开始调用 HangupCall {dd.IMEI}", $"Phone[{callData.Phone}] DT[{CallDeviceDIC[dd.IMEI].SC!.DT}] Callee[{CallDeviceDIC[dd.IMEI].Cdr?.Callee}]!");
//设备挂机，挂断SIP电话，设备处于主动挂断状态
await HangupCall(dd.IMEI, string.IsNullOrWhiteSpace(callData.Phone) ? CallDeviceDIC[dd.IMEI].Cdr?.Callee! : callData.Phone);
}
else
{
//SIP会话已丢失或不存在
Global.WriteLog($"Device {dd.IMEI}", $"未找到此设备，发起重新连接！", System.Windows.Media.Brushes.Gray);
SendPoweron(sp, dd.IMEI!);
}
break;
case CallStatus.Error:
if (CallDeviceDIC.ContainsKey(dd.IMEI) && CallDeviceDIC[dd.IMEI].SC != null)
{
// The SIP call is hung up first. The device is then told to hang up with the same call direction
// it reported.
await HangupCall(dd.IMEI, string.IsNullOrWhiteSpace(callData.Phone) ? CallDeviceDIC[dd.IMEI].Cdr?.Callee! : callData.Phone);
Global.WriteLog($"Device {dd.IMEI}", $"呼叫失败！号码：{callData.Phone}", System.Windows.Media.Brushes.Gray);
await SendDataAndWaitResult(sp, CommandType.Call, new CallData() { CS = CallStatus.Hangup, DT = callData.DT }, NeedRetry: true);
}
else
{
//SIP会话已丢失或不存在
Global.WriteLog($"Device {dd.IMEI}", $"未找到此设备，发起重新连接！", System.Windows.Media.Brushes.Gray);
SendPoweron(sp, dd.IMEI!);
}
break;
}
break;

case CommandType.Sms:
// SMS frames from devices not yet in CallDeviceDIC are dropped without acknowledgement.
if (string.IsNullOrEmpty(dd.IMEI) || !CallDeviceDIC.ContainsKey(dd.IMEI))
{
return;
}
SmsData? smsData = JsonConvert.DeserializeObject<SmsData>(EncryptTools.AESDecrypt(dd.Data.ToString()!, Global.USBKey, dd.IMEI!));
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.Sms);
switch (smsData!.SC)
{
case SmsCmd.接收:
// The received message is queued for MsgInQueue, added to the UI list, logged and saved. A save
// failure is only logged, and reporting still runs afterwards.
SMS sms = new SMS()
{
Id = ObjectId.NewObjectId(),
IMEI = dd.IMEI,
ICCID = CallDeviceDIC[dd.IMEI].Device!.ICCID,
Phone = smsData.Phone,
Msg = smsData.Msg,
Time = smsData.Time,
SmsType = SmsCmd.接收
};
MsgInBox msg = new MsgInBox()
{
IMEI = sms.IMEI,
ICCID = sms.ICCID,
Sender = sms.Phone!,
Msg = sms.Msg,
ReceiveTime = sms.Time
};
MsgInQueue.Enqueue(msg);
// Invoke blocks until the message is added to the UI-bound list on the dispatcher thread.
Dispatcher.Invoke(() =>
{
Global.UIM.SL.Add(sms);
});
Global.WriteLog($"Device DataReceived", JsonConvert.SerializeObject(sms), System.Windows.Media.Brushes.Blue);
try
{
DbHelper.SaveData(sms);
}
catch (Exception e)
{
Global.WriteLog($"Device DataReceived {dd.IMEI}", "保存短信失败。" + e.Message, System.Windows.Media.Brushes.Red);
Global.WriteLog($"Device Msg ", JsonConvert.SerializeObject(msg), System.Windows.Media.Brushes.Red);
}
if (Global.UIM.SC.IsReportMsg)
{
//上报短信
this.ReportMsg(sms, isInbox: true);
}

break;
case SmsCmd.状态:
SMS sentSms = new SMS()
{
Id = ObjectId.NewObjectId(),
IMEI = dd.IMEI,
ICCID = CallDeviceDIC[dd.IMEI].Device!.ICCID,
Phone = smsData.Phone,
Msg = smsData.Msg,
S = smsData.S == true ? SmsStatus.发送成功 : SmsStatus.发送失败,
Time = smsData.Time,
SmsType = SmsCmd.发送
};

MsgOutBox outMsg = new MsgOutBox()
{
SendId = EncryptTools.GetMD5Code(sentSms.IMEI + sentSms.ICCID + sentSms.Phone + sentSms.Msg),
IMEI = sentSms.IMEI,
ICCID = sentSms.ICCID,
Receiver = sentSms.Phone!,
Msg = sentSms.Msg,
SendStatus = smsData.S == true,
SendTime = sentSms.Time
};
MsgOutQueue.Enqueue(outMsg);
Dispatcher.Invoke(() =>
{
Global.UIM.SL.Add(sentSms);
});
try
{
DbHelper.SaveData(sentSms);
}
catch (Exception e)
{
Global.WriteLog($"Device DataReceived {dd.IMEI}", "保存短信失败。" + e.Message, System.Windows.Media.Brushes.Red);
Global.WriteLog($"Device Msg ", JsonConvert.SerializeObject(outMsg), System.Windows.Media.Brushes.Red);
}
if (Global.UIM.SC.IsReportMsg)
{
//上报短信
this.ReportMsg(sentSms, isInbox: false);
}
break;
// Send frames from the device are acknowledged and otherwise ignored.
case SmsCmd.发送:
break;
}
break;
case CommandType.DeviceControl:
//设备控制命令暂无实现
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.DeviceControl);
break;
case CommandType.Setup:
// Without a port record holding a device, the frame is left unacknowledged.
if (string.IsNullOrEmpty(dd.IMEI) || !PortDIC.ContainsKey(portName) || PortDIC[portName].Device == null)
{
break;
}
SetupData? setupData = JsonConvert.DeserializeObject<SetupData>(EncryptTools.AESDecrypt(dd.Data.ToString()!, Global.USBKey, dd.IMEI!));
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.Setup);
switch (setupData!.ST)
{
case SetupType.Select:
if (setupData.Key == nameof(DeviceSetupKeys.DeviceConnectInfo) && setupData.Value != null)
{
Setup_DeviceConnectInfo? info = JsonConvert.DeserializeObject<Setup_DeviceConnectInfo>(setupData.Value.ToString()!);
// Audio is opened only when the stored port, speaker ID and microphone ID all match the current
// binding. Any mismatch clears both IDs so the audio devices are identified again.
if (info!.LastComPort == portName && info.LastAudioDevice == PortDIC[portName].Device!.AudioDeviceID && info.LastMicDevice == PortDIC[portName].Device!.MicDeviceID)
{
await SendDataAndWaitResult(sp, CommandType.DeviceControl, new ControlData() { DT = DeviceType.Audio, CT = ControlType.Open }, NeedRetry: true);
}
else
{
PortDIC[portName].Device!.AudioDeviceID = null;
PortDIC[portName].Device!.MicDeviceID = null;
PortDIC[portName].Device!.Status = "绑定不匹配，重新识别中";
}
}
break;
case SetupType.Update:
// Update frames are acknowledged but change nothing.
break;
}
Global.WriteLog($"Device DataReceived", JsonConvert.SerializeObject(setupData), System.Windows.Media.Brushes.Blue);
break;
case CommandType.PowerOn:
if (!string.IsNullOrEmpty(dd.IMEI) && PortDIC.ContainsKey(portName) && PortDIC[portName].Device != null)
{
// A power-on marks audio as not enabled. The acknowledgement is sent even when the port has no
// device record.
PortDIC[portName].Device!.IsEnableAudio = false;
PortDIC[portName].Device!.Status = "设备开机";
Global.WriteLog($"设备开机[{dd.IMEI}]", $"Port[{portName}]", System.Windows.Media.Brushes.Green);
}
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.PowerOn);
break;
case CommandType.Reboot:
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.Reboot);
if (PortDIC.ContainsKey(portName) && PortDIC[portName].Device != null)
{
PortDIC[portName].Device!.Status = "设备握手异常，重连中";
Global.WriteLog($"设备握手异常，重连中[{dd.IMEI}]", $"Port[{portName}]", System.Windows.Media.Brushes.Orange);
// Recovery first tries a power-on. If that throws, a reboot is sent and the port record is removed
// and deleted so the port can be detected afresh.
try
{
SendPoweron(sp, dd.IMEI!);
}
catch (Exception e)
{
PortDIC[portName].Device!.Status = "设备握手异常，重启中";
Global.WriteLog($"设备握手异常，重启中[{dd.IMEI}]", $"Port[{portName}]" + e.ToString(), System.Windows.Media.Brushes.Orange);
try
{
SendDataAndNoResult(PortDIC[portName].SP!, dd.IMEI, CommandType.Reboot, null);
// Blocks the current thread for one second after sending the reboot.
System.Threading.Thread.Sleep(1000);
}
catch (Exception e2)
{
Global.WriteLog($"设备握手异常，重启失败[{dd.IMEI}]", $"Port[{portName}]" + e2.ToString(), System.Windows.Media.Brushes.Orange);
}
if (PortDIC.TryRemove(portName, out var removedDevice))
{
DeleteDevice(removedDevice);
}
}
// Runs after either recovery path, but only when a device record existed for the port.
CheckDevice(true, null);
}
break;
case CommandType.Info:
if (!string.IsNullOrEmpty(dd.IMEI) && CallDeviceDIC.ContainsKey(dd.IMEI))
{
// Info data is plain text and is not decrypted; it is shown directly as the device status.
CallDeviceDIC[dd.IMEI].Device!.Status = dd.Data.ToString();
}
Global.WriteLog($"Device DataReceived[{dd.IMEI}]", dd.Data.ToString()!, System.Windows.Media.Brushes.Gray);
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.Info);
break;
case CommandType.DeviceInfo:
//留存设备信息
DeviceInfo? deviceInfo = JsonConvert.DeserializeObject<DeviceInfo>(EncryptTools.AESDecrypt(dd.Data.ToString()!, Global.USBKey, dd.IMEI!));
SendRepData(sp, CmdID!, dd.IMEI!, CommandType.DeviceInfo);
// The IMEI checked here comes from the decrypted payload, not the envelope.
if (!string.IsNullOrEmpty(deviceInfo!.IMEI) && PortDIC.ContainsKey(portName))
{
if (CallDeviceDIC.ContainsKey(deviceInfo.IMEI))
{
// A known IMEI keeps its existing record, with its SIP session and CDR. The record takes over this
// port and serial port and replaces the placeholder in PortDIC, so both maps share one object.
CallDeviceDIC[deviceInfo.IMEI].Port = PortDIC[portName].Port;
CallDeviceDIC[deviceInfo.IMEI].SP = PortDIC[portName].SP;
PortDIC[portName] = CallDeviceDIC[deviceInfo.IMEI];
}
else
{
//定义设备信息
PortDIC[portName].Device = new ZalneRiaDevice()
{
IMEI = dd.IMEI,
LocalPort = GetPort(dd.IMEI!)
};
// This is the first time this IMEI is seen: the port entry becomes its CallDeviceDIC entry, the
// device joins the device list, and its stored CDRs are loaded into the UI list.
CallDeviceDIC.AddOrUpdate(dd.IMEI, PortDIC[portName],
(key, value) =>
{
// Both the add and the update path store the current port record.
return this.PortDIC[portName];
});
// Awaited so the device is in the UI list before its fields are filled in below.
await Dispatcher.InvokeAsync(() =>
{
//加载此设备的CDR记录到前端
Global.UIM.CDL.Add(CallDeviceDIC[dd.IMEI].Device!);
// Only the stored CDRs for this IMEI are added to the UI source.
List<CDR> newCdrs = Cdrs.Where(c => c.IMEI == dd.IMEI).ToList();
newCdrs.ForEach(d => this.cdrSource.Add(d));
});
}
//配置状态
PortDIC[portName].Device!.IMEI = deviceInfo.IMEI;
PortDIC[portName].Device!.Port = portName;
PortDIC[portName].Device!.IsInserted = true;
PortDIC[portName].Device!.ICCID = deviceInfo.ICCID;
PortDIC[portName].Device!.DeviceModel = deviceInfo.Model;
PortDIC[portName].Device!.FirmwareVersion = deviceInfo.FirmwareVersion;
PortDIC[portName].Device!.SN = deviceInfo.SN;
PortDIC[portName].Device!.IMSI = deviceInfo.IMSI;
PortDIC[portName].Device!.Model = deviceInfo.Model;
PortDIC[portName].Device!.CoreModel = deviceInfo.CoreModel;
PortDIC[portName].Device!.CoreVersion = deviceInfo.CoreVersion;
// Audio and USB flags are cleared on every identification, whether the device is new or known.
PortDIC[portName].Device!.IsEnableAudio = false;
PortDIC[portName].Device!.IsEnableUsb = false;
PortDIC[portName].Device!.UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
// Once identified, the IMEI is taken out of the re-check set.
DeviceIsReCheck.Remove(deviceInfo.IMEI);
Global.WriteLog("Device", $"IMEI {deviceInfo.IMEI} ● IMSI {deviceInfo.IMSI}");
//判定运营商
if (!string.IsNullOrWhiteSpace(deviceInfo.IMSI))
{
// Prefixes are tested in order and the first match sets the operator label. An IMSI matching none
// gets the fallback label; for example, one starting with 46001 gets the second label. An empty
// IMSI leaves Operator unchanged.
if (deviceInfo.IMSI.StartsWith("46000") || deviceInfo.IMSI.StartsWith("46002") || deviceInfo.IMSI.StartsWith("46004") || deviceInfo.IMSI.StartsWith("46007"))
{
PortDIC[portName].Device!.Operator = "中国移动";
}
else if (deviceInfo.IMSI.StartsWith("46001") || deviceInfo.IMSI.StartsWith("46006") || deviceInfo.IMSI.StartsWith("46009"))
{
PortDIC[portName].Device!.Operator = "中国联通";
}
else if (deviceInfo.IMSI.StartsWith("46003") || deviceInfo.IMSI.StartsWith("46005") || deviceInfo.IMSI.StartsWith("46011") || deviceInfo.IMSI.StartsWith("46012"))
{
PortDIC[portName].Device!.Operator = "中国电信";
}
else if (deviceInfo.IMSI.StartsWith("46020"))
{
PortDIC[portName].Device!.Operator = "中国铁通";
}
else if (deviceInfo.IMSI.StartsWith("46015"))
{
PortDIC[portName].Device!.Operator = "中国广电";
}
else
{
PortDIC[portName].Device!.Operator = "其他运营商";
}
}
// The port is no longer tracked as being checked once the device has identified itself.
CheckingDeviceDIC.Remove(portName);
Global.WriteLog("Device Check Removed For Connected", portName);

//保存设备至数据库
try
{
// The device is saved only when no stored record has this IMEI. Later identifications do not
// update the stored record.
if (!DbHelper.IsExistData<ZalneRiaDevice>(BsonExpression.Create("IMEI=@0", deviceInfo.IMEI), out var cardDevice))
{
DbHelper.SaveData(PortDIC[portName].Device!);
}
}
catch (Exception e)
{
Global.WriteLog($"Device DataReceived {dd.IMEI}", "保存设备信息至缓存失败。" + e.Message, System.Windows.Media.Brushes.Red);
}
}
else
{
// A payload without an IMEI, or an unregistered port, restarts the handshake with a power-on.
SendPoweron(sp, dd.IMEI!);
}
break;
}
}
catch (OutOfMemoryException ex)
{
// The error box is queued on the UI thread without waiting for it. The tip text and log record the
// memory shortage.
_ = Dispatcher.InvokeAsync(() =>
{
HandyControl.Controls.MessageBox.Error("电脑内存不足！！无法创建新呼叫！", "数据传输失败");
});
Global.UIM.DeviceDT.Tips = "电脑内存不足！！无法创建新呼叫！";
string? imei = PortDIC.ContainsKey(portName) ? PortDIC[portName].Device?.IMEI : null;
Global.WriteLog($"[{imei}] Device Error For Explain Data:内存不足！", ex.ToString(), System.Windows.Media.Brushes.Red);
}
catch (FormatException ex)
{
// Parse and format errors log the raw frame and CmdID but leave the port buffers untouched.
string? imei = PortDIC.ContainsKey(portName) ? PortDIC[portName].Device?.IMEI : null;
Global.WriteLog($"[{imei}] Device Error For Explain Data", ex.ToString(), System.Windows.Media.Brushes.Red);
Global.WriteLog($"[{imei}] Device Error For Explain Data:", $"Data:{CmdData} CmdID:{CmdID}", System.Windows.Media.Brushes.Red);
}
catch (Exception ex)
{
string? imei = PortDIC.ContainsKey(portName) ? PortDIC[portName].Device?.IMEI : null;
// Other errors discard both buffers while the port is open, so later reads do not continue from
// leftover bytes.
if (sp.IsOpen)
{
sp.DiscardInBuffer();
sp.DiscardOutBuffer();
}
Global.WriteLog($"[{imei}] 设备交互中出现异常", ex.ToString(), System.Windows.Media.Brushes.Red);
Global.WriteLog($"[{imei}] 设备交互中出现异常 Data:", $"Data:{CmdData} CmdID:{CmdID}", System.Windows.Media.Brushes.Red);
}
#endregion
}
}
}
