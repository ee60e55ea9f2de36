/*
 * Masks a string for display and keeps only its ends. ConvertBack returns the masked text
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalneRia.Converters
{
    public class StringHideConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var strValue = value?.ToString();
            if (strValue == null || strValue.Length <= 2)
                return strValue;
            // Three or four characters keep the last two: "abcd" becomes "**cd".
            if (strValue.Length <= 4)
                return "**" + strValue.Substring(strValue.Length - 2);
            // Five or more characters keep the first two and the last three around a fixed run of
            // five stars, which hides the length: "1381234567" becomes "13*****567".
            return strValue.Substring(0, 2) + "*****" + strValue.Substring(strValue.Length - 3, 3);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
