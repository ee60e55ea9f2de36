/*
 * Carries an optional command, an IMEI and an untyped dynamic payload.
 */
using ZalneRia.Enums;

namespace ZalneRia.Entitys
{
    public class DeviceData
    {
        public CommandType? Cmd { get; set; }
        public string IMEI { get; set; }
       
        public dynamic Data { get; set; }  
    }
}
