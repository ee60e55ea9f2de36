/*
 * Shows an element only when the bound work mode is 隐私号模式 and collapses it otherwise. Conversion
 * runs one way only.
 */
using ZalneRia.Enums;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalneRia.Converters
{
    public class WorkModeVisiableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed DeviceWorkMode or its underlying int, and null throws here
            // instead of collapsing.
            if ((DeviceWorkMode)value == DeviceWorkMode.隐私号模式)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
