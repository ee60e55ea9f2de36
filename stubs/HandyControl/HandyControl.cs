// Stand-in for the HandyControl package (WPF theme and controls), which no registry here serves.
// Only what the program calls: the themed Window, MessageBox and ResourceHelper hand on to WPF itself.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Data
{
    /// <summary>
    /// What a message box shows: text, caption, buttons, the icon's resource key and the default answer.
    /// </summary>
    public class MessageBoxInfo
    {
        public string? Message { get; set; }
        public string? Caption { get; set; }
        public MessageBoxButton Button { get; set; } = MessageBoxButton.OK;
        public string? IconKey { get; set; }
        public string? IconBrushKey { get; set; }
        public MessageBoxResult DefaultResult { get; set; } = MessageBoxResult.None;
    }
}

namespace HandyControl.Tools
{
    public static class ResourceHelper
    {
        /// <summary>
        /// Looks the key up in the application's resources; null when it is missing or of another type.
        /// </summary>
        public static T GetResource<T>(string key) where T : class
        {
            return (Application.Current?.TryFindResource(key) as T)!;
        }
    }
}

namespace HandyControl.Controls
{
    /// <summary>
    /// The themed window: a plain WPF window here.
    /// </summary>
    public class Window : System.Windows.Window
    {
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(HandyControl.Data.MessageBoxInfo info)
        {
            var image = info.IconKey switch
            {
                "AskGeometry" => MessageBoxImage.Question,
                "ErrorGeometry" => MessageBoxImage.Error,
                "WarningGeometry" => MessageBoxImage.Warning,
                "InfoGeometry" or "SuccessGeometry" => MessageBoxImage.Information,
                _ => MessageBoxImage.None
            };
            return System.Windows.MessageBox.Show(info.Message ?? "", info.Caption ?? "", info.Button, image, info.DefaultResult);
        }

        public static MessageBoxResult Error(string message, string caption = "")
        {
            return System.Windows.MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
