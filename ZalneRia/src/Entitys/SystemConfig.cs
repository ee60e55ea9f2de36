/*
 * Bindable application settings covering USB port handling, call-record saving, codec and reject
 * codes, HTTP and RTP ports, mic volume, work mode, third-party API and reporting URLs, and the
 * default SIP server. Field initializers give a fresh instance its defaults, for example HttpPort
 * 80, an RTP range of 6000 to 60000 and CodecNegotiateMode 1. Every settable property raises
 * PropertyChanged under its own name, even when the value is unchanged. AuthKey is read-only and
 * reads Global.AuthKey each time, so it is not stored here and a change there raises no event.
 */
using ZalneRia.Enums;
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 基础设置类
    /// </summary>
    public class SystemConfig: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 是否自动搜索USB端口
        /// </summary>
        bool isAutoCheckUSB = true;
        /// <summary>
        /// 是否保存USB端口
        /// </summary>
        bool isSaveUsbPortInfo = true;
        /// <summary>
        /// 是否保存通话记录
        /// </summary>
        bool isSaveCdr;
        /// <summary>
        /// 通话记录保存路径
        /// </summary>
        string cdrFilePath;
        /// <summary>
        /// 运行模式类型
        /// </summary>
        int rinningType;
        /// <summary>
        /// 协商模式
        /// </summary>
        int negotiate = 1;
        /// <summary>
        /// HTTP端口
        /// </summary>
        int httpPort = 80;
        /// <summary>
        /// 本地HTTP接口的密钥，请求须带相同的 key；为空时拒绝所有请求
        /// </summary>
        string httpApiKey = "";
        /// <summary>
        /// RTP起始端口
        /// </summary>
        int rtpStartPort = 6000;
        /// <summary>
        /// RTP结束端口
        /// </summary>
        int rtpEndPort = 60000;
        /// <summary>
        /// SIP注册过期时间类型
        /// </summary>
        int sipExpireTimeType;
        /// <summary>
        /// 设备不可用时的呼入拒接错误码
        /// </summary>
        int deviceNotOKRejectCode = 2;
        /// <summary>
        /// 呼入拒接错误码
        /// </summary>
        int rejectCode;
        /// <summary>
        /// WIN7麦克风音量
        /// </summary>
        float windows7MicVolume = 0.01f;
        /// <summary>
        /// 呼出间隔时间
        /// </summary>
        int deviceCallOutInterval = 2;
        /// <summary>
        /// 主叫号码处理
        /// </summary>
        int callInCaller = 1;
        /// <summary>
        /// 音频压缩类型
        /// </summary>
        int compressAudioCode;
        /// <summary>
        /// 媒体中断是否挂断电话
        /// </summary>
        bool mediaInterruptedHangupCall;
        /// <summary>
        /// 工作模式
        /// </summary>
        DeviceWorkMode workMode;
        /// <summary>
        /// 三方接口参数
        /// </summary>
        ThirdApiInfo apiInfo = new ThirdApiInfo();
        /// <summary>
        /// 是否启用三方接口
        /// </summary>
        bool isUseApi;
        /// <summary>
        /// 取出Sip账号接口Url
        /// </summary>
        string sipUrl;
        /// <summary>
        /// 是否上报短信
        /// </summary>
        bool isReportMsg;
        /// <summary>
        /// 上报短信URL
        /// </summary>
        string reportMsgUrl;
        /// <summary>
        /// 是否上报设备状态
        /// </summary>
        bool isDeviceReport = true;
        /// <summary>
        /// 默认SIP服务器
        /// </summary>
        string? serverHost;
        /// <summary>
        /// 扫描设备时是否允许绑定
        /// </summary>
        bool isAutoBind;

        /// <summary>
        /// Of the bool settings, IsAutoCheckUSB, IsSaveUsbPortInfo and IsDeviceReport start true,
        /// and all the others start false.
        /// </summary>
        public bool IsAutoCheckUSB { get => isAutoCheckUSB; set { isAutoCheckUSB = value; OnPropertyChanged(nameof(IsAutoCheckUSB)); } }
        public bool IsSaveUsbPortInfo { get => isSaveUsbPortInfo; set { isSaveUsbPortInfo = value; OnPropertyChanged(nameof(IsSaveUsbPortInfo)); } }
        public bool IsSaveCdr { get => isSaveCdr; set { isSaveCdr = value; OnPropertyChanged(nameof(IsSaveCdr)); } }
        /// <summary>
        /// CdrFilePath has no initializer and starts null until it is set.
        /// </summary>
        public string? CdrFilePath { get => cdrFilePath; set { cdrFilePath = value; OnPropertyChanged(nameof(CdrFilePath)); } }
        public int RinningType { get => rinningType; set { rinningType = value; OnPropertyChanged(nameof(RinningType)); } }
        /// <summary>
        /// The public name differs from the field negotiate, so bindings must use
        /// CodecNegotiateMode, not the field name.
        /// </summary>
        public int CodecNegotiateMode { get => negotiate; set { negotiate = value; OnPropertyChanged(nameof(CodecNegotiateMode)); } }
        public int HttpPort { get => httpPort; set { httpPort = value; OnPropertyChanged(nameof(HttpPort)); } }
        public string HttpApiKey { get => httpApiKey; set { httpApiKey = value; OnPropertyChanged(nameof(HttpApiKey)); } }
        /// <summary>
        /// RtpStartPort and RtpEndPort are set independently, and no setter keeps the start below
        /// the end, so code reading the range must check the order itself.
        /// </summary>
        public int RtpStartPort { get => rtpStartPort; set { rtpStartPort = value; OnPropertyChanged(nameof(RtpStartPort)); } }
        public int RtpEndPort { get => rtpEndPort; set { rtpEndPort = value; OnPropertyChanged(nameof(RtpEndPort)); } }
        public int SipExpireTimeType { get => sipExpireTimeType; set { sipExpireTimeType = value; OnPropertyChanged(nameof(SipExpireTimeType)); } }
        /// <summary>
        /// This code defaults to 2 while RejectCode defaults to 0, so the two rejection cases use
        /// different codes until they are configured.
        /// </summary>
        public int DeviceNotOKRejectCode { get => deviceNotOKRejectCode; set { deviceNotOKRejectCode = value; OnPropertyChanged(nameof(DeviceNotOKRejectCode)); } }
        public int RejectCode { get => rejectCode; set { rejectCode = value; OnPropertyChanged(nameof(RejectCode)); } }
        /// <summary>
        /// The mic volume is a float starting at 0.01f, and the setter applies no clamp.
        /// </summary>
        public float Windows7MicVolume { get => windows7MicVolume; set { windows7MicVolume = value; OnPropertyChanged(nameof(Windows7MicVolume)); } }
        /// <summary>
        /// The interval defaults to 2, and CallInCaller defaults to 1; neither setter limits its
        /// range.
        /// </summary>
        public int DeviceCallOutInterval { get => deviceCallOutInterval; set { deviceCallOutInterval = value; OnPropertyChanged(nameof(DeviceCallOutInterval)); } }
        public int CallInCaller { get => callInCaller; set { callInCaller = value; OnPropertyChanged(nameof(CallInCaller)); } }
        public int CompressAudioCode { get => compressAudioCode; set { compressAudioCode = value; OnPropertyChanged(nameof(CompressAudioCode)); } }
        public bool MediaInterruptedHangupCall { get => mediaInterruptedHangupCall; set { mediaInterruptedHangupCall = value; OnPropertyChanged(nameof(MediaInterruptedHangupCall)); } }
        /// <summary>
        /// The work mode has no initializer, so it starts at the first enum member, 正常模式.
        /// </summary>
        public DeviceWorkMode WorkMode { get => workMode; set { workMode = value; OnPropertyChanged(nameof(WorkMode)); } }
        /// <summary>
        /// ApiInfo starts as a new ThirdApiInfo. Replacing it raises ApiInfo here, but edits to its
        /// own properties raise events only on that inner object.
        /// </summary>
        public ThirdApiInfo ApiInfo { get => apiInfo; set { apiInfo = value; OnPropertyChanged(nameof(ApiInfo)); } }
        public bool IsUseApi { get => isUseApi; set { isUseApi = value; OnPropertyChanged(nameof(IsUseApi)); } }
        /// <summary>
        /// GetSipUrl is a settable property backed by the field sipUrl, so bindings must use the
        /// name GetSipUrl.
        /// </summary>
        public string GetSipUrl { get => sipUrl; set { sipUrl = value; OnPropertyChanged(nameof(GetSipUrl)); } }
        public bool IsReportMsg { get => isReportMsg; set { isReportMsg = value; OnPropertyChanged(nameof(IsReportMsg)); } }
        public string ReportMsgUrl { get => reportMsgUrl; set { reportMsgUrl = value; OnPropertyChanged(nameof(ReportMsgUrl)); } }
        public bool IsDeviceReport { get => isDeviceReport; set { isDeviceReport = value; OnPropertyChanged(nameof(IsDeviceReport)); } }
        /// <summary>
        /// ServerHost starts null.
        /// </summary>
        public string? ServerHost { get => serverHost; set { serverHost = value; OnPropertyChanged(nameof(ServerHost)); } }
        public bool IsAutoBind { get => isAutoBind; set { isAutoBind = value; OnPropertyChanged(nameof(IsAutoBind)); } }
        public string AuthKey { get { return Tools.Global.AuthKey; } }
    }
}
