/*
 * Carries one call's status, direction, phone number and ID as a plain data holder.
 */
using ZalneRia.Enums;
using ZalneRiaComm.Enums;

namespace ZalneRia.Entitys
{
    public class CallData
    {
        public CallStatus CS { get; set; }
        public DirectionType DT { get; set; }
        public string Phone { get; set; }
        public string ID { get; set; }
    }
}
