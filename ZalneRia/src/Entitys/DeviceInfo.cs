namespace ZalneRia.Entitys
{
    /// <summary>
    /// Identity and SIM details of one module. Several names match ZalneRiaDevice members of the
    /// same meaning.
    /// </summary>
    public class DeviceInfo
    {
        public string IMEI { get; set; }
        public string SN { get; set; }
        public bool IsPowerOn { get; set; }
        public string Model { get; set; }
        public string FirmwareVersion { get; set; }
        public string CoreModel { get; set; }
        public string CoreVersion { get; set; }


        public string ICCID { get; set; }
        public string IMSI { get; set; }
        public string SoftAuthKey { get; set; }
        public string IP { get; set; }
    }
}
