/*
 * Holds the debugging side of the main window. The operator can switch selected devices into debug
 * mode, send one command to the device picked in a combo box and watch its traffic, or push a
 * command to many devices at once. Incoming device data reaches OnReceiveMsg, which moves to the
 * UI thread and appends only the selected device's messages to the debug log, decrypting payloads
 * with Global.USBKey and the IMEI. Sends go through SendDataAndWaitResult on the SP of the PortDIC
 * entry for the device's Port, and a device with no entry is skipped. RUNLUA scripts travel as
 * plain text, while every other command must parse as a JSON object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using ZalneRia.Entitys;
using ZalneRia.Enums;
using ZalneRia.Tools;
using ZalneRiaComm.Entitys;
using CommTools;
using HandyControl.Controls;
using HandyControl.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewLife.Log;

namespace ZalneRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Static, so every MainWindow instance shares this list and the fields below.
        /// </summary>
        public static List<string> LocalIps = new List<string>();
        private static readonly ILog Logger = XTrace.Log;
        private static Dictionary<string, int> ICCID_RebootCount = new Dictionary<string, int>();
        private static ConcurrentQueue<MsgInBox> MsgInQueue = new ConcurrentQueue<MsgInBox>();
        private static ConcurrentQueue<MsgOutBox> MsgOutQueue = new ConcurrentQueue<MsgOutBox>();
        /// <summary>
        /// A BlockingCollection is backed by a ConcurrentQueue by default, so items come out first
        /// in, first out, and a consumer's Take blocks while the collection is empty.
        /// </summary>
        private static BlockingCollection<string> NeedSendSocketQueue = new BlockingCollection<string>();
        /// <summary>
        /// 测试是否是/否/空号模式下查询到的详情缓存
        /// </summary>
        private static ConcurrentDictionary<string, (string, string)> CheckICCIDPhoneDic = new ConcurrentDictionary<string, (string, string)>();

        /// <summary>
        /// 挂断电话信号量
        /// </summary>
        private static ConcurrentDictionary<string, System.Threading.SemaphoreSlim> HangupSemaphoreDic = new ConcurrentDictionary<string, System.Threading.SemaphoreSlim>();

        private void MI_DebugDeviceClick(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing.
            if (this.DG_Root.SelectedCells.Count > 0)
            {
                List<string> Imeis = new List<string>();
                foreach (var item in this.DG_Root.SelectedCells)
                {
                    // Every selected cell must belong to a ZalneRiaDevice row; otherwise device is
                    // null and the next line throws.
                    ZalneRiaDevice device = item.Item as ZalneRiaDevice;
                    Imeis.Add(device.IMEI);
                }
                // Several selected cells of one row yield the same IMEI, so duplicates are dropped
                // before they are shown and switched. For example, three cells across two rows
                // give two IMEIs.
                Imeis = Imeis.Distinct().ToList();
                if (HandyControl.Controls.MessageBox.Show(new HandyControl.Data.MessageBoxInfo
                {
                    Message = "确定调试以下设备：" + Environment.NewLine + string.Join(Environment.NewLine, Imeis) + Environment.NewLine + "注意：关闭调试请重新插拔设备！",
                    Caption = "确定调试以下设备？",
                    Button = System.Windows.MessageBoxButton.OKCancel,
                    IconBrushKey = "AccentBrush",
                    IconKey = "AskGeometry",
                    DefaultResult = System.Windows.MessageBoxResult.OK
                }) == MessageBoxResult.OK)
                {
                    // Runs off the UI thread. A failure is logged for its device and the others are
                    // still switched.
                    _ = Task.Run(() =>
                    {
                        foreach (var imei in Imeis)
                        {
                            try
                            {
                                SetDebug(imei, true);
                            }
                            catch (Exception ex)
                            {
                                Global.WriteLog("打开以下部分设备调试功能失败", imei + Environment.NewLine + ex.ToString(), Brushes.Red);
                            }
                        }
                    });
                }
            }
        }

        private void OnReceiveMsg(ZalneRia.Entitys.DeviceData DD)
        {
            // Invoke is synchronous, so the thread that reported the message waits until the log
            // box has been updated.
            this.Dispatcher.Invoke(() =>
              {
                  try
                  {
                      // Messages are only shown for the device currently picked in
                      // CB_SelectedDevice; the rest are ignored here.
                      if (CB_SelectedDevice.SelectedItem == null)
                      {
                          return;
                      }
                      ZalneRiaDevice ITEM = CB_SelectedDevice.SelectedItem as ZalneRiaDevice;
                      if (ITEM != null && ITEM.IMEI == DD.IMEI)
                      {
                          // These four command types are logged as the raw Data. Every other type
                          // is decrypted first, and a failed decryption lands in the outer catch,
                          // which appends its message to the log.
                          if (DD.Cmd == CommandType.Info || DD.Cmd == CommandType.Reboot || DD.Cmd == CommandType.DeviceControl || DD.Cmd == CommandType.PowerOn)
                          {
                              // The time is UTC shifted by Global.DateTimeZoneOffset seconds and
                              // printed in the long time pattern. For example, an offset of 3600
                              // turns 12:00:00 UTC into 13:00:00.
                              TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} R -> {DD.Data}{Environment.NewLine}{Environment.NewLine}");
                              if (DD.Cmd == CommandType.DeviceControl)
                              {
                                  try
                                  {
                                      // A DeviceControl reply is also tried as an encrypted AT
                                      // result. If decryption fails, the raw line above stays as
                                      // the only record.
                                      string AtResult = EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI);
                                      TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} R -> AT:  {AtResult}{Environment.NewLine}{Environment.NewLine}");
                                      Global.WriteLog("AT Msg ", AtResult, Brushes.Orange);
                                  }
                                  catch (Exception)
                                  { }
                              }
                          }
                          else
                          {
                              TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} R -> {EncryptTools.AESDecrypt(DD.Data.ToString(), Global.USBKey, DD.IMEI)}{Environment.NewLine}{Environment.NewLine}");
                          }
                          // Keeps the newest entry in view after each append.
                          TB_DebugLog.ScrollToEnd();
                      }
                  }
                  catch (Exception ex)
                  {
                      TB_DebugLog.AppendText(ex.Message + Environment.NewLine + Environment.NewLine);
                      TB_DebugLog.ScrollToEnd();
                  }
              }
            );
        }

        private async void B_SendCmdClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CB_SelectedDevice.SelectedItem == null)
                {
                    return;
                }
                ZalneRiaDevice ITEM = CB_SelectedDevice.SelectedItem as ZalneRiaDevice;
                // Only a device whose Port has an entry in PortDIC can be reached. If the selected
                // item is not a ZalneRiaDevice, ITEM is null and the generic catch reports the
                // exception.
                if (ITEM.Port != null && PortDIC.ContainsKey(ITEM.Port))
                {
                    // The combo box text must match a CommandType name. Otherwise Enum.Parse
                    // throws and the generic catch logs the failure.
                    CommandType type = Enum.Parse<CommandType>(this.CB_CmdType.SelectedItem.ToString());
                    if (type == CommandType.RUNLUA)
                    {
                        // The log shows the untrimmed script, while the trimmed text is what gets
                        // sent.
                        TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} S -> {JsonConvert.SerializeObject(new ZalneRia.Entitys.DeviceData() { Cmd = type, IMEI = ITEM.IMEI, Data = TB_CMD.Text })}{Environment.NewLine}{Environment.NewLine}");
                        // The reply's Data is itself a serialized DeviceData, whose inner Data is
                        // what gets displayed.
                        var Result = await SendDataAndWaitResult(PortDIC[ITEM.Port].SP, type, TB_CMD.Text.Trim(), true);
                        if (Result.Success)
                            TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} R -> {JsonConvert.DeserializeObject<ZalneRia.Entitys.DeviceData>(Result.Data).Data.ToString()}{Environment.NewLine}{Environment.NewLine}");
                        else
                            TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} R -> 执行失败！{Environment.NewLine}");
                    }
                    else
                    {
                        TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} S -> {JsonConvert.SerializeObject(new ZalneRia.Entitys.DeviceData() { Cmd = type, IMEI = ITEM.IMEI, Data = JObject.Parse(TB_CMD.Text) })}{Environment.NewLine}{Environment.NewLine}");
                        // Awaited, so the UI stays responsive while the device replies; a JSON error
                        // in the box surfaces as JsonReaderException before anything is sent.
                        _ = await SendDataAndWaitResult(PortDIC[ITEM.Port].SP, type, JObject.Parse(TB_CMD.Text), true);
                    }
                }
            }
            catch (JsonReaderException)
            {
                TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} S -> 发送失败，Json格式有误！{Environment.NewLine}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                TB_DebugLog.AppendText($"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):T} S -> 发送失败，{ex.Message}！{Environment.NewLine}{Environment.NewLine}");
            }
        }
        /// <summary>
        /// 给AT设备发送AT指令
        /// </summary>
        public void SendCmdToDevice(List<ZalneRiaDevice> Devices, CommandType CT, string Cmd)
        {
            try
            {
                // Devices are handled concurrently, and each iteration blocks its worker on
                // .Result until its device answers.
                _ = Parallel.ForEach(Devices, (item) =>
                {
                    // Devices with no port, or whose port is not registered in PortDIC, are
                    // skipped silently.
                    if (string.IsNullOrWhiteSpace(item.Port) || !PortDIC.ContainsKey(item.Port))
                    {
                        return;
                    }
                    if (CT == CommandType.RUNLUA)
                    {
                        Global.WriteLog("Device:" + item.IMEI + " Run Script", "S -> " + JsonConvert.SerializeObject(new ZalneRia.Entitys.DeviceData() { Cmd = CT, IMEI = item.IMEI, Data = Cmd }) + Environment.NewLine, null);
                        // A failed send still reaches SendCommand below.
                        var SendRes = SendDataAndWaitResult(PortDIC[item.Port].SP, CT, Cmd, true).Result;
                        if (SendRes.Success)
                            Global.WriteLog("Device:" + item.IMEI + " Run Script", "R -> " + SendRes.Data + Environment.NewLine, null);
                        else
                            Global.WriteLog("Device:" + item.IMEI + " Run Script", "R -> 执行失败!" + Environment.NewLine, null);
                        // Runs even when the send failed; a failed send reports "执行失败" as its
                        // result instead of device data.
                        SendCommand(ZalneRiaComm.Enums.CmdDataType.SendCommandResult, (ZalneRiaComm.Enums.DeviceManageCmdType.DeviceCMDResult, (item.IMEI, CT, Cmd, SendRes.Success ? JsonConvert.DeserializeObject<ZalneRia.Entitys.DeviceData>(SendRes.Data).Data : "执行失败")));
                    }
                    else
                    {
                        // Cmd is parsed once for the log line and again for the send. Invalid JSON
                        // therefore throws before anything goes to that device.
                        Global.WriteLog("Device:" + item.IMEI + " Run Cmd", "S -> " + JsonConvert.SerializeObject(new ZalneRia.Entitys.DeviceData() { Cmd = CT, IMEI = item.IMEI, Data = JObject.Parse(Cmd) }) + Environment.NewLine, null);
                        _ = SendDataAndWaitResult(PortDIC[item.Port].SP, CT, JObject.Parse(Cmd), true).Result;
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions from the iterations arrive here together as an AggregateException
                // once the loop stops. The log lists every targeted IMEI, not just the ones that
                // failed, and devices already handled keep their results.
                Global.WriteLog("Device Run Script", $"给设备发送控制指令失败 CT:{CT} Cmd:{Cmd} {Environment.NewLine}" + string.Join(Environment.NewLine, Devices.Select(J => J.IMEI)) + Environment.NewLine + ex.ToString(), null);
            }
        }
    }
}
