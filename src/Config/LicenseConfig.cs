namespace LogAnalyzer.Core.Config
{
    /// <summary>
    /// 授权配置 - 从程序目录下的 license.json 读取
    /// </summary>
    public class LicenseConfig
    {
        /// <summary>
        /// 授权验证接口地址
        /// </summary>
        public string ApiUrl { get; set; } = string.Empty;

        /// <summary>
        /// 授权密钥
        /// </summary>
        public string LicenseKey { get; set; } = string.Empty;
    }
}
