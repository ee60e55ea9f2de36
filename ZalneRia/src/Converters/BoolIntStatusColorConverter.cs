/*
 * Maps a bound status value to a theme brush fetched through HandyControl's ResourceHelper. A true
 * bool, a positive int or the exact string "是" gives SuccessBrush. False, zero or a negative int,
 * or any other string gives DangerBrush. Null and every other type fall back to PrimaryTextBrush,
 * and ConvertBack hands the value back unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using HandyControl.Tools;

namespace ZalneRia.Converters
{
    public class BoolIntStatusColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The check is on the exact runtime type, so a boxed bool matches here but a long,
            // short or nullable wrapper is not special-cased and ends in the neutral brush.
            if (value?.GetType() == typeof(bool))
            {
                
                if ((bool)value == false)
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("DangerBrush");
                }
                else
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("SuccessBrush");
                }
            }
            else if (value?.GetType() == typeof(int))
            {
                // Zero counts as failure: 0 and -3 give DangerBrush, and 1 gives SuccessBrush.
                if ((int)value <= 0)
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("DangerBrush");
                }
                else
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("SuccessBrush");
                }
            }
            else if (value?.GetType() == typeof(string))
            {
                // Only an exact, case-sensitive match succeeds, so "是 " with a trailing space
                // gives DangerBrush.
                if (value.ToString() != "是")
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("DangerBrush");
                }
                else
                {
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("SuccessBrush");
                }
            }
            else
            {
                // This branch returns a SolidColorBrush while the others return
                // LinearGradientBrush, so the target property must accept any Brush.
                return ResourceHelper.GetResource<System.Windows.Media.SolidColorBrush>("PrimaryTextBrush");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
