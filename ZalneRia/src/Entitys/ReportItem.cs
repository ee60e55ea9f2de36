namespace ZalneRia.Entitys
{
    /// <summary>
    /// 上报云端的设备状态
    /// </summary>
    public class ReportItem
    {
        public string? IMEI { get; set; }
        public string? CCID { get; set; }
        public string? ICCID { get; set; }
        public string? SimId { get; set; }
        public int UsedMin { get; set; }
        public int MaxMin { get; set; }
        public int TimeLen { get; set; }
        public int SumTimeLen { get; set; }
        public string? Sim { get; set; }
        public int Rssi { get; set; }
        public string? SipAccount { get; set; }
        public bool IsRegstered { get; set; }
        public string? Status { get; set; }
        public int Sip403Count { get; set; }
        public int SipTimeoutCount { get; set; }
        public bool IsInstallDriver { get; set; }
        public long UsedClientAudioLen { get; set; }
        public bool IsGetLocalIp { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public int TodayMin { get; set; }
        public int YesterdayMin { get; set; }
    }
}
