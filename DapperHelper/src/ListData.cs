namespace DapperHelper
{
    /// <summary>
    /// One page of rows; TotalCount covers every page, and Data may be null.
    /// </summary>
    public class ListData<T>
    {
        /// <summary>
        /// 总数
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 当前页数据
        /// </summary>
        public IEnumerable<T>? Data { get; set; }
    }
}
