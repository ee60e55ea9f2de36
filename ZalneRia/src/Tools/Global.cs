using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Windows.Media;
using CommTools;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NewLife;
using Newtonsoft.Json;
using ZalneRia.Entitys;
using ZalneRiaComm.Entitys;

namespace ZalneRia.Tools
{
    /// <summary>
    /// 全局状态：界面数据、配置、本机标识、云端连接与日志队列
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// 数据目录：data.db、Logs、Debug 与配置文件
        /// </summary>
        public static string LoadConfPath { get; } = CreateDataPath();

        /// <summary>
        /// 系统配置（SystemConfig）文件
        /// </summary>
        public static string ConfigPath => Path.Combine(LoadConfPath, "SystemConfig.json");

        /// <summary>
        /// 加到 UTC 上的秒数（北京时间）
        /// </summary>
        public const int DateTimeZoneOffset = 28800;

        public static UIModels UIM { get; } = new UIModels();

        public static MainWindow? MW { get; set; }

        /// <summary>
        /// 授权状态：只有云端对 SetIdentity 回复 OK 时才为 true
        /// </summary>
        public static bool IsAuthed { get; set; } = false;

        /// <summary>
        /// 模块通信密钥，启动时由本机标识生成
        /// </summary>
        public static string USBKey { get; set; } = "";

        /// <summary>
        /// 待写入日志文件的日志行，由日志写入线程取出；先于 RSO 与 LoadedConf 初始化，它们读取失败时要写日志
        /// </summary>
        public static ConcurrentQueue<System.Collections.Generic.KeyValuePair<SolidColorBrush, string>> LogQueue { get; } = new();

        public static RealSystemOption RSO { get; } = ReadSystemOption();

        /// <summary>
        /// 本机在云端的标识
        /// </summary>
        public static string AuthKey { get; } = (RSO.Guid + RSO.UUID).MD5_16();

        /// <summary>
        /// 云端地址，读自数据目录的 ServerConf.json
        /// </summary>
        public static LoadedConfig LoadedConf { get; } = LoadServerConf();

        public static string AuthHost => LoadedConf.AuthHost ?? "";

        public static AuthInfo AI { get; set; } = new AuthInfo();

        public static string WebSocketToken { get; set; } = "";

        public static string Version { get; } = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";

        public static SocketHelper SocketHelper { get; } = new SocketHelper
        {
            Identity = () => new { AuthKey, Token = WebSocketToken, Version }
        };

        public static HttpClient HC { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static bool IsWindows7 => Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;

        public static MMDeviceEnumerator AudioCardEnumerator { get; } = new MMDeviceEnumerator();

        public static bool NeedEnterExitLock { get; set; } = true;
        public static bool NeedSave { get; set; } = true;
        public static bool NeedCheckPaused { get; set; } = true;
        public static bool Paused { get; set; }

        public static void WriteLog(string msg) => WriteLog("", msg, null);

        public static void WriteLog(string title, string? msg) => WriteLog(title, msg, null);

        public static void WriteLog(string title, string? msg, SolidColorBrush? brush)
        {
            var line = $"{DateTime.UtcNow.AddSeconds(DateTimeZoneOffset):yyyy-MM-dd HH:mm:ss} [{title}] {msg}{Environment.NewLine}";
            LogQueue.Enqueue(new System.Collections.Generic.KeyValuePair<SolidColorBrush, string>(brush ?? Brushes.Black, line));
        }

        /// <summary>
        /// 存有 SendCode.txt 的U盘根目录（如 E:），没有时为空
        /// </summary>
        public static string GetUKeyPath()
        {
            var drive = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady
                && File.Exists(Path.Combine(d.RootDirectory.FullName, "SendCode.txt")));
            return drive?.RootDirectory.FullName.TrimEnd('\\') ?? "";
        }

        private static string CreateDataPath()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Data");
            Directory.CreateDirectory(Path.Combine(path, "Logs"));
            return path;
        }

        private static LoadedConfig LoadServerConf()
        {
            try
            {
                return JsonConvert.DeserializeObject<LoadedConfig>(File.ReadAllText(Path.Combine(LoadConfPath, "ServerConf.json"))) ?? new LoadedConfig();
            }
            catch (Exception e)
            {
                WriteLog("ServerConf", "读取云端配置失败：" + e.Message, Brushes.Red);
                return new LoadedConfig();
            }
        }

        /// <summary>
        /// 本机主板UUID、系统ID与硬盘序列号；读取失败的项为空
        /// </summary>
        private static RealSystemOption ReadSystemOption()
        {
            var rso = new RealSystemOption { SoftName = "ZalneRia" };
            try
            {
                rso.UUID = ReadWmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
                rso.DiskID = ReadWmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0", "SerialNumber");
                rso.Guid = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid")?.ToString() ?? "";
            }
            catch (Exception e)
            {
                WriteLog("RSO", "读取本机信息失败：" + e.Message, Brushes.Red);
            }
            return rso;
        }

        private static string ReadWmi(string query, string property)
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var item in searcher.Get())
            {
                var value = item[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return "";
        }
    }
}
