namespace AltaVo
{
    /// <summary>
    /// 当前操作员（登录后设置）。单独成文件、不含 WPF 类型，服务层和测试都可引用。
    /// </summary>
    public partial class App
    {
        /// <summary>0 表示尚未登录。</summary>
        public static long CurrentUserId { get; set; }
        public static string CurrentUserName { get; set; }
        public static bool IsAdmin { get; set; }
    }
}
