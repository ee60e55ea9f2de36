namespace ZalneRia.Entitys
{
    /// <summary>
    /// 云端下发的系统配置
    /// </summary>
    public class ZalneRiaServerSet : SystemConfig
    {
    }
}
