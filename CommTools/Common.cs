using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;

namespace CommTools
{
    /// <summary>
    /// 提示信息类型
    /// </summary>
    public enum TipType
    {
        WEBSOCKET_APPLY_TOKEN_SUCCESS,
        WEBSOCKET_APPLY_RECONNECT
    }

    public static class Common
    {
        /// <summary>
        /// 重启本程序：从程序目录启动新实例，force 时立即退出当前进程，否则关闭主窗口
        /// </summary>
        public static void Reboot(string baseDirectory, bool force)
        {
            var exe = Path.Combine(baseDirectory, Path.GetFileName(Environment.ProcessPath ?? "ZalneRia.exe"));
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = baseDirectory });
            if (force)
            {
                Environment.Exit(0);
            }
            else
            {
                Process.GetCurrentProcess().CloseMainWindow();
            }
        }

        public static string GetTipMsg(TipType tipType)
        {
            return tipType switch
            {
                TipType.WEBSOCKET_APPLY_TOKEN_SUCCESS => "WebSocket账户已回复服务器",
                TipType.WEBSOCKET_APPLY_RECONNECT => "已重新申请验证，WebSocket即将重新连接",
                _ => tipType.ToString()
            };
        }

        /// <summary>
        /// 激活设备时交给模块的本机信息：主机名、系统、用户与时间
        /// </summary>
        public static byte[] CreateLicense()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                Host = Environment.MachineName,
                OS = RuntimeInformation.OSDescription,
                User = Environment.UserName,
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }));
        }
    }
}
