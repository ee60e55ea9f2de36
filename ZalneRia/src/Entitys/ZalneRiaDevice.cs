/*
 * Holds one device's configuration, counters and live status as a bindable object. Attributes
 * decide where each member goes: BsonIgnore drops it from LiteDB storage, ExcelIgnore drops it
 * from MiniExcel sheets, and the other Excel attributes set header, width and format. That splits
 * the members into settings that are stored and exported, values that are only stored, and runtime
 * state that is neither saved nor exported. Most setters raise PropertyChanged under their own
 * name so bound views refresh, while plain auto-properties raise nothing. Setting CallInRewrite or
 * MaxMin also re-stamps UpdateTime.
 */
using ZalneRia.SIP;
using ZalneRia.Tools;
using HandyControl.Data;
using LiteDB;
using MiniExcelLibs.Attributes;
using NewLife.Reflection;
using NewLife.Serialization;
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// Identity is the IMEI, kept in Id; both properties share one value, so whichever is assigned
    /// last wins.
    /// </summary>
    public class ZalneRiaDevice: System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller in this class passes nameof explicitly, so the CallerMemberName default is
        /// not relied on here.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Id is the member LiteDB keeps, since IMEI is BsonIgnore; by LiteDB convention a property
        /// named Id maps to the document key. It is left out of sheets, where the IMEI column
        /// carries the same value. Assigning Id directly raises no change notification.
        /// </summary>
        [ExcelIgnore]
        public string Id { get; set; }

        [ExcelColumnWidth(17)]
        [BsonIgnore]
        public string IMEI { get => Id; 
            // Writes through to Id, so an IMEI read from a sheet becomes the database key; the
            // notification is raised for IMEI only.
            set { Id = value; OnPropertyChanged(nameof(IMEI)); } }

        /// <summary>
        /// New instances start enabled; the flag is stored but not exported.
        /// </summary>
        private bool isEnable = true;
        [ExcelIgnore]
        public bool IsEnable { get => isEnable; 
            set { isEnable = value; OnPropertyChanged(nameof(IsEnable)); } }

        /// <summary>
        /// Runtime-only, so it is false again after a reload.
        /// </summary>
        private bool isInserted = false;
        [BsonIgnore]
        [ExcelIgnore]
        public bool IsInserted { get => isInserted; 
            set { isInserted = value; OnPropertyChanged(nameof(IsInserted)); } }

        /// <summary>
        /// Defaults to 5060. The header announces a 5060 to 5999 range, but the setter takes any
        /// int as given.
        /// </summary>
        private int localPort = 5060;
        [ExcelColumnName("本地端口(5060~5999)")]
        [ExcelColumnWidth(24)]
        [DisplayName("本地端口")]
        public int LocalPort { get => localPort; 
            set { localPort = value; OnPropertyChanged(nameof(LocalPort)); } }

        /// <summary>
        /// ServerHost, SipAccount and SipPass are all stored and exported as plain strings, so
        /// SipPass appears in the sheet as held.
        /// </summary>
        private string serverHost;
        [ExcelColumnName("服务器IP")]
        [ExcelColumnWidth(20)]
        public string ServerHost { get => serverHost; 
            set { serverHost = value; OnPropertyChanged(nameof(ServerHost)); } }

        private string sipAccount;
        [ExcelColumnName("SIP账号")]
        [ExcelColumnWidth(15)]
        public string SipAccount { get => sipAccount; 
            set { sipAccount = value; OnPropertyChanged(nameof(SipAccount)); } }

        private string sipPass;
        [ExcelColumnName("SIP密码")]
        [ExcelColumnWidth(15)]
        public string SipPass { get => sipPass; 
            set { sipPass = value; OnPropertyChanged(nameof(SipPass)); } }

        /// <summary>
        /// Defaults to true; the header asks for TRUE or FALSE in the sheet.
        /// </summary>
        private bool isRegster = true;
        [ExcelColumnName("是否注册(TRUE/FALSE)")]
        [ExcelColumnWidth(24)]
        public bool IsRegster { get => isRegster; 
            set { isRegster = value; OnPropertyChanged(nameof(IsRegster)); } }

        /// <summary>
        /// Defaults to 120; the header gives the unit as seconds.
        /// </summary>
        private int regInterval = 120;
        [ExcelColumnName("注册间隔(秒)")]
        [ExcelColumnWidth(15)]
        public int RegInterval { get => regInterval; 
            set { regInterval = value; OnPropertyChanged(nameof(RegInterval)); } }

        private string callInRewrite;
        [ExcelColumnName("呼入被叫改写")]
        [ExcelColumnWidth(15)]
        public string CallInRewrite { get => callInRewrite; 
            set { callInRewrite = value; 
                // Stamps UpdateTime before notifying, so one change raises two PropertyChanged
                // events, UpdateTime first. The stamp is UTC shifted by Global.DateTimeZoneOffset
                // seconds while the offset stays +00:00: with an offset of 3600, a change at 10:00
                // UTC records 11:00 +00:00.
                UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                OnPropertyChanged(nameof(CallInRewrite)); } }

        /// <summary>
        /// 呼出主叫改写
        /// </summary>
        [ExcelIgnore]
        public string? CallOutRewrite { get; set; }

        /// <summary>
        /// 是否允许呼出
        /// </summary>
        [ExcelIgnore]
        public bool IsEnableDial { get; set; } = true;

        /// <summary>
        /// 上报用的运行数据，不保存也不导出
        /// </summary>
        [ExcelIgnore] [BsonIgnore]
        public int TimeLen { get; set; }
        /// <summary>
        /// SumTimeLen through YesterdayMin are likewise plain auto-properties, so they start at
        /// their defaults after a reload and raise no change notification.
        /// </summary>
        [ExcelIgnore] [BsonIgnore]
        public int SumTimeLen { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public string? Sim { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public int Sip403Count { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public int SipTimeoutCount { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public bool IsInstallDriver { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public long UsedClientAudioLen { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public bool IsGetLocalIp { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public double Lat { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public double Lng { get; set; }
        [ExcelIgnore] [BsonIgnore]
        public int YesterdayMin { get; set; }

        /// <summary>
        /// From here through Callee, members notify bound views but are neither stored nor
        /// exported, so they start empty after each reload.
        /// </summary>
        private bool isRegstered;
        [ExcelIgnore] [BsonIgnore]
        public bool IsRegstered { get => isRegstered; 
            set { isRegstered = value; OnPropertyChanged(nameof(IsRegstered)); } }

        private int rssi;
        [ExcelIgnore] [BsonIgnore]
        public int Rssi { get => rssi; 
            set { rssi = value; OnPropertyChanged(nameof(Rssi)); } }

        private bool isSimOk;
        [ExcelIgnore] [BsonIgnore]
        public bool IsSimOK { get => isSimOk; 
            set { isSimOk = value; OnPropertyChanged(nameof(IsSimOK)); } }

        private bool isVolteOK;
        [ExcelIgnore] [BsonIgnore]
        public bool IsVolteOK { get => isVolteOK; 
            set { isVolteOK = value; OnPropertyChanged(nameof(IsVolteOK)); } }

        private string status;
        [ExcelIgnore] [BsonIgnore]
        public string Status { get => status; 
            set { status = value; OnPropertyChanged(nameof(Status)); } }

        private string mediaCodec;
        [ExcelIgnore] [BsonIgnore]
        public string MediaCodec { get => mediaCodec; 
            set { mediaCodec = value; OnPropertyChanged(nameof(MediaCodec)); } }

        private string caller;
        [ExcelIgnore] [BsonIgnore]
        public string Caller { get => caller; 
            set { caller = value; OnPropertyChanged(nameof(Caller)); } }

        private string callee;
        [ExcelIgnore] [BsonIgnore]
        public string Callee { get => callee; 
            set { callee = value; OnPropertyChanged(nameof(Callee)); } }

        /// <summary>
        /// Stored and exported; nullable, so a device with no recorded call keeps null here.
        /// </summary>
        private DateTimeOffset? lastCallTime;
        [ExcelColumnName("上次呼叫时间")]
        [ExcelColumnWidth(19)]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        public DateTimeOffset? LastCallTime { get => lastCallTime; 
            set { lastCallTime = value; OnPropertyChanged(nameof(LastCallTime)); } }
        /// <summary>
        /// TodayMin, UsedMin and MaxMin are stored and exported; only TodayMin carries a
        /// DisplayName.
        /// </summary>
        private int todayMin;
        [ExcelColumnName("今日分钟数")]
        [ExcelColumnWidth(15)]
        [DisplayName("今日分钟")]
        public int TodayMin { get => todayMin; set { todayMin = value; OnPropertyChanged(nameof(TodayMin)); } }
        private int usedMin;
        [ExcelColumnName("已用分钟数")]
        [ExcelColumnWidth(15)]
        public int UsedMin { get => usedMin; 
            set { usedMin = value; OnPropertyChanged(nameof(UsedMin)); } }

        private int maxMin;
        [ExcelColumnName("最大分钟数")]
        [ExcelColumnWidth(15)]
        public int MaxMin { get => maxMin; 
            set { maxMin = value; 
                // Like CallInRewrite, re-stamps UpdateTime on every assignment, even when the new
                // value equals the old one.
                UpdateTime = DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset);
                OnPropertyChanged(nameof(MaxMin)); } }

        /// <summary>
        /// Exported with a year-month format, so the sheet shows only year and month even though
        /// the full timestamp is stored.
        /// </summary>
        private DateTimeOffset? usedMinTime;
        [ExcelColumnName("统计月份")]
        [ExcelColumnWidth(15)]
        [ExcelFormat("yyyy-MM")]
        public DateTimeOffset? UsedMinTime { get => usedMinTime; 
            set { usedMinTime = value; OnPropertyChanged(nameof(UsedMinTime)); } }

        /// <summary>
        /// AnsCount, CallCount and AnsRate are stored but not exported. AnsRate is a separate value
        /// that nothing here derives from the two counts, so whoever updates the counts must also
        /// set it.
        /// </summary>
        private int ansCount = 0;
        [ExcelIgnore]
        public int AnsCount { get => ansCount; 
            set { ansCount = value; OnPropertyChanged(nameof(AnsCount)); } }

        private int callCount = 0;
        [ExcelIgnore]
        public int CallCount { get => callCount; 
            set { callCount = value; OnPropertyChanged(nameof(CallCount)); } }

        private double ansRate = 0;
        [ExcelIgnore]
        public double AnsRate { get => ansRate; 
            set { ansRate = value; OnPropertyChanged(nameof(AnsRate)); } }

        /// <summary>
        /// The audio and mic display names are runtime-only, while AudioDeviceID and MicDeviceID
        /// are stored, so after a reload only the IDs are available.
        /// </summary>
        private bool isEnableAudio;
        [ExcelIgnore] [BsonIgnore]
        public bool IsEnableAudio { get => isEnableAudio; 
            set { isEnableAudio = value; OnPropertyChanged(nameof(IsEnableAudio)); } }

        private string audioDevice;
        [ExcelIgnore] [BsonIgnore]
        public string AudioDevice { get => audioDevice; 
            set { audioDevice = value; OnPropertyChanged(nameof(AudioDevice)); } }

        private string audioDeviceID;
        [ExcelIgnore]
        public string AudioDeviceID { get => audioDeviceID; 
            set { audioDeviceID = value; OnPropertyChanged(nameof(AudioDeviceID)); } }

        private string micDevice;
        [ExcelIgnore] [BsonIgnore]
        public string MicDevice { get => micDevice; 
            set { micDevice = value; OnPropertyChanged(nameof(MicDevice)); } }

        private string micDeviceID;
        [ExcelIgnore]
        public string MicDeviceID { get => micDeviceID; 
            set { micDeviceID = value; OnPropertyChanged(nameof(MicDeviceID)); } }

        /// <summary>
        /// Port and Operator are runtime-only and notify on change.
        /// </summary>
        private string port;
        [ExcelIgnore] [BsonIgnore]
        public string Port { get => port; set { port = value; OnPropertyChanged(nameof(Port)); } }

        private string _operator;
        [ExcelIgnore] [BsonIgnore]
        public string Operator { get => _operator; set { _operator = value; OnPropertyChanged(nameof(Operator)); } }

        /// <summary>
        /// Exported to sheets but not stored, so it is null after a reload until set again.
        /// </summary>
        private string iccid;
        [ExcelColumnWidth(23)]
        [BsonIgnore]
        public string ICCID { get => iccid; 
            set { iccid = value; OnPropertyChanged(nameof(ICCID)); } }
        /// <summary>
        /// Neither stored nor exported, and raises no notification.
        /// </summary>
        [ExcelIgnore]
        [BsonIgnore]
        public string IMSI { get; set; }

        /// <summary>
        /// Stored but not exported, unlike the Model property further down, which is neither.
        /// </summary>
        private string deviceModel;
        [ExcelIgnore]
        public string DeviceModel { get => deviceModel; 
            set { deviceModel = value; OnPropertyChanged(nameof(DeviceModel)); } }

        /// <summary>
        /// SN, Model, CoreModel and CoreVersion are runtime-only auto-properties with no change
        /// notification.
        /// </summary>
        [BsonIgnore]
        [ExcelIgnore]
        public string SN { get; set; }

        [BsonIgnore]
        [ExcelIgnore]
        public string Model { get; set; }

        [BsonIgnore]
        [ExcelIgnore]
        public string CoreModel { get; set; }

        [BsonIgnore]
        [ExcelIgnore]
        public string CoreVersion { get; set; }

        /// <summary>
        /// FirmwareVersion and IsEnableUsb are runtime-only but notify bound views.
        /// </summary>
        private string firmwareVersion;
        [ExcelIgnore]
        [BsonIgnore]
        public string FirmwareVersion { get => firmwareVersion; 
            set { firmwareVersion = value; OnPropertyChanged(nameof(FirmwareVersion)); } }

        private bool isEnableUsb;
        [ExcelIgnore]
        [BsonIgnore]
        public bool IsEnableUsb { get => isEnableUsb; 
            set { isEnableUsb = value; OnPropertyChanged(nameof(IsEnableUsb)); } }

        /// <summary>
        /// Non-nullable, so until first assigned it holds default(DateTimeOffset) rather than null.
        /// </summary>
        private DateTimeOffset updateTime;

        /// <summary>
        /// Stored and exported; besides direct assignment, the CallInRewrite and MaxMin setters
        /// write it.
        /// </summary>
        [ExcelColumnName("更新时间")]
        [ExcelColumnWidth(19)]
        [ExcelFormat("yyyy-MM-dd HH:mm:ss")]
        public DateTimeOffset UpdateTime { get => updateTime; 
            set { updateTime = value; OnPropertyChanged(nameof(UpdateTime)); } }
    }

}
