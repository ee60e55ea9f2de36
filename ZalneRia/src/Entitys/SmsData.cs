/*
 * Bindable SMS entry. SC holds an SmsCmd, ST a nullable SmsStatusType, and S a nullable bool,
 * alongside the phone, the text and the time. Every setter raises PropertyChanged under the
 * property's name, even when the value is unchanged.
 */
using ZalneRia.Enums;
using System;
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    public class SmsData:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        SmsCmd sc;
        /// <summary>
        /// ST is nullable, so an entry can have no status type yet, which is distinct from the
        /// enum's first member.
        /// </summary>
        SmsStatusType? st;
        /// <summary>
        /// Null gives S a third state apart from true and false.
        /// </summary>
        bool? s;
        string phone;
        string msg;
        DateTime time;

        public SmsCmd SC { get => sc; set { sc = value; OnPropertyChanged(nameof(SC)); } }
        public SmsStatusType? ST { get => st; set { st = value; OnPropertyChanged(nameof(ST)); } }
        public bool? S { get => s; set { s = value; OnPropertyChanged(nameof(S)); } }
        public string Phone { get => phone; set { phone = value; OnPropertyChanged(nameof(Phone)); } }
        public string Msg { get => msg; set { msg = value; OnPropertyChanged(nameof(Msg)); } }
        public DateTime Time { get => time; set { time = value; OnPropertyChanged(nameof(Time)); } }
    }
}
