using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalneRia.Entitys;
using ZalneRia.Entitys.ThirdApiData;
using ZalneRia.Enums;
using ZalneRia.Tools;
using ZalneRiaComm.Entitys;

namespace ZalneRia
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑：短信、呼出、云端设备管理与验证
    /// </summary>
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// 已保存的通话记录
        /// </summary>
        private List<CDR> Cdrs = new List<CDR>();

        /// <summary>
        /// 前端的通话记录列表
        /// </summary>
        private ObservableCollection<CDR> cdrSource = new ObservableCollection<CDR>();

        /// <summary>
        /// 通过设备发送短信，设备确认收到指令时返回 true
        /// </summary>
        private async Task<bool> SendMsg(string imei, string phone, string msg)
        {
            if (!CallDeviceDIC.TryGetValue(imei, out var cd) || cd.SP == null)
            {
                Global.WriteLog($"发送短信[{imei}]", "设备未连接", Brushes.Red);
                return false;
            }
            var result = await SendDataAndWaitResult(cd.SP, CommandType.Sms, new SmsData
            {
                SC = SmsCmd.发送,
                Phone = phone,
                Msg = msg,
                Time = DateTime.UtcNow.AddSeconds(Global.DateTimeZoneOffset)
            });
            Global.WriteLog($"发送短信[{imei}]", $"[{phone}] {(result.Success ? "已提交" : "提交失败")}");
            return result.Success;
        }

        /// <summary>
        /// 经设备线路的SIP账户呼出
        /// </summary>
        private async Task<bool> CallNumber(string phone, string imei)
        {
            if (!CallDeviceDIC.TryGetValue(imei, out var cd) || cd.SC == null || !cd.Device.IsEnableDial)
            {
                Global.WriteLog($"CallNumber[{imei}]", $"线路不可呼出：{phone}", Brushes.Orange);
                return false;
            }
            Global.WriteLog($"CallNumber[{imei}]", $"呼出：{phone}");
            return await cd.SC.Call(phone);
        }

        /// <summary>
        /// 把短信上报到配置的地址
        /// </summary>
        private void ReportMsg(SMS sms, bool isInbox)
        {
            var url = Global.UIM.SC.ReportMsgUrl;
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    var body = JsonConvert.SerializeObject(new { sms.IMEI, sms.ICCID, sms.Phone, sms.Msg, sms.Time, sms.S, IsInbox = isInbox });
                    using var response = await Global.HC.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                    if (!response.IsSuccessStatusCode)
                    {
                        Global.WriteLog("上报短信", $"上报失败：{(int)response.StatusCode} {response.ReasonPhrase}", Brushes.Red);
                    }
                }
                catch (Exception e)
                {
                    Global.WriteLog("上报短信", "上报失败：" + e.Message, Brushes.Red);
                }
            });
        }

        /// <summary>
        /// 打开或关闭设备的调试输出；打开时界面同时显示设备的回复
        /// </summary>
        private void SetDebug(string imei, bool isDebug)
        {
            if (!CallDeviceDIC.TryGetValue(imei, out var cd) || cd.SP == null)
            {
                throw new InvalidOperationException($"设备{imei}未连接");
            }
            if (isDebug)
            {
                Global.UIM.IsDebug = true;
            }
            SendDataAndNoResult(cd.SP, imei, CommandType.Setup, new SetupData { ST = SetupType.Update, Key = "Debug", Value = isDebug });
            Global.WriteLog($"调试[{imei}]", isDebug ? "已打开设备调试" : "已关闭设备调试");
        }

        private void Device_ResetDeviceMin(List<ZalneRiaDevice>? devices)
        {
            if (devices == null)
            {
                return;
            }
            var now = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
            foreach (var device in devices)
            {
                device.UsedMin = 0;
                device.TodayMin = 0;
                device.UsedMinTime = now;
                device.UpdateTime = now;
            }
            DbHelper.UpdateDatas(devices);
            Global.WriteLog("[云管理][设备]", $"已重置{devices.Count}台设备的分钟数");
        }

        /// <summary>
        /// 清除设备的声卡绑定，由声卡检测线程重新识别
        /// </summary>
        private void Device_ReloadAudioCard(List<ZalneRiaDevice>? devices)
        {
            foreach (var device in devices ?? new List<ZalneRiaDevice>())
            {
                if (!CallDeviceDIC.TryGetValue(device.IMEI, out var cd))
                {
                    continue;
                }
                if (cd.SC != null)
                {
                    MainCore.RemoveAccount(cd.SC);
                    cd.SC = null;
                }
                cd.InDevice = null;
                cd.OutDevice = null;
                device.AudioDevice = null;
                device.MicDevice = null;
                device.AudioDeviceID = null;
                device.MicDeviceID = null;
                device.IsEnableAudio = false;
                device.Status = "重新读取声卡";
            }
        }

        private void Device_RebootDevice(List<ZalneRiaDevice>? devices)
        {
            foreach (var device in devices ?? new List<ZalneRiaDevice>())
            {
                if (CallDeviceDIC.TryGetValue(device.IMEI, out var cd) && cd.SP != null)
                {
                    SendDataAndNoResult(cd.SP, device.IMEI, CommandType.Reboot, null);
                    device.Status = "设备重启中";
                    NeedCheckDeviceCount++;
                }
            }
        }

        /// <summary>
        /// 移除设备及其保存的数据
        /// </summary>
        private void Device_DeleteItem(List<ZalneRiaDevice>? devices)
        {
            foreach (var device in devices ?? new List<ZalneRiaDevice>())
            {
                if (CallDeviceDIC.TryRemove(device.IMEI, out var cd))
                {
                    DeleteDevice(cd);
                }
                Dispatcher.Invoke(() =>
                {
                    foreach (var item in Global.UIM.CDL.Where(J => J.IMEI == device.IMEI).ToList())
                    {
                        Global.UIM.CDL.Remove(item);
                    }
                });
                DbHelper.DeleteData(nameof(ZalneRiaDevice), device.IMEI);
                Global.WriteLog("[云管理][设备]", $"已删除设备[{device.IMEI}]");
            }
        }

        private void Device_GetDeviceSipFromApi(List<ZalneRiaDevice>? devices)
        {
            if (devices == null)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                foreach (var device in devices)
                {
                    if (await GetDeviceAccountFromApi(device) && CallDeviceDIC.TryGetValue(device.IMEI, out var cd))
                    {
                        cd.NeedUpdateAccount = true;
                    }
                }
            });
        }

        /// <summary>
        /// 设置设备指示灯颜色："0"蓝 "1"红 "2"白 "3"青 "4"紫
        /// </summary>
        private void SetLEDColor(List<ZalneRiaDevice>? devices, string color)
        {
            foreach (var device in devices ?? new List<ZalneRiaDevice>())
            {
                if (CallDeviceDIC.TryGetValue(device.IMEI, out var cd) && cd.SP != null)
                {
                    SendDataAndNoResult(cd.SP, device.IMEI, CommandType.DeviceControl, new ATData { DT = DeviceType.LED, AT = color });
                }
            }
        }

        /// <summary>
        /// 从三方接口（SC.GetSipUrl）取得设备的SIP账户
        /// </summary>
        private async Task<bool> GetDeviceAccountFromApi(ZalneRiaDevice device)
        {
            try
            {
                var url = Global.UIM.SC.GetSipUrl;
                url += (url.Contains('?') ? "&" : "?") + $"imei={Uri.EscapeDataString(device.IMEI ?? "")}&iccid={Uri.EscapeDataString(device.ICCID ?? "")}";
                var info = await Global.HC.GetFromJsonAsync<DeviceSipInfo>(url);
                if (info == null || string.IsNullOrWhiteSpace(info.sipPhone) || (info.statusCode != null && info.statusCode != 0 && info.statusCode != 200))
                {
                    device.Status = "API未分配SIP帐号";
                    return false;
                }
                device.ServerHost = string.IsNullOrWhiteSpace(info.ipPort) ? info.sipRealm : info.ipPort;
                device.SipAccount = info.sipPhone;
                device.SipPass = info.pwd;
                if (info.localPort > 0) device.LocalPort = info.localPort.Value;
                if (info.usedMin != null) device.UsedMin = info.usedMin.Value;
                if (info.maxMin != null) device.MaxMin = info.maxMin.Value;
                if (info.isRegster != null) device.IsRegster = info.isRegster == 1;
                Global.WriteLog($"API[{device.IMEI}]", $"取得SIP帐号 {device.SipAccount}@{device.ServerHost}");
                return true;
            }
            catch (Exception e)
            {
                device.Status = "API获取SIP帐号失败";
                Global.WriteLog($"API[{device.IMEI}]", "获取SIP帐号失败：" + e.Message, Brushes.Red);
                return false;
            }
        }

        /// <summary>
        /// 向验证服务器重新申请WebSocket令牌（同步执行），失败时抛出异常
        /// </summary>
        private void AuthNoTask(string? id, string? key, string version)
        {
            var body = JsonConvert.SerializeObject(new { ID = id, KEY = key, Version = version, Global.AuthKey });
            using var response = Global.HC.PostAsync(Global.AuthHost + "v1/Auth/Token", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            var result = JsonConvert.DeserializeObject<ApiResult>(response.Content.ReadAsStringAsync().Result);
            if (result == null || result.Code != 0 || result.Data == null)
            {
                throw new InvalidOperationException(result?.Message ?? response.ReasonPhrase);
            }
            var data = JObject.Parse(result.Data.ToString()!);
            Global.WebSocketToken = data["Token"]?.ToString() ?? "";
            Global.AI = data.ToObject<AuthInfo>() ?? new AuthInfo();
        }

        /// <summary>
        /// 从验证服务器下载文件，完整下载后以新名称存入程序目录
        /// </summary>
        private void DownloadFileWithReName(string file, string newName)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var bytes = await Global.HC.GetByteArrayAsync(Global.AuthHost + "v1/File/" + Uri.EscapeDataString(file));
                    var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(newName));
                    await File.WriteAllBytesAsync(target + ".download", bytes);
                    File.Move(target + ".download", target, true);
                    Global.WriteLog("[云管理][文件]", $"已下载[{file}] => {target}");
                }
                catch (Exception e)
                {
                    Global.WriteLog("[云管理][文件]", $"下载[{file}]失败：" + e.Message, Brushes.Red);
                }
            });
        }
    }
}
