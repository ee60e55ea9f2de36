/*
 * Holds the per-port working state that ties one configured ZalneRiaDevice to its SIP client,
 * serial port, audio endpoints and current call record. Members that hold resources or
 * configuration notify bound views when replaced. The call-progress flags, SC, ICCIDReloadCount
 * and LastreportTime change silently, so views bound to those see no updates.
 */
using ZalneRia.SIP;
using NAudio.CoreAudioApi;
using System;
using System.IO.Ports;

namespace ZalneRia.Entitys
{
    public class CallDevice : System.ComponentModel.INotifyPropertyChanged
    {
        private SIPClient sc;
        private bool isTimeOut = false;
        private bool isStoped = false;
        private bool isMediaInterrupted = false;
        private string port;
        private SerialPort sp;

        private bool isUseable;
        private bool needUpdateAccount = false;
        private MMDevice inDevice;
        private MMDevice outDevice;
        private ZalneRiaDevice device;
        private CDR cdr;
        private DateTimeOffset? lastreportTime;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers in this class pass literal name strings, which must match the property names
        /// exactly or bindings will not refresh.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public SIPClient SC { get => sc; set => sc = value; }
        public bool IsTimeOut { get => isTimeOut; set => isTimeOut = value; }
        public bool IsStoped { get => isStoped; set => isStoped = value; }
        public bool IsMediaInterrupted { get => isMediaInterrupted; set => isMediaInterrupted = value; }
        /// <summary>
        /// Port and SP are set independently; nothing here keeps the port name and the SerialPort
        /// object in step.
        /// </summary>
        public string Port { get => port; set { port = value; OnPropertyChanged("Port"); } }
        public SerialPort SP { get => sp; set { sp = value; OnPropertyChanged("SP"); } }
        public bool IsUseable { get => isUseable; set { isUseable = value; OnPropertyChanged("IsUseable"); } }
        public bool NeedUpdateAccount { get => needUpdateAccount; set { needUpdateAccount = value; OnPropertyChanged("NeedUpdateAccount"); } }
        public MMDevice InDevice { get => inDevice; set { inDevice = value; OnPropertyChanged("InDevice"); } }
        public MMDevice OutDevice { get => outDevice; set { outDevice = value; OnPropertyChanged("OutDevice"); } }
        public ZalneRiaDevice Device { get => device; set { device = value; OnPropertyChanged("Device"); } }
        /// <summary>
        /// Auto-property that starts at 0 and raises no notification.
        /// </summary>
        public int ICCIDReloadCount { get; set; }

        public CDR Cdr { get => cdr; set { cdr = value; OnPropertyChanged("Cdr"); } }
        /// <summary>
        /// Nullable; stays null until a report time is first assigned.
        /// </summary>
        public DateTimeOffset? LastreportTime { get => lastreportTime; set => lastreportTime = value; }
    }
}
