/*
 * Turns a call-status text into a brush. The ringing and progress texts give InfoBrush, "通话中" and
 * any text starting with it give SuccessBrush, the two listed failure texts give DangerBrush, and
 * null or anything else gives PrimaryTextBrush. Matching uses ToString, so non-string values match
 * by their text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using HandyControl.Tools;

namespace ZalneRia.Converters
{
    public class CallStatusColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var strValue = value?.ToString();
            switch (strValue)
            {
                case "呼叫中":
                case "Ringing":
                case "SessionProgress(SDP)":
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("InfoBrush");//蓝色
                case "通话中":
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("SuccessBrush");//浅绿色
                case "已达最大分钟数":
                case "同步失败,无法连接网络":
                    return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("DangerBrush");
                default:
                    // Null lands in default because no case label matches it, and it must be
                    // caught here before StartsWith would throw.
                    if (strValue == null)
                        return ResourceHelper.GetResource<System.Windows.Media.SolidColorBrush>("PrimaryTextBrush");//白色
                    // Catches texts that continue after the "通话中" prefix. The exact text is
                    // already taken by its case above.
                    if (strValue.StartsWith("通话中"))
                        return ResourceHelper.GetResource<System.Windows.Media.LinearGradientBrush>("SuccessBrush");//浅绿色
                    break;
            }
            return ResourceHelper.GetResource<System.Windows.Media.SolidColorBrush>("PrimaryTextBrush");//白色
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
