/*
 * Pairs a DeviceType with a ControlType as a plain data holder.
 */
using ZalneRia.Enums;

namespace ZalneRia.Entitys
{
    public class ControlData
    {
        public DeviceType DT { get; set; }
        public ControlType CT { get; set; }
    }
}
