/*
 * Pairs a DeviceType with the string held in AT.
 */
namespace ZalneRia.Entitys
{
    public class ATData
    {
        public ZalneRia.Enums.DeviceType DT { get; set; }
        public string AT { get; set; }
    }
}
