/*
 * Root bindable view model holding UI flags, the current SystemConfig and DeviceTips, and
 * observable lists of devices, SMS entries and SIM bindings. Every child object and collection
 * starts non-null, so bindings work before anything loads. Replacing a whole collection raises one
 * change event for that property, while adding or removing items raises only the collection's own
 * events. ID, KEY and Sim are auto-properties and raise no change notice.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    public class UIModels: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        bool isDebug;
        bool pauseAllCall;
        bool isCheckingDevice;
        SystemConfig sc = new SystemConfig();
        DeviceTips deviceDT = new DeviceTips();
        ObservableCollection<ZalneRiaDevice> cdl = new ObservableCollection<ZalneRiaDevice>();
        ObservableCollection<SMS> sl = new ObservableCollection<SMS>();
        ObservableCollection<SimCardBindingInfo> scbi = new ObservableCollection<SimCardBindingInfo>();
        public bool IsDebug { get => isDebug; set { isDebug = value; OnPropertyChanged(nameof(IsDebug)); } }
        public bool PauseAllCall { get => pauseAllCall; set { pauseAllCall = value; OnPropertyChanged(nameof(PauseAllCall)); } }
        public bool IsCheckingDevice { get => isCheckingDevice; set { isCheckingDevice = value; OnPropertyChanged(nameof(IsCheckingDevice)); } }
        /// <summary>
        /// Replacing SC points bindings at the new object, but any handlers attached to the old
        /// instance stay on that old instance.
        /// </summary>
        public SystemConfig SC { get => sc; set { sc = value;OnPropertyChanged(nameof(SC)); } }
        public DeviceTips DeviceDT { get => deviceDT;set { deviceDT = value;OnPropertyChanged(nameof(DeviceDT)); } }
        public ObservableCollection<ZalneRiaDevice> CDL { get => cdl; set { cdl = value; OnPropertyChanged(nameof(CDL)); } }
        public ObservableCollection<SMS> SL { get => sl; set { sl = value; OnPropertyChanged(nameof(SL)); } }
        public ObservableCollection<SimCardBindingInfo> SCBI { get => scbi; set { scbi = value; OnPropertyChanged(nameof(SCBI)); } }
        /// <summary>
        /// 云端账户编号与密钥，重新验证时使用
        /// </summary>
        public string? ID { get; set; }
        public string? KEY { get; set; }
        /// <summary>
        /// Sim starts as a new SimInfo, and because it raises no notice, bindings do not see it
        /// replaced.
        /// </summary>
        public SimInfo Sim { get; set; } = new SimInfo();
    }
}
