/*
 * Bindable summary of device counters and a status message for the UI. Each setter stores its
 * value and raises PropertyChanged under the property's name. The exception is WsStatus, which
 * stores silently, so bound views do not refresh when it changes. Tips stamps each new message
 * with a clock time, so reading it returns the stamped text and not the value that was set.
 */
using ZalneRia.Tools;
using System;

namespace ZalneRia.Entitys
{
    public class DeviceTips:System.ComponentModel.INotifyPropertyChanged
    {

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName would fill in the name if the argument were omitted, but every setter
        /// here passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 设备总数
        /// </summary>
        int count;
        /// <summary>
        /// 插入设备数
        /// </summary>
        int inserted;
        /// <summary>
        /// 启用设备数 
        /// </summary>
        int enabled;
        /// <summary>
        /// 通话中
        /// </summary>
        int calling;
        /// <summary>
        /// 空闲 
        /// </summary>
        int idle;
        /// <summary>
        /// 不可用
        /// </summary>
        int notOk;
        /// <summary>
        /// 线程数
        /// </summary>
        int threadCount;
        /// <summary>
        /// 云端连接状态
        /// </summary>
        int cloudStatus;
        /// <summary>
        /// 监听状态
        /// </summary>
        bool wsStatus;
        /// <summary>
        /// 提示信息
        /// </summary>
        string tips;

        /// <summary>
        /// These setters raise the event even when the new value equals the old one.
        /// </summary>
        public int Count { get => count; set { count = value; OnPropertyChanged(nameof(Count)); } }
        public int Inserted { get => inserted; set { inserted = value; OnPropertyChanged(nameof(Inserted)); } }
        public int Enabled { get => enabled; set { enabled = value; OnPropertyChanged(nameof(Enabled)); } }
        public int Calling { get => calling; set { calling= value; OnPropertyChanged(nameof(Calling)); } }
        public int Idle { get => idle; set { idle = value; OnPropertyChanged(nameof(Idle)); } }
        public int NotOK { get => notOk; set { notOk = value; OnPropertyChanged(nameof(NotOK)); } }
        public int ThreadCount { get => threadCount; set { threadCount = value; OnPropertyChanged(nameof(ThreadCount)); } }
        public int CloudStatus { get => cloudStatus; set { cloudStatus = value; OnPropertyChanged(nameof(CloudStatus)); } }
        public bool WsStatus { get => wsStatus; set { wsStatus = value; } }
        /// <summary>
        /// The time is UTC shifted by Global.DateTimeZoneOffset seconds and formatted HH:mm:ss.
        /// With an offset of 28800 and 02:15:09 UTC, the text becomes "10:15:09-&gt;" plus the
        /// value. Assigning Tips its own current value stacks a second stamp.
        /// </summary>
        public string Tips { get => tips; set { tips = $"{DateTimeOffset.UtcNow.AddSeconds(Global.DateTimeZoneOffset):HH:mm:ss}->" + value; OnPropertyChanged(nameof(Tips)); } }
    }
}
