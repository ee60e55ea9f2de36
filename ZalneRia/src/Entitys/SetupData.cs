using ZalneRia.Enums;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 设备设置参数类
    /// </summary>
    public class SetupData
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        public SetupType ST { get; set; }
        /// <summary>
        /// Key
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 设置参数
        /// </summary>
        public object Value { get; set; }
    }
}
