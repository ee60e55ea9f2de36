/*
 * Plain snapshot of SIM, VoLTE and network flags plus Rssi, defaulting to false and 0.
 */
namespace ZalneRia.Entitys
{
    public class DeviceStatus
    {
        public bool IsSimOK { get; set; } = false;
	    public bool IsVolteOK { get; set; } = false;
        public bool IsNetOK { get; set; } = false;
        public int Rssi { get; set; } = 0;
    }
}
