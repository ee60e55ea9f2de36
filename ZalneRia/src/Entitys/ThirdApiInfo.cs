/*
 * Bindable credentials and endpoint set for an outside platform: an app key and secret, a platform
 * tag, a base URL and separate URLs for each call. Each setter raises PropertyChanged under its
 * own name, even for an unchanged value.
 */
using System.ComponentModel;

namespace ZalneRia.Entitys
{
    /// <summary>
    /// 第三方接口
    /// </summary>
    public class ThirdApiInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// None of these fields has an initializer, so every property reads null until it is set,
        /// including on the fresh instance SystemConfig creates for ApiInfo.
        /// </summary>
        string appKey;
        string appSecret;
        string platform;
        /// <summary>
        /// BaseUrl and the endpoint URLs are stored as separate strings, so combining them is left
        /// to the code that makes the requests.
        /// </summary>
        string baseUrl;
        string callUrl;
        string authUrl;
        string bindingUrl;
        string unBindingUrl;
        string customerUrl;
        /// <summary>
        /// 应用ID
        /// </summary>
        public string AppKey { get => appKey; set { appKey = value; OnPropertyChanged(nameof(AppKey)); } }
        /// <summary>
        /// 应用密钥
        /// </summary>
        public string AppSecret { get => appSecret; set { appSecret = value; OnPropertyChanged(nameof(AppSecret)); } }
        /// <summary>
        /// 三方平台类型
        /// </summary>
        public string Platform { get => platform; set { platform = value; OnPropertyChanged(nameof(Platform)); } }
        /// <summary>
        /// 平台BaseUrl
        /// </summary>
        public string BaseUrl { get => baseUrl; set { baseUrl = value; OnPropertyChanged(nameof(BaseUrl)); } }
        /// <summary>
        /// 呼出接口Url
        /// </summary>
        public string CallUrl { get => callUrl; set { callUrl = value; OnPropertyChanged(nameof(CallUrl)); } }
        /// <summary>
        /// 验证接口Url
        /// </summary>
        public string AuthUrl { get => authUrl; set { authUrl = value; OnPropertyChanged(nameof(AuthUrl)); } }
        /// <summary>
        /// 绑定接口Url
        /// </summary>
        public string BindingUrl { get => bindingUrl; set { bindingUrl = value; OnPropertyChanged(nameof(BindingUrl)); } }
        /// <summary>
        /// 解绑接口Url
        /// </summary>
        public string UnBindingUrl { get => unBindingUrl; set { unBindingUrl = value; OnPropertyChanged(nameof(UnBindingUrl)); } }
        /// <summary>
        /// 客服接口Url
        /// </summary>
        public string CustomerUrl { get => customerUrl; set { customerUrl = value; OnPropertyChanged(nameof(CustomerUrl)); } }
    }
}
