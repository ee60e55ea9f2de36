namespace ZalneRia.Entitys
{
    /// <summary>
    /// 本机所属的SIM平台账户
    /// </summary>
    public class SimInfo
    {
        public string? SimId { get; set; }
    }
}
