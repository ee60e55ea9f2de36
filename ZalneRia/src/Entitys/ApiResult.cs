namespace ZalneRia.Entitys
{
    /// <summary>
    /// 接口返回结果，Code 为 0 表示成功
    /// </summary>
    public class ApiResult
    {
        public ApiResult()
        {
        }

        public ApiResult(object data)
        {
            Data = data;
        }

        public int Code { get; set; }
        public string? Message { get; set; }
        public object? Data { get; set; }
    }
}
