namespace ZalneRia.Entitys
{
    /// <summary>
    /// 云端修改设备的一项：设备IMEI、列名与新值
    /// </summary>
    public class ItemUpdater
    {
        public string ItemID { get; set; } = "";
        public string Col { get; set; } = "";
        public object? Value { get; set; }
    }
}
