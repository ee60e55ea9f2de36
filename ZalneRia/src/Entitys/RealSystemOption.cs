using System;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 系统属性
    ///  实时状态显示
    /// </summary>
    public class RealSystemOption
    {
        /// <summary>
        /// 系统类型
        /// </summary>
        public string SystemType { get; set; }
        /// <summary>
        /// 软件名称
        /// </summary>
        public string SoftName { get; set; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// IP地址
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// CPUID
        /// </summary>
        public string CpuID { get; set; }
        /// <summary>
        /// CPU使用率
        /// </summary>
        public float CpuRate { get; set; }
        /// <summary>
        /// 内存信息
        /// </summary>
        public string RamInfo { get; set; }
        /// <summary>
        /// 硬盘信息
        /// </summary>
        public string DiskInfo { get; set; }
        /// <summary>
        /// CPU温度
        /// </summary>
        public float Temperature { get; set; }
        /// <summary>
        /// 运行时间
        /// </summary>
        public long RunTime { get; set; }
        /// <summary>
        /// 开机时间戳
        /// </summary>
        public long OSTime { get; set; }
        /// <summary>
        /// 主板UUID
        /// </summary>
        public string UUID { get; set; }
        /// <summary>
        /// 系统ID
        /// </summary>
        public string Guid { get; set; }
        /// <summary>
        /// 硬盘序列号
        /// </summary>
        public string DiskID { get; set; }
        /// <summary>
        /// 服务器时间
        /// </summary>
        public string Time { get; set; }
    }
}
