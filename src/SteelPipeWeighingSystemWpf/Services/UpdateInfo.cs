namespace SteelPipeWeighingSystemWpf.Services
{
    /// <summary>更新服务器 version.json 的内容。</summary>
    public class UpdateInfo
    {
        /// <summary>服务器上的最新版本号，如 "1.2.0"</summary>
        public string CurrentVersion { get; set; } = "";
        /// <summary>更新说明</summary>
        public string? Notes { get; set; }
        /// <summary>安装包下载地址</summary>
        public string? UpdateUrl { get; set; }
        /// <summary>绿色版下载地址（无安装包时使用）</summary>
        public string? PortableUrl { get; set; }
    }
}
