using ZalneRia.Enums;
using LiteDB;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 短消息类
    /// </summary>
    public class SMS: INotifyPropertyChanged
    {
        /// <summary>
        /// Stored SMS record; LiteDB fills Id, and ID exposes it as text for JSON and binding.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// 唯一编号
        /// </summary>
        [JsonIgnore]
        public ObjectId Id { get; set; }
        /// <summary>
        /// Read-only and derived from Id, so it is never persisted on its own and is empty until a
        /// database id is assigned.
        /// </summary>
        public string ID { get { return Id?.ToString() ?? ""; } }
        /// <summary>
        /// 状态
        /// </summary>
        SmsStatus? s;
        /// <summary>
        /// Null until a send status is known; received messages may keep it null.
        /// </summary>
        public SmsStatus? S { get => s; set { s = value; OnPropertyChanged(nameof(S)); } }
        /// <summary>
        /// No change notification, so the UI will not refresh if the type changes after binding.
        /// </summary>
        public SmsCmd SmsType { get; set; }
        /// <summary>
        /// 手机号码
        /// </summary>
        string phone;
        public string Phone { get => phone; set { phone = value; OnPropertyChanged(nameof(Phone)); } }
        /// <summary>
        /// 消息内容
        /// </summary>
        string msg;
        public string Msg { get => msg; set { msg = value; OnPropertyChanged(nameof(Msg)); } }
        /// <summary>
        /// Time is stored as given; nothing here converts time zones.
        /// </summary>
        DateTime time;
        /// <summary>
        /// 时间
        /// </summary>
        public DateTime Time { get => time; set { time = value; OnPropertyChanged(nameof(Time)); } }
        /// <summary>
        /// IMEI
        /// </summary>
        string imei;
        public string IMEI { get => imei; set { imei = value; OnPropertyChanged(nameof(IMEI)); } }
        string iCCID;
        /// <summary>
        /// ICCID
        /// </summary>
        public string ICCID { get => iCCID; set { iCCID = value; OnPropertyChanged(nameof(ICCID)); } }
    }
}
